/*
 * Drives LicenseGate end to end against a local TestServer. Each test sets the server's Check and
 * Activation answers and reads back the requests the gate sent through Requests. Every test
 * instance gets a fresh product code, so its registry store is its own, and Dispose stops the
 * server and deletes that store. LicenseGate is static and shared, which is why the assembly
 * attribute turns off parallel test runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolsaTor.LicenseClient.Tests
{
    /// <summary>
    /// The jobs through LicenseGate as a product calls it, then the rules they rest on, against
    /// the tests' own server.
    /// </summary>
    public sealed class GateTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a new code and therefore a
        /// new registry path from PathFor. Stored verdicts never carry over from one test to the
        /// next.
        /// </summary>
        private readonly string _code = "TEST" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            _server.Dispose();
            // Runs after every test and removes whatever the gate stored for this code.
            Store().DeleteAll();
        }

        private RegistryLicenseStore Store()
        {
            return new RegistryLicenseStore(RegistryLicenseStore.PathFor(_code));
        }

        private LicenseGateOptions Options()
        {
            return new LicenseGateOptions
            {
                ProductCode = _code,
                Endpoint = _server.Endpoint,
                ProductName = "Test Product",
                AppVersion = "1.0.0.12",
                UnattendedSwitches = new[] { "/silent" }
            };
        }

        /// <summary>
        /// Sets the verdict that the server returns for every later check request; days becomes
        /// trialDaysRemaining.
        /// </summary>
        private void Answer(string state, int days = 0)
        {
            _server.Check = new CheckAnswer { State = state, TrialDaysRemaining = days };
        }

        private static LicenseStatus Check()
        {
            // Blocks until the asynchronous check ends, then returns the verdict that the gate
            // also keeps as Current.
            return LicenseGate.CheckAsync().GetAwaiter().GetResult();
        }

        private static bool Shows(Form dialog, string control)
        {
            return Ui.Get<Control>(dialog, control).Visible;
        }

        #region Jobs

        [Fact]
        public void ConfigureTakesTheShorthandAndRefusesOptionsThatCannotWork()
        {
            LicenseGate.Configure(_code, _server.Endpoint);
            Answer("Trial", 12);

            Assert.Equal(LicenseState.Trial, Check().State);
            // Single proves that the two-argument Configure led to exactly one request, carrying
            // the configured code.
            Assert.Equal(_code, _server.Requests.Single().ProductCode);

            LicenseGateOptions bad = Options();
            // Without a scheme the address is not absolute, so Configure throws.
            bad.Endpoint = "license.example/check";
            Assert.Throws<ArgumentException>(() => LicenseGate.Configure(bad));
            // The refused options left the working configuration in place.
            Assert.Equal(LicenseState.Trial, Check().State);
        }

        [Fact]
        public void StartupGateShowsARefusalAndPassesOnceRetryIsAllowed()
        {
            LicenseGate.Configure(Options());
            bool passed = false;
            int changes = 0;
            EventHandler changed = (s, e) => changes++;
            LicenseGate.StatusChanged += changed;
            try
            {
                Ui.Run(() => passed = LicenseGate.Passes(new string[0]),
                    Ui.OnDialog(d =>
                    {
                        Assert.Equal(1.0, d.Opacity);
                        Assert.Equal(LicenseText.TitleFor(LicenseGate.Current), Ui.Get<Label>(d, "lblTitle").Text);
                        Assert.True(Shows(d, "txtLicense") && Shows(d, "linkBuy") && Shows(d, "linkDevices"));
                        Assert.Equal(LicenseText.ButtonExit(), Ui.Get<Button>(d, "btnClose").Text);
                        // The answer changes while the dialog is open, so the check made by Retry
                        // gets Trial and the start passes.
                        Answer("Trial", 12);
                        return Ui.Click(d, "btnRetry");
                    }));
            }
            finally
            {
                LicenseGate.StatusChanged -= changed;
            }

            Assert.True(passed);
            // Exactly two StatusChanged raises are expected across the refused start and the
            // allowed retry.
            Assert.Equal(2, changes);
            Assert.Equal(LicenseState.Trial, LicenseGate.Current.State);

            // An allowing verdict passes with no step at all: the dialog closed by itself.
            Ui.Run(() => passed = LicenseGate.Passes(new string[0]));
            Assert.True(passed);
        }

        [Fact]
        public void UnattendedStartGetsTheVerdictWithNoWindow()
        {
            LicenseGate.Configure(Options());
            // Starts as true so that the assertion proves Passes returned false. With no Answer
            // call, the server's verdict is TrialExpired, as asserted below.
            bool passed = true;

            // A window would hold the body until the run times out.
            Ui.Run(() => passed = LicenseGate.Passes(new[] { "app.exe", "/silent" }));

            Assert.False(passed);
            Assert.Equal(LicenseState.TrialExpired, LicenseGate.Current.State);
        }

        [Fact]
        public void CheckReportsTheServerVerdictThenTheStoredOneWhileOffline()
        {
            LicenseGate.Configure(Options());
            Answer("Trial", 12);

            LicenseStatus online = Check();
            LicenseRequest request = _server.Requests.Single();
            Assert.Equal(StatusSource.Server, online.Source);
            Assert.Same(online, LicenseGate.Current);
            Assert.True(LicenseGate.IsAllowed(online));
            Assert.Equal("Trial: 12 days left", LicenseGate.StatusText);
            Assert.Equal("1.0.0.12", request.AppVersion);
            Assert.Equal(64, request.MachineId.Length);

            // Once the server is stopped, the check falls back to the store. It keeps the state
            // and LastContactUtc, switches Source to Offline and adds " (offline)" to the status
            // text.
            _server.Dispose();
            LicenseStatus offline = Check();
            Assert.Equal(StatusSource.Offline, offline.Source);
            Assert.Equal(LicenseState.Trial, offline.State);
            Assert.Equal(online.LastContactUtc, offline.LastContactUtc);
            Assert.Equal("Trial: 12 days left (offline)", LicenseGate.StatusText);
        }

        [Fact]
        public void ActivatingAPastedKeyInTheDialogStoresItAndPasses()
        {
            LicenseGate.Configure(Options());
            // The first refusal is a device-limit message, so the dialog asks whether to open the
            // devices page. That question is answered No below.
            _server.Activation = new ActivationAnswer { Message = "This key has reached its device limit." };
            bool passed = false;
            TextBox box = null;

            Ui.Run(() => passed = LicenseGate.Passes(),
                () => Ui.Click(Ui.Dialog(), "btnActivate"),
                () => Ui.Click(Ui.Box(LicenseText.MsgTitle()), "OK"),
                Ui.OnDialog(d =>
                {
                    // The earlier attempt, made with an empty key box, sent no activate request.
                    Assert.DoesNotContain(_server.Requests, r => r.Action == "activate");
                    box = Ui.Get<TextBox>(d, "txtLicense");
                    box.Text = "  KEY-1  ";
                    return Ui.Click(d, "btnActivate");
                }),
                () => Ui.Click(Ui.Box(LicenseText.MsgNotActivated()), "No"),
                Ui.OnDialog(d =>
                {
                    // The key stays in the box after the refusal. The trimmed key is what the
                    // final check sends.
                    Assert.Equal("KEY-1", box.Text.Trim());
                    _server.Activation = new ActivationAnswer { Success = true, Message = "Activated." };
                    Answer("Licensed");
                    return Ui.Click(d, "btnActivate");
                }));

            Assert.True(passed);
            // The last request is the check that follows activation, and it carries the trimmed
            // key, which shows the key was stored.
            Assert.Equal("KEY-1", _server.Requests.Last().LicenseKey);
            Assert.Equal("check", _server.Requests.Last().Action);
        }

        [Fact]
        public void ManageDialogShowsTheSettledVerdictWithoutAskingAgain()
        {
            LicenseGate.Configure(Options());
            Answer("Licensed");
            Check();

            Ui.Run(() => LicenseGate.ShowManageDialog(),
                Ui.OnDialog(d =>
                {
                    Assert.Equal("Test Product is licensed", Ui.Get<Label>(d, "lblTitle").Text);
                    Assert.False(Shows(d, "txtLicense") || Shows(d, "linkBuy"));
                    Assert.Equal(LicenseText.ButtonClose(), Ui.Get<Button>(d, "btnClose").Text);
                    return Ui.Click(d, "btnClose");
                }));

            // Only the earlier check reached the server: the dialog reused the settled verdict.
            Assert.Single(_server.Requests);
        }

        [Fact]
        public void MonitorRaisesTheTrialNoticeAndClosesTheOwnerOnExitOnceUseEnds()
        {
            LicenseGateOptions options = Options();
            // A one-second interval brings the recheck within the test's run.
            options.RecheckInterval = TimeSpan.FromSeconds(1);
            LicenseGate.Configure(options);
            Answer("Trial", 2);
            Check();
            LicenseNoticeEventArgs notice = null;
            EventHandler<LicenseNoticeEventArgs> raised = (s, e) =>
            {
                notice = e;
                e.Handled = true;
            };
            LicenseGate.NoticeRaised += raised;
            Form owner = null;
            try
            {
                Ui.Run(() =>
                    {
                        owner = new Form();
                        owner.Shown += (s, e) => LicenseGate.StartMonitor(owner);
                        Application.Run(owner);
                    },
                    () =>
                    {
                        // Waits until the trial notice has been raised (2 days is within the
                        // default TrialWarningDays of 5). It then makes the next recheck answer
                        // TrialExpired.
                        if (notice == null)
                        {
                            return false;
                        }
                        Answer("TrialExpired");
                        return true;
                    },
                    () => Ui.Click(Ui.Dialog(), "btnClose"));
            }
            finally
            {
                LicenseGate.NoticeRaised -= raised;
            }

            Assert.Equal(LicenseNoticeKind.TrialEnding, notice.Kind);
            Assert.Contains("2 days", notice.Text);
            // Pressing Exit on the refusal dialog shown by the monitor closed the owner form.
            Assert.True(owner.IsDisposed);
        }

        [Fact]
        public void VersionNotCoveredStopsTheStartAndOffersTheDownload()
        {
            LicenseGate.Configure(Options());
            _server.Check = new CheckAnswer
            {
                State = "Licensed",
                LatestVersion = "1.0.0.9",
                DownloadUrl = "http://127.0.0.1/Setup.exe",
                VersionNotLicensed = true
            };
            bool passed = true;

            Ui.Run(() => passed = LicenseGate.Passes(),
                Ui.OnDialog(d =>
                {
                    Assert.True(Shows(d, "linkDownload"));
                    Assert.False(Shows(d, "txtLicense"));
                    Assert.Contains("not covered", Ui.Get<Label>(d, "lblMessage").Text);
                    return Ui.Click(d, "btnClose");
                }));

            Assert.False(passed);
            Assert.Equal("License: this version is not covered", LicenseGate.StatusText);
        }

        [Fact]
        public void PreviewShowsEveryStateWithoutTheServer()
        {
            LicenseGate.Configure(Options());

            // Every preview state gets its own dialog, built locally; the final assertion shows
            // that no request was sent.
            foreach (LicensePreviewState state in Enum.GetValues(typeof(LicensePreviewState)))
            {
                LicenseStatus shown = LicenseGate.BuildPreviewStatus(state);
                Ui.Run(() => LicenseGate.ShowPreview(null, state, true),
                    Ui.OnDialog(d =>
                    {
                        Assert.Equal(LicenseText.TitleFor(shown), Ui.Get<Label>(d, "lblTitle").Text);
                        // The download link is expected only for an available update and for an
                        // uncovered version.
                        Assert.Equal(state == LicensePreviewState.LicensedUpdateAvailable
                            || state == LicensePreviewState.VersionNotCovered, Shows(d, "linkDownload"));
                        return Ui.Click(d, "btnClose");
                    }));
            }

            Assert.Empty(_server.Requests);
        }

        #endregion

        #region Rules

        [Fact]
        public void OnlyLicensedOrTrialOnACoveredVersionIsAllowed()
        {
            Assert.False(LicenseGate.IsAllowed(null));
            foreach (LicenseState state in Enum.GetValues(typeof(LicenseState)))
            {
                // Each state is tried once as sent by the server and once marked
                // VersionNotLicensed, which must refuse it.
                LicenseStatus status = new LicenseStatus(state, 3, StatusSource.Server, DateTime.UtcNow, null);
                Assert.Equal(state == LicenseState.Licensed || state == LicenseState.Trial,
                    LicenseGate.IsAllowed(status));
                status.VersionNotLicensed = true;
                Assert.False(LicenseGate.IsAllowed(status));
            }
        }

        [Fact]
        public void OfflineGraceCountsAStoredTrialDownUntilDaysOfflineRunOut()
        {
            LicenseGate.Configure(Options());
            Answer("Trial", 12);
            Check();
            _server.Dispose();
            // Rewrites the stored contact time to the given number of days ago, minus one more
            // minute, as a round-trip "o" string.
            Action<int> lastContact = days => Store().Set("LastContactUtc",
                DateTime.UtcNow.AddDays(-days).AddMinutes(-1).ToString("o"));

            lastContact(5);
            // The 12 days last stored, minus 5 days elapsed, leaves 7.
            Assert.Equal(7, Check().TrialDaysRemaining);
            lastContact(13);
            // After 13 days the stored 12-day trial has run out, but this is still within the 14
            // offline days, so the verdict is TrialExpired.
            Assert.Equal(LicenseState.TrialExpired, Check().State);
            lastContact(20);
            LicenseStatus stale = Check();
            Assert.Equal(LicenseState.Unverified, stale.State);
            // 20 days exceeds the default DaysOffline of 14, so the stored verdict is no longer
            // used. The contact time is still reported.
            Assert.Equal("The license server has not been reached for 20 days; the limit is 14.", stale.Detail);
            Assert.NotNull(stale.LastContactUtc);
        }

        [Fact]
        public void NeverReachedIsUnverifiedAndNeitherAnUnreadableAnswerNorAnUnknownProductIsStored()
        {
            LicenseGate.Configure(Options());
            Answer("Nonsense");
            // An unreadable state string is reported as Unverified.
            Assert.Equal(LicenseState.Unverified, Check().State);
            Answer("UnknownProduct");
            Assert.Equal(LicenseState.UnknownProduct, Check().State);

            _server.Dispose();
            LicenseStatus never = Check();
            Assert.Equal(LicenseState.Unverified, never.State);
            // A null contact time shows that neither the unreadable answer nor UnknownProduct was
            // stored.
            Assert.Null(never.LastContactUtc);
            Assert.Contains("never been reached", never.Detail);
        }

        [Fact]
        public void VersionAdviceOffersAnUpdateOnlyToAnOlderCoveredVersion()
        {
            Func<string, bool, LicenseStatus> advise = (running, notLicensed) => VersionAdvice.Apply(
                new LicenseStatus(LicenseState.Licensed, 0, StatusSource.Server, DateTime.UtcNow, null),
                running, "1.0.0.13", "http://127.0.0.1/Setup.exe", notLicensed);

            LicenseStatus older = advise("1.0.0.9", false);
            Assert.True(older.UpdateAvailable);
            Assert.Contains("1.0.0.13", older.VersionMessage);
            Assert.False(advise("1.0.0.13", false).UpdateAvailable);
            Assert.False(advise("dev", false).UpdateAvailable);
            LicenseStatus uncovered = advise("1.0.0.9", true);
            Assert.False(uncovered.UpdateAvailable);
            Assert.Contains("not covered", uncovered.VersionMessage);
        }

        /// <summary>
        /// Each row breaks one rule: a null code, an ftp scheme, a negative DaysOffline or a zero
        /// timeout. ThrowsAny also accepts ArgumentOutOfRangeException.
        /// </summary>
        [Theory]
        [InlineData(null, "http://127.0.0.1/license", 14, 15)]
        [InlineData("P", "ftp://127.0.0.1/license", 14, 15)]
        [InlineData("P", "http://127.0.0.1/license", -1, 15)]
        [InlineData("P", "http://127.0.0.1/license", 14, 0)]
        public void OptionsThatCannotWorkAreRefused(string code, string endpoint, int days, int seconds)
        {
            Assert.ThrowsAny<ArgumentException>(() => LicenseGate.Configure(new LicenseGateOptions
            {
                ProductCode = code,
                Endpoint = endpoint,
                DaysOffline = days,
                RequestTimeout = TimeSpan.FromSeconds(seconds)
            }));
        }

        [Theory]
        [InlineData("This key has reached its device limit.", true)]
        [InlineData("Device limit reached: 3 of 3 computers.", true)]
        [InlineData("This key is not valid.", false)]
        [InlineData(null, false)]
        public void DeviceLimitRefusalsAreRecognised(string message, bool deviceLimit)
        {
            Assert.Equal(deviceLimit, LicenseText.IsDeviceLimitMessage(message));
        }

        [Fact]
        public async Task ARefusedOrUnsentActivationStoresNoKey()
        {
            LicenseGate.Configure(Options());

            // With no Activation set, the server refuses with "This key is not valid.".
            ActivationResult refused = await LicenseGate.ActivateAsync("KEY-2");
            Assert.False(refused.Success);
            Assert.Equal("This key is not valid.", refused.Message);
            Check();
            // The check after the refusal carries no key, so the refused key was not stored.
            Assert.Null(_server.Requests.Last().LicenseKey);

            _server.Dispose();
            // With the server gone, activation returns a failed result with a message instead of
            // throwing.
            ActivationResult unsent = await LicenseGate.ActivateAsync("KEY-2");
            Assert.False(unsent.Success);
            Assert.Contains("could not be reached", unsent.Message);
        }

        #endregion
    }
}
