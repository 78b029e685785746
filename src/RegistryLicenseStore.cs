using System;
using Microsoft.Win32;

namespace SolsaTor.LicenseClient
{
    /// <summary>
    /// Registry-backed persistence (HKCU), under the product's own key so each
    /// product's stored values are independent.
    ///
    /// Best-effort by design: any registry failure must not stop the application starting, so reads return 
    /// null and writes are swallowed.
    /// </summary>
    internal sealed class RegistryLicenseStore : ILicenseStore
    {
        private readonly string _subKeyPath;

        public RegistryLicenseStore(string subKeyPath)
        {
            _subKeyPath = subKeyPath;
        }

        /// <summary>Key path for a given product code.</summary>
        public static string PathFor(string productCode)
        {
            // For example, product code "ABC" gives Software\SolsaTor\ABC under HKEY_CURRENT_USER.
            return @"Software\SolsaTor\" + productCode;
        }

        public string Get(string name)
        {
            try
            {
                // OpenSubKey opens read-only and returns null when nothing has been written yet. A
                // fresh machine therefore reads null, the same as a failure.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_subKeyPath))
                {
                    // A value of any other kind, such as a DWORD, reads as null through the 'as'
                    // cast.
                    return key == null ? null : key.GetValue(name) as string;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Set(string name, string value)
        {
            try
            {
                // CreateSubKey creates the key on first write and opens it for writing afterwards.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(_subKeyPath))
                {
                    if (key != null)
                    {
                        key.SetValue(name, value, RegistryValueKind.String);
                    }
                }
            }
            catch (Exception)
            {
                // Swallowed deliberately, see class remarks.
            }
        }

        public void DeleteAll()
        {
            try
            {
                // With throwOnMissingSubKey false, deleting when nothing was ever stored does
                // nothing.
                Registry.CurrentUser.DeleteSubKeyTree(_subKeyPath, throwOnMissingSubKey: false);
            }
            catch (Exception)
            {
                // Swallowed deliberately, see class remarks.
            }
        }
    }
}
