using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolsaTor.LicenseClient
{
    /// <summary>
    /// The single entry point between the application and the <see cref="LicenseClient"/>.
    /// </summary>
    public static class LicenseGate
    {
        private static LicenseGateOptions _options;
        private static LicenseClient _client;
        private static Timer _timer;
        /// <summary>
        /// Process-wide state. _rechecking stops timer ticks from overlapping while a check or
        /// dialog from an earlier tick is still pending.
        /// </summary>
        private static bool _rechecking;

        internal static LicenseGateOptions Options
        {
            get { return _options; }
        }

        /// <summary>The latest verdict, or null until the first check has run.</summary>
        public static LicenseStatus Current { get; private set; }

        /// <summary>This product's version, as configured.</summary>
        public static string AppVersion
        {
            // Never null, even before Configure.
            get { return _options != null ? (_options.AppVersion ?? string.Empty) : string.Empty; }
        }

        /// <summary>The status-bar's text, for forms that have a status bar.</summary>
        public static string StatusText
        {
            // Current is null before the first check, so StatusBarFor receives null then.
            get { return LicenseText.StatusBarFor(Current); }
        }

        public static string BuyUrl
        {
            get { return _options != null ? _options.BuyUrl : null; }
        }

        public static string DevicesUrl
        {
            get { return _options != null ? _options.DevicesUrl : null; }
        }

        public static string DownloadPageUrl
        {
            get { return _options != null ? _options.DownloadPageUrl : null; }
        }

        /// <summary>
        /// Raised whenever <see cref="Current"/> has just been replaced with a fresh verdict,
        /// whether from the dialog's check or from the periodic re-check. Subscribe to
        /// this, when a form using the gate has a status bar, About dialog, or anywhere else where 
        /// the license is displayed.
        /// </summary>
        public static event EventHandler StatusChanged;

        /// <summary>
        /// Raised when a newer version exists or the trial is about to end. If not handled,
        /// the same words appear in the standard <see cref="MessageBox"/> instead.
        /// </summary>
        public static event EventHandler<LicenseNoticeEventArgs> NoticeRaised;

        #region Configuration

        /// <summary>Configures the application against the license server.</summary>
        public static void Configure(LicenseGateOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            // Validation runs before anything is torn down, so invalid options throw and leave the
            // previous configuration and monitor running.
            LicenseGateOptions validated = options.ValidatedCopy();
            // A reconfigure stops re-checks, and StartMonitor must be called again to resume them.
            StopMonitor();

            _client = new LicenseClient(new LicenseClientOptions
            {
                ProductCode = validated.ProductCode,
                Endpoint = validated.Endpoint,
                DaysOffline = validated.DaysOffline,
                RequestTimeout = validated.RequestTimeout,
                AppVersion = validated.AppVersion
            });
            _options = validated;
            // Cleared so a verdict obtained with the previous configuration is never reused, and
            // the manage dialog runs a fresh check.
            Current = null;
        }

        /// <summary>
        /// Build-time seam: configures against a caller-supplied client
        /// so the whole flow can be exercised with no server and no network.
        /// </summary>
        internal static void ConfigureWithClient(LicenseGateOptions options, LicenseClient client)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }

            LicenseGateOptions validated = options.ValidatedCopy();
            StopMonitor();

            _client = client;
            // Same order as Configure: validate, stop the monitor, then swap the client and
            // options.
            _options = validated;
            Current = null;
        }

        /// <summary>Shorthand for the common case of the real endpoint.</summary>
        public static void Configure(
            string productCode, string endpoint,
            int daysOffline = 14, string productName = null)
        {
            Configure(new LicenseGateOptions
            {
                ProductCode = productCode,
                Endpoint = endpoint,
                DaysOffline = daysOffline,
                ProductName = productName
            });
        }

        #endregion

        #region Check and activate

        /// <summary>Runs one check. Always updates <see cref="Current"/>.</summary>
        public static async Task<LicenseStatus> CheckAsync()
        {
            EnsureConfigured();
            // ConfigureAwait(false) here means Current may be assigned on a thread-pool thread.
            // Callers that then touch UI resume through their own await.
            LicenseStatus status = await _client.CheckAsync().ConfigureAwait(false);
            Current = status;
            return status;
        }

        /// <summary>
        /// Hands a freshly pasted license string to the server, to be activated on this machine.
        /// If it succeeds, run a check to get a fresh verdict.
        /// </summary>
        public static Task<ActivationResult> ActivateAsync(string licenseString)
        {
            EnsureConfigured();
            // Does not touch Current. The caller runs CheckAsync afterwards to obtain the new
            // verdict.
            return _client.ActivateAsync(licenseString);
        }

        /// <summary>
        /// True when the verdict lets the application start. Shared by the startup flow and the
        /// periodic re-check, so a key activated during one session takes
        /// effect at the next without any further code.
        /// </summary>
        public static bool IsAllowed(LicenseStatus status)
        {
            return LicenseText.IsAllowed(status);
        }

        #endregion

        #region Dialogs

        /// <summary>
        /// The startup gate. True means continue; false means close. Safe to call before the main form is alive.
        /// </summary>
        public static bool Passes(string[] args = null)
        {
            EnsureConfigured();

            if (IsUnattended(args))
            {
                // No window and no hang: an unattended run only gets the verdict.
                return IsAllowed(CheckAsync().GetAwaiter().GetResult());
            }

            using (LicenseDialog dialog = new LicenseDialog(LicenseDialogMode.Startup))
            {
                // Only OK means continue. The dialog's closing handler turns every other close
                // into Cancel.
                return dialog.ShowDialog() == DialogResult.OK;
            }
        }

        /// <summary>
        /// The management surface: current status plus the activate box, as part of the Help -> About surface.
        /// </summary>
        public static void ShowManageDialog(IWin32Window owner = null)
        {
            EnsureConfigured();
            using (LicenseDialog dialog = new LicenseDialog(LicenseDialogMode.Manage))
            {
                dialog.ShowDialog(owner);
            }
        }

        #endregion

        #region Periodic re-check

        /// <summary>
        /// Starts the periodic re-check and raises any notice (newer
        /// version, trial nearly over) that applies to the current verdict.
        ///
        /// Subscribe to <see cref="NoticeRaised"/> BEFORE calling this. A notice
        /// nobody handles is shown in a standard message box.
        ///
        /// Idempotent: a second call does nothing, so calling it from a form's
        /// Shown event is safe even across repeated show/hide cycles.
        /// </summary>
        public static void StartMonitor(Form owner)
        {
            EnsureConfigured();

            if (owner == null)
            {
                throw new ArgumentNullException("owner");
            }
            // A second call returns here before any notice is raised again.
            if (_timer != null)
            {
                return;
            }

            // Notices are raised once, when monitoring starts, not on every re-check.
            RaiseNotices(owner);

            // Timer.Interval is an int in milliseconds. For example, 30 days is 2,592,000,000 ms,
            // which exceeds int.MaxValue (2,147,483,647) and is clamped to about 24.8 days. The
            // 1000 ms floor turns a zero or negative interval into 1 second.
            double ms = Math.Min(_options.RecheckInterval.TotalMilliseconds, int.MaxValue);

            _timer = new Timer { Interval = (int)Math.Max(1000, ms) };
            _timer.Tick += async (s, e) => { await RecheckAsync(owner); };

            // Torn down with its owner, so the timer does not outlive the form.
            owner.FormClosed += (s, e) => { StopMonitor(); };

            _timer.Start();
        }

        /// <summary>
        /// Shows the dialog with a canned verdict, for previewing its states on a developer
        /// machine without contacting the server.
        /// </summary>
        public static void ShowPreview(IWin32Window owner, LicensePreviewState state, bool startupMode)
        {
            EnsureConfigured();
            using (LicenseDialog dialog = new LicenseDialog(
                startupMode ? LicenseDialogMode.Startup : LicenseDialogMode.Manage,
                BuildPreviewStatus(state)))
            {
                dialog.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Canned verdicts only; any unlisted value falls through to UnknownProduct.
        /// </summary>
        internal static LicenseStatus BuildPreviewStatus(LicensePreviewState state)
        {
            switch (state)
            {
                case LicensePreviewState.Trial12Days:
                    return new LicenseStatus(LicenseState.Trial, 12, StatusSource.Server,
                        DateTime.UtcNow, null);
                case LicensePreviewState.Trial1Day:
                    return new LicenseStatus(LicenseState.Trial, 1, StatusSource.Server,
                        DateTime.UtcNow, null);
                case LicensePreviewState.TrialEnded:
                    return new LicenseStatus(LicenseState.TrialExpired, 0, StatusSource.Server,
                        DateTime.UtcNow, null);
                case LicensePreviewState.Unverified:
                    // The day counts in this text are for display only; nothing computes them.
                    return LicenseStatus.Unverified(
                        "The license server has not been reached for 31 days; the limit is 30.",
                        DateTime.UtcNow.AddDays(-31));
                case LicensePreviewState.VersionNotCovered:
                    return VersionAdvice.Apply(new LicenseStatus(LicenseState.Licensed, 0,
                        StatusSource.Server, DateTime.UtcNow, null), "1.0.0.12", "1.0.0.9",
                        "https://downloads.example.invalid/Setup.exe", true);
                case LicensePreviewState.Licensed:
                    return new LicenseStatus(LicenseState.Licensed, 0, StatusSource.Server,
                        DateTime.UtcNow, null);
                case LicensePreviewState.LicensedUpdateAvailable:
                    return VersionAdvice.Apply(new LicenseStatus(LicenseState.Licensed, 0,
                        StatusSource.Server, DateTime.UtcNow, null), "1.0.0.12", "1.0.0.13",
                        "https://downloads.example.invalid/Setup.exe", false);
                default:
                    return LicenseStatus.UnknownProduct();
            }
        }

        internal static void NotifyStatusChanged()
        {
            if (StatusChanged != null)
            {
                // The sender is null because the gate is static.
                StatusChanged(null, EventArgs.Empty);
            }
        }

        internal static void OpenUrl(string url)
        {
            // A null or blank URL, such as an unconfigured one, makes the link do nothing.
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            try
            {
                // UseShellExecute lets a URL, rather than an executable path, be opened by its
                // registered handler.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Win32Exception)
            {
                // No registered handler for the scheme: show it so the user can copy it.
                MessageBox.Show(url, LicenseText.MsgTitle());
            }
        }

        private static async Task RecheckAsync(Form owner)
        {
            // The timer keeps ticking while a check is awaited or a modal dialog is open, so later
            // ticks re-enter here and must return at once.
            if (_rechecking)
            {
                return;
            }
            _rechecking = true;

            try
            {
                await CheckAsync();
                // Even while allowed, so every status display refreshes.
                NotifyStatusChanged();

                if (IsAllowed(Current))
                {
                    return;
                }

                // Startup mode runs its own fresh check and closes with OK if that check now
                // allows the application.
                using (LicenseDialog dialog = new LicenseDialog(LicenseDialogMode.Startup))
                {
                    if (dialog.ShowDialog(owner) != DialogResult.OK)
                    {
                        // Trial over, or nothing verified: take the application
                        // with it, since it has no other surface left to use.
                        owner.Close();
                    }
                }
                // Raised again so displays reflect any activation made in the dialog.
                NotifyStatusChanged();
            }
            finally
            {
                // Reset in finally, so a failed check does not stop every later re-check.
                _rechecking = false;
            }
        }

        /// <summary>
        /// Announces a newer version or a trial nearly over for the current verdict, first
        /// through <see cref="NoticeRaised"/>, then in a message box unless a subscriber
        /// handled it.
        /// </summary>
        private static void RaiseNotices(Form owner)
        {
            LicenseStatus status = Current;
            if (status == null || status.VersionNotLicensed)
            {
                // Not-licensed is announced by the dialog itself and is not
                // repeated here on top of it.
                return;
            }

            LicenseNoticeEventArgs notice = null;
            // The update notice takes precedence, so at most one notice is raised per call.
            if (status.UpdateAvailable && !string.IsNullOrWhiteSpace(status.VersionMessage))
            {
                notice = new LicenseNoticeEventArgs(
                    LicenseNoticeKind.UpdateAvailable,
                    LicenseText.UpdateNoticeTitle(),
                    LicenseText.FriendlyVersionMessage(status, true),
                    status);
            }
            else if (status.State == LicenseState.Trial &&
                     status.TrialDaysRemaining <= _options.TrialWarningDays)
            {
                notice = new LicenseNoticeEventArgs(
                    LicenseNoticeKind.TrialEnding,
                    LicenseText.TrialNoticeTitle(),
                    LicenseText.TrialNoticeBody(status.TrialDaysRemaining),
                    status);
            }

            if (notice == null)
            {
                return;
            }

            if (NoticeRaised != null)
            {
                NoticeRaised(null, notice);
            }

            if (!notice.Handled)
            {
                // Posted rather than shown inline, so StartMonitor returns before the modal box
                // appears. The owner's handle must already exist for BeginInvoke.
                owner.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(owner, notice.Text, notice.Title,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }));
            }
        }

        private static void StopMonitor()
        {
            if (_timer == null)
            {
                return;
            }
            _timer.Stop();
            _timer.Dispose();
            _timer = null;
        }

        private static bool IsUnattended(string[] args)
        {
            if (args == null || _options.UnattendedSwitches == null)
            {
                return false;
            }
            foreach (string switchName in _options.UnattendedSwitches)
            {
                // Array.IndexOf uses string equality, so a switch must match an argument exactly
                // and case-sensitively: "/silent" does not match "/SILENT". Blank entries are
                // ignored.
                if (!string.IsNullOrWhiteSpace(switchName) &&
                    Array.IndexOf(args, switchName) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static void EnsureConfigured()
        {
            if (_options == null || _client == null)
            {
                throw new InvalidOperationException(
                    "LicenseGate.Configure(...) must be called before using licensing.");
            }
        }

        #endregion
    }

    /// <summary>The verdicts <see cref="LicenseGate.ShowPreview"/> can show.</summary>
    public enum LicensePreviewState
    {
        Trial12Days,
        Trial1Day,
        TrialEnded,
        Unverified,
        VersionNotCovered,
        Licensed,
        LicensedUpdateAvailable
    }
}
