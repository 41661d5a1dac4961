/*
 * Manages a signed license kept as a file under the user's application-data folder. LoadLicense
 * and TryValidate check license text locally, ActivateAsync and ValidateCachedAsync talk to a
 * server chosen by EndpointTable, and StartBackgroundRefresh re-runs activation for older
 * licenses. Every path sends license text through TryParseLicense, which verifies an RSA signature
 * before reading any fields. The payload's machine id is then compared with MachineFingerprint and
 * its subject with the digits of ClientTag. FindLicenseFile and SaveLicense share one naming rule,
 * so a saved license is found again, and failures come back as messages built by GetErrorMessage
 * rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Licensing
{
    internal static class EndpointTable
    {
        public const int RetryCount = 7;
        /// <summary>
        /// Picks the base address whose table letter equals the first character of the trimmed,
        /// upper-cased key; e.g. " abc-1" becomes "ABC-1" and matches 'A'. An empty key or an
        /// unmatched letter falls back to the first entry. Trailing slashes are stripped because
        /// callers append a path directly.
        /// </summary>
        public static string ResolveEndpoint(string key)
        {
            string normalized = (key ?? Localization.Strings.Cb()).Trim().ToUpperInvariant();
            if (normalized.Length > 0)
            {
                foreach (System.Collections.Generic.KeyValuePair<char, string> entry in Endpoints)
                {
                    if (entry.Key == normalized[0])
                    {
                        return entry.Value.TrimEnd('/');
                    }
                }
            }
            return Endpoints[0].Value.TrimEnd('/');
        }
        /// <summary>
        /// ResolveEndpoint's fallback reads index 0, so this table must keep at least one entry.
        /// </summary>
        public static readonly System.Collections.Generic.KeyValuePair<char, string>[] Endpoints
            = new[]
            {
                new System.Collections.Generic.KeyValuePair<char, string>('A', Localization.Strings.eG()),
            };
    }

    /// <summary>
    /// Times are Unix seconds; a RenewBefore of 0 makes LoadLicense and BuildExpiryNotice skip the
    /// renewal-deadline logic.
    /// </summary>
    internal sealed class LicensePayload
    {
        public string LicenseKey;
        public string MachineId;
        public string Plan;
        public string Subject;
        public long IssuedAt;
        public long ExpiresAt;
        public long RenewBefore;
    }

    internal sealed class LicenseStatus
    {
        public bool IsValid;
        public string Message;
        public LicensePayload Payload;
    }

    internal static class LicenseManager
    {
        /// <summary>
        /// Its digits decide which subject a license must carry and which per-subject file name is
        /// searched first; the whole value is also sent on activation.
        /// </summary>
        public static string ClientTag = Localization.Strings.Cb();

        private static string DataFolder()
        { return System.IO.Path.Combine(System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.ApplicationData), Localization.Strings.EK()); }
        private static string DefaultLicensePath() { return System.IO.Path.Combine(DataFolder(), Localization.Strings.eg()); }

        /// <summary>
        /// Keeps only characters accepted by char.IsDigit, in their original order; e.g. "ab12-3"
        /// gives "123". Null input is replaced by a fallback string before scanning.
        /// </summary>
        private static string DigitsOnly(string text)
        {
            var digits = new System.Text.StringBuilder();
            string source = text ?? Localization.Strings.Cb();
            for (int index = 0; index < source.Length; index++)
            {
                char current = source[index];
                if (char.IsDigit(current)) digits.Append(current);
            }
            return digits.ToString();
        }
        private static string LicensePathFor(string subject) { return System.IO.Path.Combine(DataFolder(),
            Localization.Strings.eH() + DigitsOnly(subject) + Localization.Strings.eh()); }
        /// <summary>
        /// Prefers the per-subject file named from ClientTag's digits, then the default file, and
        /// returns null when neither exists, so callers must check for null before reading.
        /// </summary>
        private static string FindLicenseFile()
        {
            string subject = DigitsOnly(ClientTag);
            if (subject.Length > 0 && System.IO.File.Exists(LicensePathFor(subject))) return LicensePathFor(subject);
            if (!System.IO.File.Exists(DefaultLicensePath())) return null;
            return DefaultLicensePath();
        }
        private static string ClockFilePath() { return System.IO.Path.Combine(DataFolder(), Localization.Strings.eI()); }
        private static long NowSeconds() { return System.DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        /// <summary>
        /// Checks run in a fixed order: parse and signature, machine, subject, renewal deadline,
        /// expiry, then clock. The first failure is returned, so the clock file is only touched for
        /// a license that passed everything else. Any exception, such as an unreadable file,
        /// becomes an invalid status carrying the exception message.
        /// </summary>
        public static LicenseStatus LoadLicense()
        {
            try
            {
                string path = FindLicenseFile();
                if (path == null) return Invalid(Localization.Strings.ei());
                LicensePayload payload;
                string error;
                // Trim drops surrounding whitespace or newlines the stored file may carry, which
                // would otherwise break the two-part split.
                if (!TryParseLicense(System.IO.File.ReadAllText(path).Trim(), out payload, out error)) return Invalid(GetErrorMessage(error));
                if (!string.Equals(payload.MachineId, MachineFingerprint.GetFingerprint(), StringComparison.Ordinal))
                    return Invalid(GetErrorMessage(Localization.Strings.eJ()));
                if (!string.IsNullOrEmpty(payload.Subject) && payload.Subject != DigitsOnly(ClientTag))
                    return Invalid(Localization.Strings.ej() + payload.Subject + Localization.Strings.eK());
                long now = NowSeconds();
                // With RenewBefore set, passing it fails the license even when ExpiresAt is still
                // in the future.
                if (payload.RenewBefore != 0L && now > payload.RenewBefore) return Invalid(GetErrorMessage(Localization.Strings.ek()));
                if (now > payload.ExpiresAt) return Invalid(GetErrorMessage(Localization.Strings.eL()));
                if (ClockRolledBack(now)) return Invalid(GetErrorMessage(Localization.Strings.el()));
                return new LicenseStatus { IsValid = true, Payload = payload, Message = Localization.Strings.eM() };
            }
            catch (System.Exception ex)
            { return Invalid(Localization.Strings.em() + ex.Message); }
        }
        private static LicenseStatus Invalid(string message)
        { return new LicenseStatus { IsValid = false, Message = message }; }
        /// <summary>
        /// Counts as rolled back only when the stored time is more than 86400 seconds ahead of now,
        /// so small clock corrections are tolerated; e.g. stored 1,000,000 with now 900,000 fails,
        /// while now 950,000 passes. The stored time only moves forward. A missing or unparsable
        /// file counts as 0, and any I/O failure returns false.
        /// </summary>
        private static bool ClockRolledBack(long now)
        {
            try
            {
                long lastSeen = 0;
                if (System.IO.File.Exists(ClockFilePath()))
                    long.TryParse(System.IO.File.ReadAllText(ClockFilePath()).Trim(), out lastSeen);
                if (lastSeen > now + 86400L) return true;
                if (now > lastSeen) System.IO.File.WriteAllText(ClockFilePath(), now.ToString());
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Expects exactly two base64 parts joined by one dot: the payload bytes and their
        /// signature. The signature is checked with RSA, SHA-256 and PKCS#1 v1.5 padding against a
        /// public key built from the stored modulus and exponent. Only after that passes is the
        /// payload read as UTF-8 lines of name=value.
        /// </summary>
        public static bool TryParseLicense(string text, out LicensePayload payload, out string error)
        {
            payload = null; error = null;
            try
            {
                string[] parts = (text ?? Localization.Strings.Cb()).Trim().Split('.');
                if (parts.Length != 2) { error = Localization.Strings.eN(); return false; }
                byte[] data = Convert.FromBase64String(parts[0]);
                byte[] signature = Convert.FromBase64String(parts[1]);

                string modulus = Localization.Strings.en();
                // An empty stored modulus fails with its own distinct value before any RSA work.
                if (string.IsNullOrEmpty(modulus)) { error = Localization.Strings.eO(); return false; }
                using (System.Security.Cryptography.RSA rsa = System.Security.Cryptography.RSA.Create())
                {
                    rsa.ImportParameters(new System.Security.Cryptography.RSAParameters
                        { Modulus = Convert.FromBase64String(modulus),
                          Exponent = Convert.FromBase64String(Localization.Strings.eo()) });
                    if (!rsa.VerifyData(data, signature, System.Security.Cryptography.HashAlgorithmName.SHA256,
                        System.Security.Cryptography.RSASignaturePadding.Pkcs1))
                    { error = Localization.Strings.eP(); return false; }
                }

                var fields = new System.Collections.Generic.Dictionary<string, string>();
                foreach (string line in System.Text.Encoding.UTF8.GetString(data).Split('\n'))
                {
                    // A line with no '=' or one starting with '=' is skipped, and a repeated name
                    // keeps its last value.
                    int separator = line.IndexOf('=');
                    if (separator > 0) fields[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
                string subject;
                // A missing subject falls back to the value from Cb rather than GetField's
                // default.
                if (!fields.TryGetValue(Localization.Strings.ep(), out subject)) subject = Localization.Strings.Cb();

                // long.Parse throws on any numeric field that is malformed. The catch below turns
                // that, like bad base64 or a failed key import, into the same failure value as a
                // wrong part count.
                payload = new LicensePayload
                {
                    Subject = subject, LicenseKey = GetField(fields, Localization.Strings.eQ()), MachineId = GetField(fields, Localization.Strings.eq()),
                    Plan = GetField(fields, Localization.Strings.ch()),
                    IssuedAt = long.Parse(GetField(fields, Localization.Strings.eR())),
                    ExpiresAt = long.Parse(GetField(fields, Localization.Strings.er())),
                    RenewBefore = long.Parse(GetField(fields, Localization.Strings.eS()))
                };
                return true;
            }
            catch { error = Localization.Strings.eN(); return false; }
        }
        private static string GetField(System.Collections.Generic.Dictionary<string, string> fields, string name)
        { string value; return fields.TryGetValue(name, out value) ? value : Localization.Strings.es(); }

        /// <summary>
        /// Checks pasted text for signature, machine and subject, but not for expiry, renewal
        /// deadline or clock. On success the trimmed text is saved so LoadLicense finds it next
        /// time, and text that fails these checks is never written.
        /// </summary>
        public static bool TryValidate(string text, out string message)
        {
            LicensePayload parsed;
            string error;
            if (!TryParseLicense(text, out parsed, out error)) { message = GetErrorMessage(error); return false; }
            var payload = parsed;
            if (!string.Equals(payload.MachineId, MachineFingerprint.GetFingerprint(), StringComparison.Ordinal))
            { message = GetErrorMessage(Localization.Strings.eJ()); return false; }
            if (!string.IsNullOrEmpty(payload.Subject) && payload.Subject != DigitsOnly(ClientTag))
            { message = Localization.Strings.ej() + payload.Subject + Localization.Strings.eT() + payload.Subject + Localization.Strings.et(); return false; }
            SaveLicense(text.Trim(), payload);
            message = Localization.Strings.eU();
            return true;
        }
        /// <summary>
        /// Callers have already required Subject to be empty or equal to ClientTag's digits, so the
        /// file written here is either the one FindLicenseFile looks for first or the default. The
        /// folder is created first because WriteAllText fails when it is missing.
        /// </summary>
        private static void SaveLicense(string text, LicensePayload payload)
        {
            System.IO.Directory.CreateDirectory(DataFolder());
            System.IO.File.WriteAllText(
                string.IsNullOrEmpty(payload.Subject) ? DefaultLicensePath() : LicensePathFor(payload.Subject), text);
        }

        /// <summary>
        /// Deletes whichever file FindLicenseFile would load; errors are ignored so callers go on
        /// with their own result.
        /// </summary>
        private static void DeleteLicense()
        {
            try
            {
                string path = FindLicenseFile();
                if (path != null) System.IO.File.Delete(path);
            }
            catch { }
        }
        private static string NoticeMarkerPath()
        { return System.IO.Path.Combine(DataFolder(), Localization.Strings.eu()); }

        /// <summary>
        /// Returns text only for a valid license whose renewal deadline is between 0 and 604800
        /// seconds (seven days) away, and at most once per UTC day. A marker file holds the day
        /// string, and a matching marker suppresses the notice. If the marker cannot be read or
        /// written, the notice is still returned.
        /// </summary>
        public static string BuildExpiryNotice(LicenseStatus status)
        {
            if (status == null || !status.IsValid || status.Payload == null || status.Payload.RenewBefore == 0L) return null;
            long remaining = status.Payload.RenewBefore - NowSeconds();
            if (remaining < 0L || remaining > 604800L) return null;

            string today = System.DateTime.UtcNow.ToString(Localization.Strings.eA());
            try
            {
                if (System.IO.File.Exists(NoticeMarkerPath())
                    && System.IO.File.ReadAllText(NoticeMarkerPath()).Trim() == today)
                    return null;
                System.IO.Directory.CreateDirectory(DataFolder());
                System.IO.File.WriteAllText(NoticeMarkerPath(), today);
            }
            catch { }

            // Whole days by integer division; e.g. 200,000 seconds left gives 2, and anything
            // under 86,400 gives 0 and the first wording.
            long days = remaining / 86400L;
            string daysText = days <= 0 ? Localization.Strings.ew()
                       : days == 1 ? Localization.Strings.eW()
                       : Localization.Strings.eV() + days + Localization.Strings.ev();
            return Localization.Strings.eX() + daysText + Localization.Strings.dU() +
                   System.DateTimeOffset.FromUnixTimeSeconds(status.Payload.RenewBefore).ToLocalTime()
                                        .ToString(Localization.Strings.eA()) + Localization.Strings.ex();
        }

        /// <summary>
        /// Posts the upper-cased key, machine fingerprint, machine name, ClientTag and assembly
        /// version to the resolved server. A success response must itself be a signed license for
        /// this machine and subject before it is saved; anything else becomes a failure message.
        /// Network errors and the 15-second timeout both map to one message.
        /// </summary>
        public static async Task<global::System.Collections.Generic.KeyValuePair<bool, string>> ActivateAsync(
            string key, bool renew = false)
        {
            // An endpoint containing the value from qi fails at once, without any request.
            string endpoint = EndpointTable.ResolveEndpoint(key); if (endpoint.Contains(Localization.Strings.qi()))
                return Failure(Localization.Strings.qJ());
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    var form = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>(Localization.Strings.eQ(), (key ?? Localization.Strings.Cb()).Trim().ToUpperInvariant()),
                        new KeyValuePair<string, string>(Localization.Strings.eq(), MachineFingerprint.GetFingerprint()),
                        new KeyValuePair<string, string>(Localization.Strings.Ik(), System.Environment.MachineName),
                        new KeyValuePair<string, string>(Localization.Strings.ep(), ClientTag),
                        new KeyValuePair<string, string>(Localization.Strings.qj(), GetClientVersion()),
                    });
                    using (var response = await client.PostAsync(endpoint + Localization.Strings.qK(), form)
                        .ConfigureAwait(false))
                    {
                        string body = (await response.Content.ReadAsStringAsync()
                            .ConfigureAwait(false)).Trim();
                        if (response.IsSuccessStatusCode)
                        {
                            if (TryParseLicense(body, out LicensePayload payload, out _)
                                && string.Equals(payload.MachineId, MachineFingerprint.GetFingerprint(), StringComparison.Ordinal))
                            {
                                if (!string.IsNullOrEmpty(payload.Subject) && payload.Subject != DigitsOnly(ClientTag))
                                    return Failure(Localization.Strings.ej() + payload.Subject + Localization.Strings.eK());
                                SaveLicense(body, payload);
                                return new global::System.Collections.Generic.KeyValuePair<bool, string>(true, Localization.Strings.eU());
                            }
                            return Failure(GetErrorMessage(Localization.Strings.Fa()));
                        }

                        // Only renew mode deletes here, so a rejected first activation leaves any
                        // existing license file alone.
                        if (renew && (body == Localization.Strings.ey() || body == Localization.Strings.ek() || body == Localization.Strings.eY()))
                            DeleteLicense();
                        string message = GetErrorMessage(body);
                        // Short, code-like bodies are appended unless the message already shows
                        // them in the hi/du wrapper, so an unmapped server value stays visible.
                        if (IsErrorCode(body) && !message.Contains(Localization.Strings.hi() + body + Localization.Strings.du()))
                            message += Localization.Strings.qk() + body + Localization.Strings.qL();
                        return Failure(message);
                    }
                }
            }
            catch (System.Exception)
            { return Failure(GetErrorMessage(Localization.Strings.eZ())); }
        }
        private static string GetClientVersion()
        {
            try { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
            catch { return Localization.Strings.Cb(); }
        }

        /// <summary>
        /// True for 1 to 24 characters, each a lowercase ASCII letter or an underscore; e.g.
        /// "bad_key" passes, while "Bad" and any digit fail.
        /// </summary>
        private static bool IsErrorCode(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length > 24) return false;
            foreach (char current in text)
                if ((current < 'a' || current > 'z') && current != '_') return false;
            return true;
        }

        private static global::System.Collections.Generic.KeyValuePair<bool, string> Failure(string message)
        { return new global::System.Collections.Generic.KeyValuePair<bool, string>(false, message); }

        /// <summary>
        /// Runs unawaited on the thread pool. If the stored license was issued at least 604800
        /// seconds ago, it re-activates with its own key in renew mode, which may replace or delete
        /// the file. All exceptions are swallowed, so callers get neither a result nor an error.
        /// </summary>
        public static void StartBackgroundRefresh()
        {
            Task.Run(async () =>
            {
                try
                {
                    string path = FindLicenseFile();
                    if (path != null && TryParseLicense(System.IO.File.ReadAllText(path), out LicensePayload payload, out _)
                        && NowSeconds() - payload.IssuedAt >= 604800L)
                        await ActivateAsync(payload.LicenseKey, true).ConfigureAwait(false);
                }
                catch { }
            });
        }

        /// <summary>
        /// Maps known values to user text by exact ordinal comparison. Null or an unknown value
        /// falls through to a wrapper around the value itself, where null concatenates as empty.
        /// </summary>
        public static string GetErrorMessage(string code)
        {
            if (code != null)
            {
                if (code == Localization.Strings.eY()) return Localization.Strings.FD();
                if (code == Localization.Strings.ey()) return Localization.Strings.Fd();
                if (code == Localization.Strings.ek()) return Localization.Strings.FE();
                if (code == Localization.Strings.ez()) return Localization.Strings.Fe();
                if (code == Localization.Strings.Fb()) return Localization.Strings.FF();
                if (code == Localization.Strings.FA()) return Localization.Strings.Ff();
                if (code == Localization.Strings.eZ()) return Localization.Strings.FG();
                if (code == Localization.Strings.eJ()) return Localization.Strings.Fg();
                if (code == Localization.Strings.eP()) return Localization.Strings.FH();
                if (code == Localization.Strings.eN()) return Localization.Strings.Fh();
                if (code == Localization.Strings.Fa()) return Localization.Strings.FI();
                if (code == Localization.Strings.FC()) return Localization.Strings.Fi();
                if (code == Localization.Strings.FB()) return Localization.Strings.FJ();
                if (code == Localization.Strings.eO()) return Localization.Strings.Fj();
                if (code == Localization.Strings.el()) return Localization.Strings.FK();
                if (code == Localization.Strings.eL()) return Localization.Strings.Fk();
                if (code == Localization.Strings.Fc()) return Localization.Strings.FL();
            }
            return Localization.Strings.Fl() + code + Localization.Strings.cj();
        }

        /// <summary>
        /// Requires a stored license that parses and passes its signature check, and deletes one
        /// that does not. The stored key and the fingerprint are posted to the server. On a success
        /// status, or a body equal to the value from qm, the local license file is deleted and a
        /// positive result is returned; other bodies go through GetErrorMessage.
        /// </summary>
        public static async Task<global::System.Collections.Generic.KeyValuePair<bool, string>> ValidateCachedAsync()
        {
            string path = FindLicenseFile();
            if (path == null)
                return Failure(Localization.Strings.ql());
            if (!TryParseLicense(System.IO.File.ReadAllText(path), out LicensePayload payload, out string error))
            { DeleteLicense(); return Failure(GetErrorMessage(error)); }

            string endpoint = EndpointTable.ResolveEndpoint(payload.LicenseKey);
            if (endpoint.Contains(Localization.Strings.qi())) return Failure(Localization.Strings.qJ());
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    var form = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>(Localization.Strings.eQ(), payload.LicenseKey),
                        new KeyValuePair<string, string>(Localization.Strings.eq(), MachineFingerprint.GetFingerprint()),
                    });
                    using (var response = await client.PostAsync(endpoint + Localization.Strings.qM(), form).ConfigureAwait(false))
                    {
                        string body = (await response.Content.ReadAsStringAsync()
                            .ConfigureAwait(false)).Trim();
                        if (response.IsSuccessStatusCode || body == Localization.Strings.qm())
                        {
                            DeleteLicense();
                            return new global::System.Collections.Generic.KeyValuePair<bool, string>(true, Localization.Strings.qN());
                        }
                        return Failure(GetErrorMessage(body));
                    }
                }
            }
            catch (System.Exception)
            { return Failure(GetErrorMessage(Localization.Strings.eZ())); }
        }
    }

    internal static class MachineFingerprint
    {
        private static string cachedFingerprint;
        /// <summary>
        /// Computes the id once and caches it in a static field for the rest of the process.
        /// </summary>
        public static string GetFingerprint()
        {
            if (cachedFingerprint != null) return cachedFingerprint;
            string machineGuid = null;
            try
            {
                // Opens the 64-bit registry view explicitly so a 32-bit process reads the same
                // value as a 64-bit one; any failure leaves the value null.
                using (var baseKey = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var subKey = baseKey.OpenSubKey(Localization.Strings.FM()))
                    machineGuid = subKey?.GetValue(Localization.Strings.Fm()) as string;
            }
            catch { }
            // Falls back to the machine name and OS version when the registry value is missing or
            // blank, so the id then changes if either of those changes.
            if (string.IsNullOrWhiteSpace(machineGuid))
                machineGuid = System.Environment.MachineName + Localization.Strings.EI() +
                    System.Environment.OSVersion?.ToString();
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // Hashes a fixed prefix plus the source string with SHA-256 and keeps only the
                // first 10 bytes. A dash goes before bytes 2, 4, 6 and 8, giving five groups of
                // two bytes.
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Localization.Strings.FN() + machineGuid));
                var builder = new System.Text.StringBuilder();
                for (int index = 0; index < 10; index++)
                {
                    if (index > 0 && index % 2 == 0) builder.Append('-');
                    builder.Append(hash[index].ToString(Localization.Strings.Fn()));
                }
                cachedFingerprint = builder.ToString();
            }
            return cachedFingerprint;
        }
    }
}
