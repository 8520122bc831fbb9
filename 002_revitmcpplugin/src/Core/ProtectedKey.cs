/*
 * Seals and unseals the licence key with Windows DPAPI under the current-user scope, storing the
 * sealed bytes as base64 text. Empty input maps to an empty string in both directions. Any
 * unsealing failure also yields an empty string, so callers treat every unusable stored value as
 * no key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// DPAPI wrapper for the Gardetec licence key stored in the plugin settings.
    /// The key is sealed with the current user's Windows DPAPI profile before
    /// it is written and unsealed in memory right before the cloud link connects.
    /// </summary>
    internal static class ProtectedKey
    {
        internal static string Protect(string plaintext)
        {
            if (string.IsNullOrEmpty(plaintext)) return string.Empty;
            // The sealed bytes are tied to the current Windows user, so the stored value does not
            // unseal under another user's profile.
            byte[] sealed1 = ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(sealed1);
        }

        internal static string Unprotect(string protectedBase64)
        {
            if (string.IsNullOrEmpty(protectedBase64)) return string.Empty;
            try
            {
                byte[] sealed1 = Convert.FromBase64String(protectedBase64);
                byte[] plain = ProtectedData.Unprotect(sealed1, null, DataProtectionScope.CurrentUser);
                // Decoded as UTF-8 to match the encoding Protect used.
                return Encoding.UTF8.GetString(plain);
            }
            catch (FormatException)
            {
                // Malformed base64 means the stored value is not usable.
                return string.Empty;
            }
            catch (CryptographicException)
            {
                // Sealed under a different Windows user or profile.
                return string.Empty;
            }
        }
    }
}
