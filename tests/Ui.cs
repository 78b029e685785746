using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SolsaTor.LicenseClient.Tests
{
    /// <summary>
    /// Runs a piece of a test on the one UI thread the tests share (Mono's Windows Forms serves
    /// only the first thread that uses it), while a timer on that thread works through the steps
    /// in order: each is tried until it returns true.
    /// </summary>
    internal static class Ui
    {
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
        private static Exception _error;

        static Ui()
        {
            // As a host does: without a handler, Mono ends every form on the first exception of a
            // UI handler, here the cue banner's user32 call that Mono cannot make.
            Application.ThreadException += (s, e) =>
            {
                if (!(e.Exception is EntryPointNotFoundException))
                {
                    _error = e.Exception;
                }
            };

            Thread thread = new Thread(() =>
            {
                foreach (Action piece in Work.GetConsumingEnumerable())
                {
                    piece();
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action body, params Func<bool>[] steps)
        {
            int next = 0;
            _error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            Work.Add(() =>
            {
                using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    timer.Tick += (s, e) =>
                    {
                        try
                        {
                            while (_error == null && next < steps.Length && steps[next]())
                            {
                                next++;
                            }
                        }
                        catch (Exception ex)
                        {
                            _error = ex;
                        }
                    };
                    timer.Start();
                    try
                    {
                        body();
                    }
                    catch (Exception ex)
                    {
                        _error = _error ?? ex;
                    }
                }
                done.Set();
            });

            bool finished = done.Wait(TimeSpan.FromSeconds(60));
            if (_error != null)
            {
                throw new Exception("UI step " + next + " failed", _error);
            }
            Assert.True(finished, "The UI did not finish at step " + next);
            Assert.Equal(steps.Length, next);
        }

        /// <summary>The license dialog once it shows a verdict, else null.</summary>
        public static LicenseDialog Dialog()
        {
            LicenseDialog dialog = Application.OpenForms.OfType<LicenseDialog>().FirstOrDefault();
            return dialog != null && Get<Button>(dialog, "btnRetry").Enabled
                && Get<Label>(dialog, "lblTitle").Text != LicenseText.TitleBusy()
                ? dialog
                : null;
        }

        /// <summary>A step that waits for the dialog's verdict, then acts on the dialog.</summary>
        public static Func<bool> OnDialog(Func<LicenseDialog, bool> act)
        {
            return () => Dialog() != null && act(Dialog());
        }

        /// <summary>An open message box with this caption, else null.</summary>
        public static Form Box(string caption)
        {
            return Application.OpenForms.OfType<Form>()
                .FirstOrDefault(f => !(f is LicenseDialog) && f.Text == caption && f.Visible);
        }

        public static T Get<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Clicks the button with this name or text; false while there is no form. The click is
        /// posted, so a modal box it opens does not hold up the timer that drives the steps.
        /// </summary>
        public static bool Click(Form form, string button)
        {
            if (form == null)
            {
                return false;
            }
            Button target = Controls(form).OfType<Button>().Single(b => b.Name == button || b.Text == button);
            form.BeginInvoke(new Action(target.PerformClick));
            return true;
        }

        private static IEnumerable<Control> Controls(Control parent)
        {
            return parent.Controls.OfType<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
        }
    }
}
