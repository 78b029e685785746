using System;

namespace SolsaTor.LicenseClient
{
    /// <summary>
    /// Raised by LicenseGate BEFORE it falls back on its own message box, so a product with its
    /// own logging or first-run flow can take over any of these notices.
    /// </summary>
    public sealed class LicenseNoticeEventArgs : EventArgs
    {
        /// <summary>
        /// Built only inside the library. The same instance goes to every NoticeRaised subscriber
        /// in turn, so any one of them setting Handled suppresses the default box.
        /// </summary>
        internal LicenseNoticeEventArgs(
            LicenseNoticeKind kind, string title, string text, LicenseStatus status)
        {
            Kind = kind;
            Title = title;
            Text = text;
            Status = status;
        }

        public LicenseNoticeKind Kind { get; }

        /// <summary>Suggested caption.</summary>
        public string Title { get; }

        /// <summary>Suggested body text.</summary>
        public string Text { get; }

        public LicenseStatus Status { get; }

        /// <summary>Set true when the notice has been handled and the default box should NOT show.</summary>
        public bool Handled { get; set; }
    }

    /// <summary>What a notice announces.</summary>
    public enum LicenseNoticeKind
    {
        UpdateAvailable,
        TrialEnding
    }
}
