using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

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

    /// <summary>What the license server, or the store while offline, says of this product here.</summary>
    public enum LicenseState
    {
        Licensed,
        Trial,
        TrialExpired,
        Unverified,
        UnknownProduct
    }

    /// <summary>Where a verdict came from.</summary>
    public enum StatusSource
    {
        /// <summary>Nothing backs the verdict.</summary>
        None,

        /// <summary>The license server's own answer.</summary>
        Server,

        /// <summary>The last server answer, replayed from the store while the server is out of reach.</summary>
        Offline
    }

    /// <summary>Named string values kept per product between runs.</summary>
    internal interface ILicenseStore
    {
        /// <summary>The stored value, or null when there is none.</summary>
        string Get(string name);

        void Set(string name, string value);

        void DeleteAll();
    }

    /// <summary>Works out the version part of a verdict.</summary>
    internal static class VersionAdvice
    {
        /// <summary>
        /// Sets the version members of <paramref name="status"/> and returns it. An update is
        /// offered only while the running version is still licensed.
        /// </summary>
        internal static LicenseStatus Apply(
            LicenseStatus status, string appVersion, string latestVersion, string downloadUrl,
            bool versionNotLicensed)
        {
            Version running;
            Version latest;
            bool older = Version.TryParse(appVersion ?? string.Empty, out running)
                && Version.TryParse(latestVersion ?? string.Empty, out latest)
                && running < latest;

            status.LatestVersion = latestVersion;
            status.DownloadUrl = downloadUrl;
            status.VersionNotLicensed = versionNotLicensed;
            status.UpdateAvailable = older && !versionNotLicensed;

            if (versionNotLicensed)
            {
                status.VersionMessage = "Version " + appVersion + " is not covered by your license."
                    + (string.IsNullOrEmpty(latestVersion)
                        ? string.Empty
                        : " The latest version is " + latestVersion + ".");
            }
            else if (status.UpdateAvailable)
            {
                status.VersionMessage = "Version " + latestVersion + " is available; you are running "
                    + appVersion + ".";
            }
            else
            {
                status.VersionMessage = string.IsNullOrEmpty(latestVersion)
                    ? null
                    : "You are running the latest version.";
            }
            return status;
        }
    }

    /// <summary>What a <see cref="LicenseClient"/> is told to work with.</summary>
    internal sealed class LicenseClientOptions
    {
        public string ProductCode { get; set; }
        public string Endpoint { get; set; }
        public int DaysOffline { get; set; }
        public TimeSpan RequestTimeout { get; set; }
        public string AppVersion { get; set; }
    }

    /// <summary>
    /// Talks to the license server over HTTP (JSON posted to the endpoint) and keeps the last
    /// answer and the activated key in the registry, so a verdict survives a short time offline.
    /// </summary>
    internal sealed class LicenseClient
    {
        private const string KeyLicense = "LicenseKey";
        private const string KeyState = "State";
        private const string KeyTrialDays = "TrialDaysRemaining";
        private const string KeyLastContact = "LastContactUtc";
        private const string KeyLatestVersion = "LatestVersion";
        private const string KeyDownloadUrl = "DownloadUrl";
        private const string KeyVersionNotLicensed = "VersionNotLicensed";

        private readonly LicenseClientOptions _options;
        private readonly ILicenseStore _store;
        private readonly HttpClient _http;

        public LicenseClient(LicenseClientOptions options)
        {
            _options = options;
            _store = new RegistryLicenseStore(RegistryLicenseStore.PathFor(options.ProductCode));
            _http = new HttpClient { Timeout = options.RequestTimeout };
        }

        /// <summary>
        /// Asks the server for a verdict. When it cannot be reached, the stored verdict stands in
        /// for up to DaysOffline days.
        /// </summary>
        public async Task<LicenseStatus> CheckAsync()
        {
            CheckAnswer answer = await PostAsync<CheckAnswer>(new LicenseRequest
            {
                Action = "check",
                ProductCode = _options.ProductCode,
                MachineId = MachineId(),
                AppVersion = _options.AppVersion,
                LicenseKey = _store.Get(KeyLicense)
            }).ConfigureAwait(false);

            LicenseState state;
            if (answer == null || !Enum.TryParse(answer.State, out state))
            {
                return FromStore();
            }
            if (state == LicenseState.UnknownProduct)
            {
                return LicenseStatus.UnknownProduct();
            }

            DateTime now = DateTime.UtcNow;
            LicenseStatus status = VersionAdvice.Apply(
                new LicenseStatus(state, answer.TrialDaysRemaining, StatusSource.Server, now, answer.Detail),
                _options.AppVersion, answer.LatestVersion, answer.DownloadUrl, answer.VersionNotLicensed);

            _store.Set(KeyState, state.ToString());
            _store.Set(KeyTrialDays, answer.TrialDaysRemaining.ToString(CultureInfo.InvariantCulture));
            _store.Set(KeyLastContact, now.ToString("o", CultureInfo.InvariantCulture));
            _store.Set(KeyLatestVersion, answer.LatestVersion ?? string.Empty);
            _store.Set(KeyDownloadUrl, answer.DownloadUrl ?? string.Empty);
            _store.Set(KeyVersionNotLicensed, answer.VersionNotLicensed.ToString());
            return status;
        }

        /// <summary>Sends a pasted key to the server; an accepted key is stored for later checks.</summary>
        public async Task<ActivationResult> ActivateAsync(string licenseKey)
        {
            ActivationAnswer answer = await PostAsync<ActivationAnswer>(new LicenseRequest
            {
                Action = "activate",
                ProductCode = _options.ProductCode,
                MachineId = MachineId(),
                LicenseKey = licenseKey
            }).ConfigureAwait(false);

            if (answer == null)
            {
                return new ActivationResult(false,
                    "The license server could not be reached. Check the connection and try again.");
            }
            if (answer.Success)
            {
                _store.Set(KeyLicense, licenseKey);
            }
            return new ActivationResult(answer.Success, answer.Message);
        }

        /// <summary>The stored verdict while it is recent enough, else Unverified.</summary>
        private LicenseStatus FromStore()
        {
            DateTime lastContact;
            LicenseState state;
            if (!DateTime.TryParse(_store.Get(KeyLastContact), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out lastContact)
                || !Enum.TryParse(_store.Get(KeyState), out state))
            {
                return LicenseStatus.Unverified(
                    "The license server has never been reached from this computer.", null);
            }

            TimeSpan away = DateTime.UtcNow - lastContact;
            int daysAway = (int)away.TotalDays;
            if (away > TimeSpan.FromDays(_options.DaysOffline))
            {
                return LicenseStatus.Unverified(
                    "The license server has not been reached for " + daysAway + " days; the limit is "
                    + _options.DaysOffline + ".", lastContact);
            }

            int days;
            int.TryParse(_store.Get(KeyTrialDays), NumberStyles.Integer, CultureInfo.InvariantCulture,
                out days);
            if (state == LicenseState.Trial)
            {
                days -= daysAway;
                if (days <= 0)
                {
                    state = LicenseState.TrialExpired;
                    days = 0;
                }
            }

            return VersionAdvice.Apply(
                new LicenseStatus(state, days, StatusSource.Offline, lastContact, null),
                _options.AppVersion, _store.Get(KeyLatestVersion), _store.Get(KeyDownloadUrl),
                _store.Get(KeyVersionNotLicensed) == bool.TrueString);
        }

        /// <summary>Posts the request as JSON; null when no readable answer comes back.</summary>
        private async Task<T> PostAsync<T>(LicenseRequest request) where T : class
        {
            try
            {
                byte[] body;
                using (MemoryStream stream = new MemoryStream())
                {
                    new DataContractJsonSerializer(typeof(LicenseRequest)).WriteObject(stream, request);
                    body = stream.ToArray();
                }

                ByteArrayContent content = new ByteArrayContent(body);
                content.Headers.ContentType =
                    new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

                using (HttpResponseMessage response =
                    await _http.PostAsync(_options.Endpoint, content).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return null;
                    }
                    byte[] answer = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    using (MemoryStream stream = new MemoryStream(answer))
                    {
                        return new DataContractJsonSerializer(typeof(T)).ReadObject(stream) as T;
                    }
                }
            }
            catch (Exception)
            {
                // Refused, timed out or unreadable: all mean no answer.
                return null;
            }
        }

        /// <summary>SHA-256 of the machine's name, as hex: stable here and sent instead of the name.</summary>
        private static string MachineId()
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }

    /// <summary>What the client posts to the server, for a check and for an activation.</summary>
    [DataContract]
    internal sealed class LicenseRequest
    {
        [DataMember(Name = "action")] public string Action { get; set; }
        [DataMember(Name = "productCode")] public string ProductCode { get; set; }
        [DataMember(Name = "machineId")] public string MachineId { get; set; }
        [DataMember(Name = "appVersion", EmitDefaultValue = false)] public string AppVersion { get; set; }
        [DataMember(Name = "licenseKey", EmitDefaultValue = false)] public string LicenseKey { get; set; }
    }

    /// <summary>The server's answer to a check.</summary>
    [DataContract]
    internal sealed class CheckAnswer
    {
        [DataMember(Name = "state")] public string State { get; set; }
        [DataMember(Name = "trialDaysRemaining")] public int TrialDaysRemaining { get; set; }
        [DataMember(Name = "latestVersion")] public string LatestVersion { get; set; }
        [DataMember(Name = "downloadUrl")] public string DownloadUrl { get; set; }
        [DataMember(Name = "versionNotLicensed")] public bool VersionNotLicensed { get; set; }
        [DataMember(Name = "detail")] public string Detail { get; set; }
    }

    /// <summary>The server's answer to an activation.</summary>
    [DataContract]
    internal sealed class ActivationAnswer
    {
        [DataMember(Name = "success")] public bool Success { get; set; }
        [DataMember(Name = "message")] public string Message { get; set; }
    }
}
