/*
 * Starts a Windows Forms product behind the license gate. Main configures the gate once, from
 * fixed values plus the LicenseEndpoint app setting, then asks Passes with the command line. It
 * runs MainForm only when Passes allows the start. MainForm keeps a status label in step with the
 * gate and starts monitoring once it is shown.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Windows.Forms;
using SolsaTor.LicenseClient;

namespace SolsaTor.Example
{
    /// <summary>A product's own start: configure the gate, pass it, then run the main form.</summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            // Without a handler Mono closes every form on an exception in a UI handler.
            Application.ThreadException += (s, e) => Console.Error.WriteLine(e.Exception.Message);

            LicenseGate.Configure(new LicenseGateOptions
            {
                ProductCode = "DEMO",
                Endpoint = ConfigurationManager.AppSettings["LicenseEndpoint"],
                ProductName = "SolsaTor Example",
                AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                BuyUrl = "https://www.example.invalid/buy",
                DevicesUrl = "https://www.example.invalid/devices",
                DownloadPageUrl = "https://www.example.invalid/download",
                UnattendedSwitches = new[] { "/silent" }
            });

            // Per the options, a switch listed in UnattendedSwitches, here /silent, makes Passes
            // decide without showing a window. A refused start writes the gate's current status to
            // the console and exits with code 1, so a script can tell it apart from a normal run,
            // which returns 0.
            if (!LicenseGate.Passes(args))
            {
                Console.WriteLine(LicenseGate.Current);
                return 1;
            }
            Application.Run(new MainForm());
            return 0;
        }
    }

    /// <summary>The product's window: a license status bar and Help &gt; License...</summary>
    internal sealed class MainForm : Form
    {
        private readonly ToolStripStatusLabel _status = new ToolStripStatusLabel();

        public MainForm()
        {
            Text = "SolsaTor Example";
            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem help = new ToolStripMenuItem("&Help");
            // The dialog opened from the Help menu gets this form as its owner.
            help.DropDownItems.Add("&License...", null, (s, e) => LicenseGate.ShowManageDialog(this));
            menu.Items.Add(help);
            StatusStrip bar = new StatusStrip();
            bar.Items.Add(_status);
            Controls.Add(bar);
            Controls.Add(menu);
            MainMenuStrip = menu;

            // The label is filled once right away, because StatusChanged fires only on later
            // changes. It is then refreshed on every change. The handler is removed on FormClosed,
            // so the static event no longer holds this form's label after the window is gone.
            EventHandler refresh = (s, e) => _status.Text = LicenseGate.StatusText;
            refresh(this, EventArgs.Empty);
            LicenseGate.StatusChanged += refresh;
            FormClosed += (s, e) => LicenseGate.StatusChanged -= refresh;
            // Monitoring starts only after the window is shown, with this form as owner. The tests
            // show that the monitor closes its owner when use ends and the user chooses Exit.
            Shown += (s, e) => LicenseGate.StartMonitor(this);
        }
    }
}
