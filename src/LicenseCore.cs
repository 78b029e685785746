using System;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using Microsoft.Win32;

namespace SolsaTor.LicenseClient
{
    /// <summary>
    /// The verdict the developer checks after <see cref="LicenseClient.CheckAsync"/>.
    /// This object is the only licensing input the developer's code sees.
    /// </summary>
    public sealed class LicenseStatus
    {
        /// <summary>
        /// Internal so that only the library produces verdicts. A null detail is stored as empty,
        /// so Detail is never null.
        /// </summary>
        internal LicenseStatus(
            LicenseState state,
            int trialDaysRemaining,
            StatusSource source,
            DateTime? lastContactUtc,
            string detail)
        {
            State = state;
            TrialDaysRemaining = trialDaysRemaining;
            Source = source;
            LastContactUtc = lastContactUtc;
            Detail = detail ?? string.Empty;
        }

        public LicenseState State { get; }
        public int TrialDaysRemaining { get; }
        public StatusSource Source { get; }
        public DateTime? LastContactUtc { get; }
        public string Detail { get; }

        /// <summary>Latest released version, as reported by the service.</summary>
        public string LatestVersion { get; internal set; }

        /// <summary>Where to download the latest release, or null when none was given.</summary>
        public string DownloadUrl { get; internal set; }

        /// <summary>True when the running version is below the oldest one the license covers.</summary>
        public bool VersionNotLicensed { get; internal set; }

        /// <summary>True when the running version is valid against license but a newer one has 
        /// been released.</summary>
        public bool UpdateAvailable { get; internal set; }

        /// <summary>Sentence describing the version situation.</summary>
        public string VersionMessage { get; internal set; }

        /// <summary>
        /// No server answer backs this verdict, so it carries no trial days and StatusSource.None.
        /// lastContactUtc may be null.
        /// </summary>
        internal static LicenseStatus Unverified(string detail, DateTime? lastContactUtc)
        {
            return new LicenseStatus(
                LicenseState.Unverified,
                trialDaysRemaining: 0,
                source: StatusSource.None,
                lastContactUtc: lastContactUtc,
                detail: detail);
        }

        /// <summary>
        /// This is the server's own answer, so the source is Server. No contact time is recorded.
        /// </summary>
        internal static LicenseStatus UnknownProduct()
        {
            return new LicenseStatus(
                LicenseState.UnknownProduct,
                trialDaysRemaining: 0,
                source: StatusSource.Server,
                lastContactUtc: null,
                detail: "The license server does not recognise this product code.");
        }

        /// <summary>
        /// For logs, for example "Trial (days=12, source=Server)".
        /// </summary>
        public override string ToString()
        {
            return State + " (days=" + TrialDaysRemaining + ", source=" + Source + ")";
        }
    }

    /// <summary>Outcome of a user pasting a license string into the application.</summary>
    public sealed class ActivationResult
    {
        /// <summary>
        /// A null message is stored as empty, so callers can show Message without a null check.
        /// </summary>
        internal ActivationResult(bool success, string message)
        {
            Success = success;
            Message = message ?? string.Empty;
        }

        public bool Success { get; }
        public string Message { get; }
    }
}
