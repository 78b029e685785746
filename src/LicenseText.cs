/*
 * Holds every user-facing text of the license client, plus the single rule that decides whether a
 * verdict lets the product run. The verdict methods turn a LicenseStatus into a dialog title,
 * message, detail line and status-bar line. The dialog and notice methods return fixed words.
 * Product and ProductName read LicenseGate.Options at each call, so the texts follow the latest
 * Configure and use neutral wording while no usable name is set.
 */
using System;
using System.Globalization;

namespace SolsaTor.LicenseClient
{
    /// <summary>
    /// Every word the dialog, the notices and the status bar show, and the one rule that decides
    /// whether a verdict lets the product run.
    /// </summary>
    internal static class LicenseText
    {
        /// <summary>True only for Licensed or Trial while the running version is licensed.</summary>
        public static bool IsAllowed(LicenseStatus status)
        {
            // Null, meaning no check has run, is refused. VersionNotLicensed overrides the state,
            // so a Licensed verdict for a version the license does not cover still gives false.
            return status != null
                && (status.State == LicenseState.Licensed || status.State == LicenseState.Trial)
                && !status.VersionNotLicensed;
        }

        /// <summary>Recognises the server's refusal of a key that is active on too many computers.</summary>
        public static bool IsDeviceLimitMessage(string message)
        {
            // Both words are searched anywhere in the message, ignoring case. For example, "Device
            // limit reached: 3 of 3 computers." matches, while "This key is not valid.", null and
            // empty do not.
            return !string.IsNullOrEmpty(message)
                && message.IndexOf("device", StringComparison.OrdinalIgnoreCase) >= 0
                && message.IndexOf("limit", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        #region Verdicts

        /// <summary>
        /// Unlike StatusBarFor, this takes no null status. An uncovered version is checked before
        /// the state, so its title wins over any state.
        /// </summary>
        public static string TitleFor(LicenseStatus status)
        {
            if (status.VersionNotLicensed)
            {
                return "This version is not covered by your license";
            }
            switch (status.State)
            {
                case LicenseState.Licensed:
                    return Product() + " is licensed";
                case LicenseState.Trial:
                    // For example, 1 remaining day gives "Trial: 1 day left" and 12 give "Trial:
                    // 12 days left".
                    return "Trial: " + Days(status.TrialDaysRemaining) + " left";
                case LicenseState.TrialExpired:
                    return "Your trial has ended";
                case LicenseState.Unverified:
                    return "The license could not be verified";
                // Reached by UnknownProduct and by any state not listed above.
                default:
                    return "Product not recognised";
            }
        }

        public static string MessageFor(LicenseStatus status)
        {
            if (status.VersionNotLicensed)
            {
                // False keeps the download address out of the dialog text. The uncovered case
                // never gets the update clause, even when UpdateAvailable is set.
                return FriendlyVersionMessage(status, false)
                    + " Install a version your license covers, or renew the license to use this one.";
            }
            // Only the Licensed and Trial messages append the update sentence. TrialExpired,
            // Unverified and the default case drop it.
            string update = status.UpdateAvailable ? " " + FriendlyVersionMessage(status, false) : string.Empty;
            switch (status.State)
            {
                case LicenseState.Licensed:
                    return "Thank you for your purchase. " + Product() + " is ready to use on this computer."
                        + update;
                case LicenseState.Trial:
                    return Product() + " runs with all its features until the trial ends. To keep using it "
                        + "after that, buy a license and paste its key below." + update;
                case LicenseState.TrialExpired:
                    return Product() + " needs a license to go on. Buy one, then paste its key below and "
                        + "press " + ButtonActivate() + ".";
                case LicenseState.Unverified:
                    return "The license could not be confirmed with the license server. Connect to the "
                        + "internet and press " + ButtonRetry() + ", or paste a license key below.";
                default:
                    return "The license server does not know this product. Please contact the vendor.";
            }
        }

        /// <summary>The status's own detail, else when and where it was verified.</summary>
        public static string DetailFor(LicenseStatus status)
        {
            // Detail must not be null, since its Length is read. A non-empty detail, such as the
            // sentence about the offline limit being passed, takes the place of the contact time.
            if (status.Detail.Length > 0)
            {
                return status.Detail;
            }
            if (status.LastContactUtc == null)
            {
                return string.Empty;
            }
            // The stored UTC time is shown in local time, in the current culture's short "g" form.
            string when = status.LastContactUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
            return status.Source == StatusSource.Offline
                ? "Offline: last verified with the license server on " + when + "."
                : "Verified with the license server on " + when + ".";
        }

        /// <summary>Short text for a status bar; null means no check has run yet.</summary>
        public static string StatusBarFor(LicenseStatus status)
        {
            if (status == null)
            {
                return "License: not checked yet";
            }

            string text;
            if (status.VersionNotLicensed)
            {
                text = "License: this version is not covered";
            }
            else if (status.State == LicenseState.Licensed)
            {
                text = status.UpdateAvailable ? "Licensed - version " + status.LatestVersion + " available" : "Licensed";
            }
            else if (status.State == LicenseState.Trial)
            {
                text = "Trial: " + Days(status.TrialDaysRemaining) + " left";
            }
            else if (status.State == LicenseState.TrialExpired)
            {
                text = "Trial ended";
            }
            else if (status.State == LicenseState.Unverified)
            {
                text = "License not verified";
            }
            else
            {
                text = "Unknown product";
            }
            // The offline suffix is added in every branch, so a stored trial reads "Trial: 12 days
            // left (offline)".
            return status.Source == StatusSource.Offline ? text + " (offline)" : text;
        }

        #endregion

        #region Notices

        public static string UpdateNoticeTitle()
        {
            return "Update available";
        }

        /// <summary>The status's version sentence, with the download address when asked and known.</summary>
        public static string FriendlyVersionMessage(LicenseStatus status, bool withDownloadUrl)
        {
            // A null VersionMessage counts as empty. The download address is added only when the
            // caller asks for it and the status has one.
            string text = status.VersionMessage ?? string.Empty;
            if (withDownloadUrl && !string.IsNullOrEmpty(status.DownloadUrl))
            {
                text += " Download it from " + status.DownloadUrl;
            }
            return text;
        }

        public static string TrialNoticeTitle()
        {
            return "Trial ending";
        }

        public static string TrialNoticeBody(int daysRemaining)
        {
            // For example, 2 days gives "Your trial of Test Product ends in 2 days." when the
            // product name is "Test Product".
            return "Your trial of " + Product() + " ends in " + Days(daysRemaining)
                + ". Buy a license to keep using it.";
        }

        #endregion

        #region Dialog

        public static string FormTitle()
        {
            // Without options, or with an empty or whitespace product name, the title is plain
            // "License". MsgTitle reuses this title, so the message boxes match the dialog.
            return ProductName() == null ? "License" : ProductName() + " - License";
        }

        public static string TitleBusy()
        {
            return "Please wait";
        }

        public static string BusyChecking()
        {
            return "Checking the license...";
        }

        public static string BusyActivating()
        {
            return "Activating the license key...";
        }

        public static string LabelLicense()
        {
            return "License key:";
        }

        public static string PromptLicense()
        {
            return "Paste your license key here";
        }

        public static string ButtonActivate()
        {
            return "Activate";
        }

        public static string ButtonRetry()
        {
            return "Retry";
        }

        public static string ButtonExit()
        {
            return "Exit";
        }

        public static string ButtonClose()
        {
            return "Close";
        }

        public static string LinkBuy()
        {
            return "Buy a license";
        }

        public static string LinkDevices()
        {
            return "Manage devices";
        }

        public static string LinkDownload()
        {
            return "Download";
        }

        public static string MsgTitle()
        {
            return FormTitle();
        }

        public static string MsgPasteFirst()
        {
            return "Paste your license key into the box first.";
        }

        public static string MsgNotActivated()
        {
            return "License not activated";
        }

        public static string MsgDeviceLimitHelp()
        {
            return "A license is active on a limited number of computers. Free one of them on the "
                + "devices page, then activate here again.";
        }

        public static string MsgOpenDevicesPage()
        {
            return "Open the devices page now?";
        }

        #endregion

        private static string ProductName()
        {
            LicenseGateOptions options = LicenseGate.Options;
            // A whitespace-only name counts as none, which lets callers test for null alone.
            return options == null || string.IsNullOrWhiteSpace(options.ProductName) ? null : options.ProductName;
        }

        /// <summary>The product's name, or a neutral wording, to start a sentence with.</summary>
        private static string Product()
        {
            return ProductName() ?? "This application";
        }

        private static string Days(int days)
        {
            // Only exactly 1 is singular, so 0 gives "0 days".
            return days == 1 ? "1 day" : days + " days";
        }
    }
}
