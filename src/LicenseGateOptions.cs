using System;
using System.Drawing;

namespace SolsaTor.LicenseClient
{
    /// <summary>
    /// Everything the product tells <see cref="LicenseGate.Configure(LicenseGateOptions)"/>.
    /// Only ProductCode and Endpoint are required.
    /// </summary>
    public sealed class LicenseGateOptions
    {
        /// <summary>The product's code at the license server.</summary>
        public string ProductCode { get; set; }

        /// <summary>Absolute http or https address of the license server.</summary>
        public string Endpoint { get; set; }

        /// <summary>How many days the last server answer stands in while the server is out of reach.</summary>
        public int DaysOffline { get; set; } = 14;

        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(15);

        /// <summary>The running version, for example "1.0.0.12", for version advice.</summary>
        public string AppVersion { get; set; }

        /// <summary>Shown in the dialog's texts; a neutral wording is used when null.</summary>
        public string ProductName { get; set; }

        /// <summary>The dialog's icon; none is shown when null.</summary>
        public Icon Icon { get; set; }

        public string BuyUrl { get; set; }
        public string DevicesUrl { get; set; }
        public string DownloadPageUrl { get; set; }

        /// <summary>Time between two checks once <see cref="LicenseGate.StartMonitor"/> runs.</summary>
        public TimeSpan RecheckInterval { get; set; } = TimeSpan.FromHours(4);

        /// <summary>A trial with this many days or fewer left is announced when monitoring starts.</summary>
        public int TrialWarningDays { get; set; } = 5;

        /// <summary>Command-line switches, for example "/silent", that make Passes show no window.</summary>
        public string[] UnattendedSwitches { get; set; }

        /// <summary>
        /// A copy, so later changes to this object do not reach the gate. Throws on options that
        /// cannot work.
        /// </summary>
        internal LicenseGateOptions ValidatedCopy()
        {
            if (string.IsNullOrWhiteSpace(ProductCode))
            {
                throw new ArgumentException("A product code is required.", "ProductCode");
            }

            Uri endpoint;
            if (!Uri.TryCreate(Endpoint, UriKind.Absolute, out endpoint)
                || (endpoint.Scheme != Uri.UriSchemeHttp && endpoint.Scheme != Uri.UriSchemeHttps))
            {
                throw new ArgumentException("The endpoint must be an absolute http or https address.",
                    "Endpoint");
            }
            if (DaysOffline < 0)
            {
                throw new ArgumentOutOfRangeException("DaysOffline", "DaysOffline cannot be negative.");
            }
            if (RequestTimeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("RequestTimeout", "RequestTimeout must be positive.");
            }

            LicenseGateOptions copy = (LicenseGateOptions)MemberwiseClone();
            copy.UnattendedSwitches = UnattendedSwitches == null
                ? null
                : (string[])UnattendedSwitches.Clone();
            return copy;
        }
    }
}
