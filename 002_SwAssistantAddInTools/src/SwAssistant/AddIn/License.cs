/*
 * Decides whether the tool pipe is licensed by reading an activation token from the shared
 * settings file and checking it offline. IsValid prefers the DPAPI-protected token over the
 * plaintext one and reuses the previous verdict while the token text is unchanged. Otherwise it
 * calls Check, which verifies an ECDSA P-256 signature over the token payload with the embedded
 * public key and then checks the product, machine and expiry claims. MachineId hashes the machine
 * GUID with the user SID, so a token matches one Windows account on one computer.
 */
using System;
using System.IO;

namespace SwAssistant.AddIn
{
    /// <summary>Shared holder for the license provider that gates the tool pipe.</summary>
    public static class License
    {
        /// <summary>
        /// Settable, so any other ILicenseProvider can replace the default TokenLicense.
        /// </summary>
        public static ILicenseProvider Current { get; set; } = new TokenLicense();
    }

    /// <summary>Audits signed activation tokens; all SolidWorks tools share one 'product'.</summary>
    public sealed class TokenLicense : ILicenseProvider
    {
        // Raw X9.62 uncompressed public point.
        private const string PublicKeyX = "tvZjBaOLzLrHlJBhSgBa37apAR6iXHPUxDs/52K5418=";
        /// <summary>
        /// PublicKeyX and PublicKeyY are the base64 X and Y coordinates of the verification key,
        /// fed to ECPoint in Check.
        /// </summary>
        private const string PublicKeyY = "HGec33Aexjxfvh0akLbzCfYnYRwUQj5dpw5gnpM6EGk=";

        /// <summary>
        /// The four cached fields are the last token checked and its verdict, expiry and reason;
        /// they are plain instance state with no locking.
        /// </summary>
        private string _cachedToken;
        private DateTime _cachedExp;
        private bool _cachedOk;
        private string _cachedReason;

        public bool IsValid(out string reason)
        {
            string token = null;
            try
            {
                // With no settings file the token stays null, which is reported as unlicensed
                // below.
                if (File.Exists(AssistantSettings.FilePath))
                {
                    var o = new Args(SettingsFile.Read(AssistantSettings.FilePath));
                    // Prefer the DPAPI-protected copy; fall back to plaintext for settings written by older builds.
                    string prot = o.Str("licenseTokenProtected", null);
                    // DPAPI with CurrentUser scope means only the same Windows user can unprotect;
                    // a bad base64 value or an unprotect failure is caught below, so the token
                    // stays null.
                    token = !String.IsNullOrEmpty(prot)
                        ? System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                            Convert.FromBase64String(prot), null,
                            System.Security.Cryptography.DataProtectionScope.CurrentUser))
                        : o.Str("licenseToken", null);
                }
            }
            catch { /* unreadable settings = not licensed */ }

            // A missing or empty token returns the fixed message and leaves the cache untouched.
            if (String.IsNullOrEmpty(token))
            {
                reason = "No active license. Open the SydaVik panel in SOLIDWORKS and activate with your "
                       + "e-mail and license key.";
                return false;
            }

            // For an unchanged token the signature is not checked again, but the expiry is still
            // compared with the current clock, so a token can lapse while the process runs.
            if (token == _cachedToken)
            {
                reason = _cachedReason;
                return _cachedOk && DateTime.UtcNow < _cachedExp;
            }

            _cachedToken = token;
            // The out arguments write straight into the cache fields, so the next call with the
            // same token reuses them.
            _cachedOk = Check(token, out _cachedExp, out _cachedReason);
            reason = _cachedReason;
            return _cachedOk;
        }

        private static bool Check(string token, out DateTime exp, out string reason)
        {
            exp = DateTime.MinValue;

            // ECDSA P-256 / SHA-256 / raw r||s.
            try
            {
                // The token has the form payload.signature, both base64url; anything other than
                // exactly two parts is rejected.
                string[] parts = token.Split('.');
                if (parts.Length != 2) { reason = "Invalid license token."; return false; }

                byte[] payload = B64(parts[0]);

                // Only the public point Q is supplied, so this key can verify signatures but not
                // create them.
                using (var ecdsa = System.Security.Cryptography.ECDsa.Create(new System.Security.Cryptography.ECParameters
                {
                    Curve = System.Security.Cryptography.ECCurve.NamedCurves.nistP256,
                    Q = new System.Security.Cryptography.ECPoint
                    {
                        X = Convert.FromBase64String(PublicKeyX),
                        Y = Convert.FromBase64String(PublicKeyY)
                    }
                }))
                {
                    byte[] sig = B64(parts[1]);
                    // VerifyData hashes the payload with SHA-256 and expects the signature as raw
                    // r||s (64 bytes for P-256), the format .NET's ECDsa uses by default.
                    if (!ecdsa.VerifyData(payload, sig, System.Security.Cryptography.HashAlgorithmName.SHA256))
                        { reason = "License signature is invalid."; return false; }
                }

                // Claims are parsed only after the signature over those exact bytes has been
                // verified.
                var claims = new Args(Json.ParseObject(System.Text.Encoding.UTF8.GetString(payload)));
                // Strict product gate: a valid token from another product must not unlock this pipe.
                string p = claims.Str("product", null);
                if (p != "swassistant") { reason = "License is for another product."; return false; }
                // The machine claim must equal MachineId() exactly, so a token copied to another
                // computer or user account fails here.
                if (claims.Str("machine", null) != MachineId()) { reason = "License was activated on another computer. Activate again in the SydaVik panel."; return false; }
                double expSec = claims.Num("exp", 0);
                // exp is in Unix seconds and any fraction is truncated; a missing exp reads as 0,
                // the Unix epoch, which the next line always rejects.
                exp = DateTimeOffset.FromUnixTimeSeconds((long)expSec).UtcDateTime;
                if (exp <= DateTime.UtcNow) { reason = "License expired or needs an online refresh. Open the SydaVik panel while online."; return false; }

                reason = "Active";
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, such as bad base64, bad JSON or a malformed key or signature,
                // becomes a failed check carrying its message.
                reason = "License check failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>Hardware-derived id — binds the token to one machine. NEVER change the formula.</summary>
        public static string MachineId()
        {
            string guid;
            // Registry64 makes a 32-bit process read the same key a 64-bit one does; if the key or
            // value is missing, the machine name is used instead.
            using (var k = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                guid = k?.GetValue("MachineGuid") as string ?? Environment.MachineName;
            }
            // If no SID is available, the user name stands in for it.
            string sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value
                         ?? Environment.UserName;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(guid + "|" + sid));
                var sb = new System.Text.StringBuilder();
                foreach (var b in h) sb.Append(b.ToString("x2"));
                // The hash is 64 hex characters; keeping the first 32 means the id is the first 16
                // bytes of the SHA-256 digest.
                return sb.ToString().Substring(0, 32);
            }
        }

        /// <summary>Base64url → bytes (repadded to multiple of four).</summary>
        private static byte[] B64(string s)
        {
            // This maps the base64url alphabet back to standard base64, then pads to a multiple of
            // four. For example, a length of 10 gets (4 - 2) % 4 = 2 '=' characters, while a
            // length of 12 gets (4 - 0) % 4 = 0.
            s = s.Replace('-', '+').Replace('_', '/');
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            return Convert.FromBase64String(s);
        }
    }
}
