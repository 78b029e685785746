using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolsaTor.LicenseClient
{
    /// <summary>
    /// The single licensing surface: the blocking startup dialog and the
    /// Help &gt; About management dialog are this one form in two modes, so text,
    /// layout and wiring are maintained in exactly one place.
    /// </summary>
    internal sealed class LicenseDialog : Form
    {
        /// <summary>
        /// Win32 message that sets the grey placeholder text of an edit control.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;

        private readonly LicenseDialogMode _mode;
        private readonly LicenseStatus _preview;
        /// <summary>
        /// _busy is true while a check or activation is awaited. _verdictReached is set once the
        /// startup check finishes or a preview is shown. Together they drive the closing guard.
        /// </summary>
        private bool _busy;
        private bool _verdictReached;

        public LicenseDialog(LicenseDialogMode mode)
            : this(mode, null)
        {
        }

        /// <summary>
        /// Developer mode: a non-null <paramref name="preview"/> is shown
        /// immediately, without any call to the license server. See
        /// <see cref="LicenseGate.ShowPreview"/>.
        /// </summary>
        public LicenseDialog(LicenseDialogMode mode, LicenseStatus preview)
        {
            _mode = mode;
            _preview = preview;

            InitializeComponent();
            ApplyTexts();

            // Without a configured icon the form hides its icon rather than showing the default
            // Windows Forms one.
            if (LicenseGate.Options != null && LicenseGate.Options.Icon != null)
            {
                // Reuse the app's own icon.
                Icon = LicenseGate.Options.Icon;
                ShowIcon = true;
            }
            else
            {
                ShowIcon = false;
            }

            // Placeholder text inside the paste-the-key box. EM_SETCUEBANNER
            // needs an HWND, which exists only once the control has been created.
            txtLicense.HandleCreated += (s, e) =>
            {
                // wParam 1 keeps the placeholder visible even while the box has focus.
                SendMessage(txtLicense.Handle, EM_SETCUEBANNER, (IntPtr)1, LicenseText.PromptLicense());
            };

            // Opacity 0 is used rather than hiding the form, because ShowDialog must still show it
            // for Shown to fire and start the check.
            if (_mode == LicenseDialogMode.Startup)
            {
                // Hidden while the silent check runs; revealed after a short
                // delay or as soon as the verdict does not allow the start.
                Opacity = 0;
                ShowInTaskbar = false;
            }
        }

        #region Designer

        private Label lblTitle;
        private Label lblMessage;
        private Label lblDetail;
        private Label lblLicense;
        private TextBox txtLicense;
        private Button btnActivate;
        private FlowLayoutPanel panelLinks;
        private LinkLabel linkBuy;
        private LinkLabel linkDevices;
        private LinkLabel linkDownload;
        private Button btnRetry;
        private Button btnClose;
        private Timer timerReveal;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// components owns timerReveal, so disposing it also stops the timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            lblTitle = new Label();
            lblMessage = new Label();
            lblDetail = new Label();
            lblLicense = new Label();
            txtLicense = new TextBox();
            btnActivate = new Button();
            panelLinks = new FlowLayoutPanel();
            linkBuy = new LinkLabel();
            linkDevices = new LinkLabel();
            linkDownload = new LinkLabel();
            btnRetry = new Button();
            btnClose = new Button();
            timerReveal = new Timer(components);
            panelLinks.SuspendLayout();
            SuspendLayout();
            //
            // lblTitle
            //
            lblTitle.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            lblTitle.Location = new Point(20, 16);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(520, 26);
            lblTitle.TabIndex = 0;
            lblTitle.Text = "License";
            //
            // lblMessage
            //
            lblMessage.Location = new Point(20, 50);
            lblMessage.Name = "lblMessage";
            lblMessage.Size = new Size(520, 80);
            lblMessage.TabIndex = 1;
            //
            // lblDetail
            //
            lblDetail.Font = new Font("Segoe UI", 8F);
            lblDetail.ForeColor = SystemColors.GrayText;
            lblDetail.Location = new Point(20, 136);
            lblDetail.Name = "lblDetail";
            lblDetail.Size = new Size(520, 16);
            lblDetail.TabIndex = 2;
            //
            // lblLicense
            //
            lblLicense.AutoSize = true;
            lblLicense.Location = new Point(20, 168);
            lblLicense.Name = "lblLicense";
            lblLicense.Size = new Size(73, 13);
            lblLicense.TabIndex = 3;
            //
            // txtLicense
            //
            txtLicense.Location = new Point(20, 188);
            txtLicense.Name = "txtLicense";
            txtLicense.Size = new Size(400, 23);
            txtLicense.TabIndex = 4;
            //
            // btnActivate
            //
            btnActivate.Location = new Point(430, 185);
            btnActivate.Name = "btnActivate";
            btnActivate.Size = new Size(110, 28);
            btnActivate.TabIndex = 5;
            btnActivate.UseVisualStyleBackColor = true;
            btnActivate.Click += btnActivate_Click;
            //
            // panelLinks
            //
            panelLinks.Controls.Add(linkBuy);
            panelLinks.Controls.Add(linkDevices);
            panelLinks.Controls.Add(linkDownload);
            panelLinks.Location = new Point(20, 228);
            panelLinks.Name = "panelLinks";
            panelLinks.Size = new Size(520, 24);
            panelLinks.TabIndex = 6;
            panelLinks.WrapContents = false;
            //
            // linkBuy
            //
            linkBuy.AutoSize = true;
            linkBuy.Margin = new Padding(0, 0, 28, 0);
            linkBuy.Name = "linkBuy";
            linkBuy.TabIndex = 0;
            linkBuy.TabStop = true;
            linkBuy.LinkClicked += linkBuy_LinkClicked;
            //
            // linkDevices
            //
            linkDevices.AutoSize = true;
            linkDevices.Margin = new Padding(0, 0, 28, 0);
            linkDevices.Name = "linkDevices";
            linkDevices.TabIndex = 1;
            linkDevices.TabStop = true;
            linkDevices.LinkClicked += linkDevices_LinkClicked;
            //
            // linkDownload
            //
            linkDownload.AutoSize = true;
            linkDownload.Margin = new Padding(0, 0, 0, 0);
            linkDownload.Name = "linkDownload";
            linkDownload.TabIndex = 2;
            linkDownload.TabStop = true;
            linkDownload.LinkClicked += linkDownload_LinkClicked;
            //
            // btnRetry
            //
            btnRetry.Location = new Point(20, 286);
            btnRetry.Name = "btnRetry";
            btnRetry.Size = new Size(120, 30);
            btnRetry.TabIndex = 7;
            btnRetry.UseVisualStyleBackColor = true;
            btnRetry.Click += btnRetry_Click;
            //
            // btnClose
            //
            btnClose.Location = new Point(420, 286);
            btnClose.Name = "btnClose";
            btnClose.Size = new Size(120, 30);
            btnClose.TabIndex = 8;
            btnClose.UseVisualStyleBackColor = true;
            btnClose.Click += btnClose_Click;
            //
            // timerReveal
            //
            timerReveal.Interval = 800;
            timerReveal.Tick += timerReveal_Tick;
            //
            // LicenseDialog
            //
            AcceptButton = btnActivate;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnClose;
            ClientSize = new Size(560, 336);
            Controls.Add(btnClose);
            Controls.Add(btnRetry);
            Controls.Add(panelLinks);
            Controls.Add(btnActivate);
            Controls.Add(txtLicense);
            Controls.Add(lblLicense);
            Controls.Add(lblDetail);
            Controls.Add(lblMessage);
            Controls.Add(lblTitle);
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "LicenseDialog";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "License";
            FormClosing += LicenseDialog_FormClosing;
            Shown += LicenseDialog_Shown;
            panelLinks.ResumeLayout(false);
            panelLinks.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// CharSet.Unicode marshals lParam as a wide string, which EM_SETCUEBANNER requires.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        #endregion

        #region Behaviour

        private async void LicenseDialog_Shown(object sender, EventArgs e)
        {
            if (_preview != null)
            {
                // Marks the verdict as reached so the startup-mode closing guard never blocks a
                // preview.
                _verdictReached = true;
                Reveal();
                ShowStatus(_preview);
                return;
            }

            if (_mode == LicenseDialogMode.Startup)
            {
                // Check silently; if the start is allowed the dialog closes unseen.
                timerReveal.Start();
                await RunCheckAsync();
                return;
            }

            // Manage mode shows the status Passes() already settled, rather
            // than running the whole check a second time for no reason.
            if (LicenseGate.Current != null)
            {
                ShowStatus(LicenseGate.Current);
            }
            else
            {
                await RunCheckAsync();
            }
        }

        private void timerReveal_Tick(object sender, EventArgs e)
        {
            // One-shot: the timer stops itself, so it reveals the dialog once per start.
            timerReveal.Stop();
            Reveal();
        }

        private async void btnRetry_Click(object sender, EventArgs e)
        {
            await RunCheckAsync();
        }

        private async void btnActivate_Click(object sender, EventArgs e)
        {
            // Whitespace-only input counts as empty.
            string code = txtLicense.Text.Trim();
            if (code.Length == 0)
            {
                MessageBox.Show(this, LicenseText.MsgPasteFirst(), LicenseText.MsgTitle());
                return;
            }

            // Disables the button and the box, so a second click cannot start a parallel
            // activation.
            SetBusy(true, LicenseText.BusyActivating());
            ActivationResult result = await LicenseGate.ActivateAsync(code);

            if (!result.Success)
            {
                SetBusy(false, null);
                // The verdict has not changed, so the status text replaced by
                // the busy message is shown again before the error.
                if (LicenseGate.Current != null)
                {
                    ShowStatus(LicenseGate.Current);
                }

                // A device-limit failure offers the devices page with Yes/No. Any other failure
                // gets a plain OK box.
                if (LicenseText.IsDeviceLimitMessage(result.Message))
                {
                    string more = result.Message + Environment.NewLine + Environment.NewLine
                        + LicenseText.MsgDeviceLimitHelp() + Environment.NewLine
                        + LicenseText.MsgOpenDevicesPage();

                    if (MessageBox.Show(this, more, LicenseText.MsgNotActivated(),
                            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        LicenseGate.OpenUrl(LicenseGate.DevicesUrl);
                    }
                    return;
                }

                MessageBox.Show(this, result.Message, LicenseText.MsgNotActivated(),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The key is stored now, so clear the box and check again.
            txtLicense.Text = string.Empty;
            // In startup mode this may close the dialog with OK at once if the new key allows the
            // start.
            await RunCheckAsync();
        }

        private void linkBuy_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            LicenseGate.OpenUrl(LicenseGate.BuyUrl);
        }

        private void linkDevices_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            LicenseGate.OpenUrl(LicenseGate.DevicesUrl);
        }

        private void linkDownload_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            LicenseGate.OpenUrl(LicenseGate.DownloadPageUrl);
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // In startup mode Exit yields Cancel, so Passes returns false. In manage mode it only
            // dismisses the dialog.
            DialogResult = _mode == LicenseDialogMode.Startup
                ? DialogResult.Cancel
                : DialogResult.OK;
            Close();
        }

        private void LicenseDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Refuse to close while the startup check is still running and
            // no verdict has been reached yet.
            if (_mode == LicenseDialogMode.Startup && _busy && !_verdictReached)
            {
                e.Cancel = true;
                return;
            }

            // In startup mode only RunCheckAsync sets OK, so every other close ends as Cancel.
            if (_mode == LicenseDialogMode.Startup && DialogResult != DialogResult.OK)
            {
                // Any other way of closing the startup dialog means the
                // application must not start.
                DialogResult = DialogResult.Cancel;
            }
        }

        #endregion

        #region Wiring

        private void ApplyTexts()
        {
            // Applied once at construction rather than the designer calling
            // these per control, keeping LicenseText the single owner of every
            // word on screen and every phrase safely translatable in one file.
            Text = LicenseText.FormTitle();
            lblLicense.Text = LicenseText.LabelLicense();
            btnActivate.Text = LicenseText.ButtonActivate();
            btnRetry.Text = LicenseText.ButtonRetry();
            btnClose.Text = _mode == LicenseDialogMode.Startup
                ? LicenseText.ButtonExit()
                : LicenseText.ButtonClose();
            linkBuy.Text = LicenseText.LinkBuy();
            linkDevices.Text = LicenseText.LinkDevices();
            linkDownload.Text = LicenseText.LinkDownload();
            // Busy texts stay on screen until the first verdict replaces them.
            lblTitle.Text = LicenseText.TitleBusy();
            lblMessage.Text = LicenseText.BusyChecking();
        }

        private async Task RunCheckAsync()
        {
            SetBusy(true, LicenseText.BusyChecking());
            // This await has no ConfigureAwait, so it resumes on the UI thread and the controls
            // below may be touched.
            LicenseStatus status = await LicenseGate.CheckAsync();
            SetBusy(false, null);

            // Broadcast first so Help > About, the startup form's status bar
            // and Version Notice refresh against the same fresh verdict.
            LicenseGate.NotifyStatusChanged();

            if (_mode == LicenseDialogMode.Startup)
            {
                _verdictReached = true;

                // A fast, allowing verdict closes the dialog before the reveal timer fires, so the
                // user never sees it.
                if (LicenseGate.IsAllowed(status))
                {
                    //pass through with no dialog
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }

                // The start is not allowed, so show the dialog at once.
                timerReveal.Stop();
                Reveal();
            }

            ShowStatus(status);
        }

        /// <summary>
        /// Fills the dialog from a verdict: title, message, detail, the
        /// activation box and the links that apply to it.
        /// </summary>
        private void ShowStatus(LicenseStatus status)
        {
            // The key box shows for trial, expired and unverified states. It stays hidden when
            // licensed, for an unknown product, and when the running version is not covered.
            bool showActivation =
                !status.VersionNotLicensed && status.State != LicenseState.UnknownProduct && status.State != LicenseState.Licensed;


            lblDetail.Text = LicenseText.DetailFor(status);
            lblTitle.Text = LicenseText.TitleFor(status);
            lblMessage.Text = LicenseText.MessageFor(status);

            lblLicense.Visible = showActivation;
            txtLicense.Visible = showActivation;
            btnActivate.Visible = showActivation;

            linkBuy.Visible = showActivation;
            // The devices link shows only for states in which a key or trial is tied to this
            // machine.
            linkDevices.Visible = status.State == LicenseState.Licensed
                || status.State == LicenseState.Trial
                || status.State == LicenseState.TrialExpired;
            

            // If the service didn't send a URL, just hide the link entirely.
            linkDownload.Visible = !string.IsNullOrEmpty(status.DownloadUrl)
                && (status.VersionNotLicensed || status.UpdateAvailable);

            // Probably the most useful control at each of these points.
            btnRetry.Visible = true;
        }

        /// <summary>
        /// SetBusy(false, null) only re-enables the controls and leaves the busy text, so the
        /// caller must call ShowStatus afterwards.
        /// </summary>
        private void SetBusy(bool busy, string message)
        {
            _busy = busy;
            btnActivate.Enabled = !busy;
            btnRetry.Enabled = !busy;
            txtLicense.Enabled = !busy;

            // A null message leaves the labels as they are.
            if (busy && message != null)
            {
                lblTitle.Text = LicenseText.TitleBusy();
                lblMessage.Text = message;
                lblDetail.Text = string.Empty;
            }
        }

        /// <summary>Makes the already-built dialog visible and gives it focus.</summary>
        private void Reveal()
        {
            // ShowInTaskbar stays false even once revealed.
            Opacity = 1;
            Activate();
        }

        #endregion
    }

    /// <summary>The blocking startup gate, or the Help &gt; About management view.</summary>
    internal enum LicenseDialogMode
    {
        Startup,
        Manage
    }
}
