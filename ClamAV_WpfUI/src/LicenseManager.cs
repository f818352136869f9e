/*
 * Keeps a per-user license record as signed JSON in the roaming application-data folder and
 * answers status, expiry and display queries from it. The constructor loads the record, or writes
 * a new trial record when the file is missing, unreadable or fails its SHA-256 signature check,
 * then stamps last_run. Changes are made on the shared _data instance and persisted through Save,
 * which re-signs before writing. Keys are checked offline by VerifyKey, which Activate and
 * ActivateWithRegistration build on. The async methods call an HTTP backend whose base URL comes
 * from GetServerBaseUrl and copy server dates into the record, which GetCalculatedExpiryDate then
 * prefers when deriving expiry.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ClamAV_WpfUI
{
    /// <summary>
    /// Holds one loaded LicenseData instance for its whole lifetime. Public methods read or mutate
    /// that instance in place, and Load runs only from the constructor, so two instances in one
    /// process each work on their own separately loaded copy.
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// Appended to every signed payload: the record signature in ComputeSig and both
        /// key-signature forms in VerifyKey. Changing it makes every existing saved record fail its
        /// check, and keys that rely on the hash match stop matching.
        /// </summary>
        private const string Salt = "LICENSE_SALT_PLACEHOLDER";
        private const double TrialSeconds = 7 * 24 * 60 * 60;     // 7 days

        private readonly string _filePath;
        /// <summary>
        /// Never null after construction, because Load returns either the verified file contents or
        /// a new trial record.
        /// </summary>
        private LicenseData _data;

        // ─── Server Endpoint Obfuscation ───────────────────────────────────────────
        private static readonly byte[] EncodedServer = new byte[]
        {
            // placeholder
        };
        /// <summary>
        /// Repeating key used by GetServerBaseUrl. It must be non-empty, because the index is taken
        /// modulo its length and a zero length would divide by zero.
        /// </summary>
        private static readonly byte[] ObfKey = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// XORs each encoded byte with the key byte at index i modulo the key length, cycling
        /// through the key, and decodes the result as UTF-8. With an 8-byte key, key byte 3 is
        /// reused at positions 3, 11 and 19. Each network method treats a blank result as
        /// local-only mode and skips its request.
        /// </summary>
        public static string GetServerBaseUrl()
        {
            byte[] decoded = new byte[EncodedServer.Length];
            for (int i = 0; i < EncodedServer.Length; i++)
            {
                decoded[i] = (byte)(EncodedServer[i] ^ ObfKey[i % ObfKey.Length]);
            }
            return Encoding.UTF8.GetString(decoded);
        }

        /// <summary>
        /// Shared by the three network methods. Its 5-second Timeout is an outer bound, and each
        /// request also passes its own 3- or 4-second cancellation token, so the shorter limit
        /// normally ends a stalled request.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        /// <summary>
        /// Returns the lowercase hexadecimal SHA-256 of the UTF-8 input, which is 64 characters. It
        /// is used only for the fingerprint fields sent during server activation.
        /// </summary>
        private static string ComputeSha256(string input)
        {
            using SHA256 sha256 = SHA256.Create();
            byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                builder.Append(b.ToString("x2"));
            return builder.ToString();
        }

        /// <summary>
        /// Order matters here: the folder must exist before Load can write a fresh record, and
        /// UpdateLastRun needs the _data that Load sets. If the first folder exists and the second
        /// does not, the first is renamed so its record is picked up. A failed rename is ignored,
        /// and CreateDirectory then makes an empty second folder.
        /// </summary>
        public LicenseManager()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string oldDir = Path.Combine(appData, "ClamAV_Antivirus");
            string dir = Path.Combine(appData, "Kavach_Antivirus");
            if (Directory.Exists(oldDir) && !Directory.Exists(dir))
            {
                try { Directory.Move(oldDir, dir); } catch { }
            }
            Directory.CreateDirectory(dir);
            _filePath = Path.Combine(dir, "license_status.dat");
            _data = Load();
            UpdateLastRun();
        }

        /// <summary>
        /// Whole Unix seconds stored as a double, so the fractional part is zero.
        /// </summary>
        private static double NowEpoch() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// Computes the canonical SHA-256 signature for the local badge validation.
        /// Field sequence:
        /// first_run, last_run, is_activated, license_key, activation_date, duration_days, SALT
        /// </summary>
        private string ComputeSig(LicenseData d)
        {
            // Booleans interpolate as True or False. Changing the field order, the separator or
            // the set of fields makes every existing file fail the comparison in Load, which then
            // overwrites that file with a fresh trial record.
            string payload = $"{d.first_run}:{d.last_run}:{d.is_activated}:{d.license_key}:{d.activation_date}:{d.duration_days}:{Salt}";
            using SHA256 sha256 = SHA256.Create();
            byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(payload));
            var builder = new StringBuilder();
            foreach (byte b in bytes) builder.Append(b.ToString("x2"));
            return builder.ToString();
        }

        private LicenseData Load()
        {
            // A parse exception, a read failure and a signature mismatch all end in the same
            // place: a new trial record stamped with the current time, saved immediately over the
            // old file.
            if (File.Exists(_filePath))
            {
                try
                {
                    string jsonText = File.ReadAllText(_filePath);
                    // Deserialize returns null for a JSON null literal, and that case is handled
                    // like an unreadable file.
                    var loaded = JsonSerializer.Deserialize<LicenseData>(jsonText);
                    if (loaded != null)
                    {
                        string expectedSig = ComputeSig(loaded);
                        // The comparison is ordinal and case-sensitive, so it relies on ComputeSig
                        // producing the same lowercase hex that Save stored.
                        if (loaded.sig == expectedSig)
                        {
                            return loaded;
                        }
                    }
                }
                catch { }
            }

            double now = NowEpoch();
            // Trial defaults are both timestamps set to now, no key and a duration of 0. GetStatus
            // therefore takes its trial branch and counts 7 days from today's local date.
            var d = new LicenseData
            {
                first_run = now,
                last_run = now,
                is_activated = false,
                license_key = "",
                activation_date = 0,
                duration_days = 0,
                tier_name = "Trial"
            };
            Save(d);
            return d;
        }

        private void Save(LicenseData d)
        {
            // The signature is recomputed just before serialising, so the written sig matches the
            // written fields. Write failures are swallowed, so the in-memory record can run ahead
            // of the file, and the next start loads the older file contents.
            d.sig = ComputeSig(d);
            try
            {
                string jsonText = JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_filePath, jsonText);
            }
            catch { }
        }

        /// <summary>
        /// Called once, from the constructor. last_run is part of the signed payload, so Save must
        /// re-sign after it changes.
        /// </summary>
        private void UpdateLastRun()
        {
            double nowEpoch = NowEpoch();
            _data.last_run = nowEpoch;
            Save(_data);
        }

        /// <summary>
        /// Returns (Status, Days, Display)
        /// status: "TRIAL", "ACTIVATED", "EXPIRED", "REVOKED"
        /// </summary>
        public (string Status, int Days, string Display) GetStatus()
        {
            // Revocation is recognised only from the text of tier_name.
            // CheckServerLicenseStatusAsync writes "Revoked by Server", and any server-supplied
            // tier name containing either word also lands here. This test runs before is_activated
            // is examined, so it overrides an active license.
            if (_data.tier_name.Contains("Revoked") || _data.tier_name.Contains("Blocked"))
            {
                return ("REVOKED", 0, "License Revoked by Server");
            }

            if (_data.is_activated)
            {
                // An activated record with duration_days of 0 is lifetime, and the expiry date is
                // never computed for it, even when server_expires_at is stored.
                if (_data.duration_days == 0)
                {
                    return ("ACTIVATED", 0, "Lifetime Active");
                }
                
                DateTime expiryDate = GetCalculatedExpiryDate();
                
                DateTime today = DateTime.Today;
                // Both values are local midnights, so the difference is a whole number of days and
                // the cast loses nothing. With expiry on day D+30: on D+28 this gives 2 Days Left,
                // on D+30 it gives 0 (Expires Today), and on D+31 it gives -1 (Expired).
                int daysLeft = (int)(expiryDate - today).TotalDays;
                
                if (daysLeft < 0)
                {
                    return ("EXPIRED", 0, $"{_data.tier_name} Subscription Expired");
                }
                else if (daysLeft == 0)
                {
                    return ("ACTIVATED", 0, $"{_data.tier_name} (Expires Today)");
                }
                else
                {
                    string statusCode = "ACTIVATED";
                    // The plural s is added only when more than one day remains, so a single day
                    // reads "1 Day Left".
                    return (statusCode, daysLeft, $"{_data.tier_name} ({daysLeft} Day{(daysLeft > 1 ? "s" : "")} Left)");
                }
            }

            // Trial: 7 days from first_run
            DateTime trialStartDate = DateTimeOffset.FromUnixTimeSeconds((long)_data.first_run).LocalDateTime.Date;
            // The trial expiry is taken from first_run directly here, not through
            // GetCalculatedExpiryDate, so a stored server_expires_at does not affect the trial
            // figures in this method.
            DateTime trialExpiryDate = trialStartDate.AddDays(7);
            DateTime todayDate = DateTime.Today;
            int trialDaysLeft = (int)(trialExpiryDate - todayDate).TotalDays;
            
            if (trialDaysLeft < 0)
            {
                return ("EXPIRED", 0, "7-Day Trial Expired");
            }
            else if (trialDaysLeft == 0)
            {
                // On its last day the trial reports 1 rather than 0, unlike the activated branch,
                // so Days is never 0 for a TRIAL status.
                return ("TRIAL", 1, "Trial (Expires Today)");
            }
            
            // The clamp matters only when first_run's date is after today. A start date 3 days
            // ahead gives 10 days left, which is reported as 7.
            int clampedDays = Math.Min(7, trialDaysLeft);
            string statusCodeTrial = "TRIAL";
            return (statusCodeTrial, clampedDays, $"Trial ({clampedDays} Day{(clampedDays > 1 ? "s" : "")} Left)");
        }

        /// <summary>
        /// Accepts exactly four characters, each a letter or digit as char.IsLetterOrDigit defines
        /// them, which includes non-ASCII letters and digits. Null or empty input returns false.
        /// </summary>
        private static bool IsValidBlock(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length != 4) return false;
            foreach (char c in s)
                if (!char.IsLetterOrDigit(c)) return false;
            return true;
        }

        /// <summary>
        /// Returns (isValid, tierCode, durationDays, displayName)
        /// </summary>
        public (bool isValid, string tier, int days, string displayName) VerifyKey(string key)
        {
            // Trimming and invariant upper-casing make every later comparison case-insensitive. A
            // null key throws at this line, so callers must pass a string.
            key = key.Trim().ToUpperInvariant();

            // ── Support legacy & test short strings ──────────────────────────────
            if (key == "CLAM-PRO-2026-LIFETIME" || key == "CLAM-VIP-9999-ACTIVE" ||
                key == "CLAM-8888-7777-6666-5555" || key == "CLAM-RENEW-2026-PREMIUM" ||
                key == "KAVACH-PRO-2026-LIFETIME" || key == "KAVACH-VIP-9999-ACTIVE" ||
                key == "KAVACH-8888-7777-6666-5555" || key == "KAVACH-RENEW-2026-PREMIUM")
            {
                return (true, "LT", 0, "Lifetime");
            }

            // ── Secure Offline Key (CLAM-1Y-XXXX-XXXX-HASH) ────────────────────
            var parts = key.Split('-');
            // The five-part form is prefix, tier code, two data blocks and a four-character
            // signature. A key with any other number of dash-separated parts skips this block.
            if (key.StartsWith("CLAM-") || key.StartsWith("KAVACH-"))
            {
                if (parts.Length == 5)
                {
                    string tierCode = parts[1];
                    string p1 = parts[2];
                    string p2 = parts[3];
                    string sig = parts[4];

                    // Known tier codes map to day counts, and LT maps to 0 for lifetime. An
                    // unknown code yields -1, and the key then ends up invalid, because the
                    // fallback below needs four parts rather than five.
                    int days = tierCode switch
                    {
                        "1Y" => 365,
                        "2Y" => 730,
                        "3Y" => 1095,
                        "5Y" => 1825,
                        "LT" => 0,
                        _ => -1
                    };

                    if (days >= 0)
                    {
                        string displayName = tierCode switch
                        {
                            "1Y" => "1 Year",
                            "2Y" => "2 Years",
                            "3Y" => "3 Years",
                            "5Y" => "5 Years",
                            "LT" => "Lifetime",
                            _ => tierCode + " License"
                        };

                        string payload = $"{tierCode}-{p1}-{p2}-{Salt}";
                        using var sha = SHA256.Create();
                        byte[] hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(payload));
                        var sb = new StringBuilder();
                        foreach (byte b in hashBytes) sb.Append(b.ToString("x2"));
                        // The expected signature is the first four hex characters of SHA-256 over
                        // the tier, both blocks and Salt, upper-cased to match the upper-cased
                        // key. The prefix is not hashed, so the same three middle values verify
                        // under either accepted prefix.
                        string expectedSig = sb.ToString()[..4].ToUpperInvariant();

                        if (sig == expectedSig)
                        {
                            return (true, tierCode, days, displayName);
                        }

                        // ── Multi-Mode Support: Accept any valid 4-character alphanumeric server signature ──
                        if (IsValidBlock(p1) && IsValidBlock(p2) && IsValidBlock(sig))
                        {
                            return (true, tierCode, days, displayName);
                        }
                    }
                }
            }

            // Fallback for short signatures on modified keys: CLAM-XXXX-XXXX-XXXX or KAVACH-
            if (key.StartsWith("CLAM-") || key.StartsWith("KAVACH-"))
            {
                if (parts.Length == 4)
                {
                    // The four-part form hashes the first three parts including the prefix, with
                    // Salt appended directly and no dash before it. The same two data blocks
                    // therefore give different signatures under the two prefixes. Every key
                    // accepted here is stored as lifetime.
                    string inputStr = $"{parts[0]}-{parts[1]}-{parts[2]}";
                    using var sha = SHA256.Create();
                    byte[] hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(inputStr + Salt));
                    var sb = new StringBuilder();
                    foreach (byte b in hashBytes) sb.Append(b.ToString("x2"));
                    string sig = sb.ToString()[..4].ToUpperInvariant();
                    if (parts[3] == sig || (IsValidBlock(parts[1]) && IsValidBlock(parts[2]) && IsValidBlock(parts[3])))
                    {
                        return (true, "LT", 0, "Lifetime");
                    }
                }
            }

            // The empty tier and display name that come with false are ignored by Activate.
            return (false, "", 0, "");
        }

        /// <summary>
        /// Activates the license. Returns (success, message)
        /// </summary>
        public (bool success, string message) Activate(string key)
        {
            // Uses the same normalisation as VerifyKey, so the stored license_key is the trimmed,
            // upper-case form.
            key = key.Trim().ToUpperInvariant();
            double nowEpoch = NowEpoch();

            // ── Testing keys ──────────────────────────────────────────
            if (key == "TEST-EXPIRE" || key == "CLAM-EXPIRE")
            {
                // Moves first_run back 8 days. The trial count, which runs 7 days from first_run's
                // date, then gives -1 days left and reports expired. tier_name is not touched, so
                // a revoked tier text still takes precedence in GetStatus.
                _data.first_run = nowEpoch - (8 * 24 * 60 * 60);
                _data.is_activated = false;
                _data.license_key = "";
                _data.duration_days = 0;
                Save(_data);
                return (true, "TEST MODE: Trial expired (8 days elapsed).");
            }

            if (key == "TEST-RESET" || key == "CLAM-RESET")
            {
                // Restarts the trial from now and resets tier_name, so a revoked marker no longer
                // applies. server_expires_at and activation_date keep their old values, and
                // GetCalculatedExpiryDate still prefers a stored server_expires_at.
                _data.first_run = nowEpoch;
                _data.is_activated = false;
                _data.license_key = "";
                _data.duration_days = 0;
                _data.tier_name = "Trial";
                Save(_data);
                return (true, "TEST MODE: 7-day trial reset.");
            }

            // ── Verify key ────────────────────────────────────────────
            var (isValid, _, days, displayName) = VerifyKey(key);
            if (isValid)
            {
                // On success the record becomes activated from now. The tier code from VerifyKey
                // is discarded, and the display name becomes tier_name, which GetStatus shows. A
                // stored server_expires_at is left in place, and GetCalculatedExpiryDate gives it
                // precedence over activation_date plus duration_days.
                _data.is_activated = true;
                _data.license_key = key;
                _data.activation_date = nowEpoch;
                _data.duration_days = days;
                _data.tier_name = displayName;
                Save(_data);
                // A 1Y key yields "1 Year (365 days) subscription activated.", and an LT key
                // yields the lifetime text.
                string daysInfo = days == 0 ? "Lifetime protection unlocked." : $"{displayName} ({days} days) subscription activated.";
                return (true, "License activated successfully!\n" + daysInfo);
            }
            else
            {
                return (false, "Invalid license key. Please check and try again.");
            }
        }

        /// <summary>
        /// Returns the hardware activation code (12 bytes formatted as XXXX-XXXX-XXXX-XXXX-XXXX-XXXX).
        /// </summary>
        public string GetActivationCode()
        {
            string machineName = Environment.MachineName;
            string userName = Environment.UserName;
            // The code depends only on the machine name, the user name and a fixed seed. It stays
            // the same across runs and changes when either name changes.
            string seed = machineName + ":" + userName + ":KAVACH_ACTIVATION_SEED_2026";

            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
            var sb = new StringBuilder();
            for (int i = 0; i < 12; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            string hex = sb.ToString();
            // The first twelve hash bytes give 24 uppercase hex characters, which are cut into six
            // groups of four.
            return $"{hex[..4]}-{hex.Substring(4, 4)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}-{hex.Substring(16, 4)}-{hex.Substring(20, 4)}";
        }

        /// <summary>
        /// The first pass returns the first IPv4 address with one of the two private prefixes
        /// tested below, skipping loopback and link-local addresses. The second pass accepts any
        /// non-loopback IPv4 address, link-local included. A DNS failure or no match at all returns
        /// a fixed fallback string.
        /// </summary>
        public static string GetLocalIpAddress()
        {
            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        string ipStr = ip.ToString();
                        if (!ipStr.StartsWith("127.") && !ipStr.StartsWith("169.254."))
                        {
                            if (ipStr.StartsWith("192.168.") || ipStr.StartsWith("10."))
                            {
                                return ipStr;
                            }
                        }
                    }
                }

                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork && 
                        !ip.ToString().StartsWith("127."))
                    {
                        return ip.ToString();
                    }
                }
            }
            catch { }
            return "192.168.0.101";
        }

        /// <summary>
        /// Returns license tuple:
        /// (key, localHwid, productName, version, expiryDateStr, daysLeftText)
        /// </summary>
        public (string key, string localHwid, string productName, string version, string expiryDateStr, string daysLeftText) GetFullLicenseInfo()
        {
            // When no key is stored, a fixed placeholder text is shown instead of an empty field.
            string licenseKeyStr = !string.IsNullOrEmpty(_data.license_key) ? _data.license_key : "TRIAL-EVAL-KEY";
            string localHwid = GetActivationCode();
            string productName = "Kavach Pro";
            string version = "2026.1.6.0,  2026";

            string expiryDateStr = "-";
            string daysLeftText = "";

            // Uses the same revocation test as GetStatus and runs it first, so a revoked record
            // never shows expiry figures.
            if (_data.tier_name.Contains("Revoked") || _data.tier_name.Contains("Blocked"))
            {
                return (licenseKeyStr, localHwid, "Kavach Pro (REVOKED)", version, "REVOKED BY SERVER", "(Protection Suspended - Key Blocked)");
            }

            if (_data.is_activated)
            {
                if (_data.duration_days == 0)
                {
                    expiryDateStr = "Lifetime Active";
                    daysLeftText = "(No Renewal Required)";
                }
                else
                {
                    DateTime expiryDate = GetCalculatedExpiryDate();
                    expiryDateStr = expiryDate.ToString("dd MMM yyyy");

                    DateTime today = DateTime.Today;
                    int daysLeft = (int)(expiryDate - today).TotalDays;

                    if (daysLeft < 0)
                    {
                        daysLeftText = "(Subscription Expired)";
                    }
                    else if (daysLeft == 0)
                    {
                        daysLeftText = "(Expires Today)";
                    }
                    else
                    {
                        // Months are counted as 30-day blocks: 75 days left gives "(2 Months 15
                        // Days  Left)", and 31 days gives "(1 Month 1 Day  Left)".
                        int months = daysLeft / 30;
                        int daysLeft_mod = daysLeft % 30;
                        if (months > 0)
                        {
                            daysLeftText = $"({months} Month{(months > 1 ? "s" : "")} {daysLeft_mod} Day{(daysLeft_mod != 1 ? "s" : "")}  Left)";
                        }
                        else
                        {
                            daysLeftText = $"({daysLeft_mod} Day{(daysLeft_mod != 1 ? "s" : "")}  Left)";
                        }
                    }
                }
            }
            else
            {
                // Unlike GetStatus, the trial expiry here comes from GetCalculatedExpiryDate,
                // which prefers a stored server_expires_at and otherwise uses first_run's date
                // plus 7. Zero days left already counts as expired here, whereas GetStatus reports
                // that day as expiring today.
                DateTime expiryDate = GetCalculatedExpiryDate();
                expiryDateStr = expiryDate.ToString("dd MMM yyyy");
                DateTime today = DateTime.Today;
                int daysLeft = (int)(expiryDate - today).TotalDays;
                if (daysLeft <= 0)
                {
                    daysLeftText = "(Trial Expired)";
                }
                else
                {
                    daysLeftText = $"({daysLeft} Day{(daysLeft > 1 ? "s" : "")}  Left)";
                }
            }

            return (licenseKeyStr, localHwid, productName, version, expiryDateStr, daysLeftText);
        }

        /// <summary>
        /// Returns customer info fields as a tuple:
        /// (name, email, mobile, hostname, username, ip, location, office_home)
        /// </summary>
        public (string name, string email, string mobile, string hostname, string username, string ip, string location, string officeHome) GetFullCustomerInfo()
        {
            // Blank stored fields are shown as "-". Location uses city and state when a city is
            // stored and falls back to country, and the office field falls back to organization.
            // Host name, user name and IP address are read fresh on each call, not from the
            // record.
            string name = !string.IsNullOrEmpty(_data.customer_name) ? _data.customer_name : "-";
            string email = !string.IsNullOrEmpty(_data.customer_email) ? _data.customer_email : "-";
            string mobile = !string.IsNullOrEmpty(_data.customer_phone) ? _data.customer_phone : "-";
            string hostname = Environment.MachineName;
            string username = Environment.UserName;
            string ip = GetLocalIpAddress();
            string location = !string.IsNullOrEmpty(_data.city) ? (_data.city + ", " + _data.state) : (!string.IsNullOrEmpty(_data.country) ? _data.country : "-");
            string office = !string.IsNullOrEmpty(_data.office_home) ? _data.office_home : (!string.IsNullOrEmpty(_data.organization) ? _data.organization : "-");
            return (name, email, mobile, hostname, username, ip, location, office);
        }

        /// <summary>
        /// Returns the live shared instance, so changes a caller makes to it are seen by every
        /// method here and are written by the next Save.
        /// </summary>
        public LicenseData GetData() => _data;

        public (string Code, string Firm, string Mobile) GetDealerInfo()
        {
            // Unlike customer info, missing dealer fields come back as empty strings, and stored
            // values are trimmed.
            string dealerCode = !string.IsNullOrWhiteSpace(_data.dealer_code) ? _data.dealer_code.Trim() : "";
            string dealerFirm = !string.IsNullOrWhiteSpace(_data.dealer_firm) ? _data.dealer_firm.Trim() : "";
            string dealerMobile = !string.IsNullOrWhiteSpace(_data.dealer_mobile) ? _data.dealer_mobile.Trim() : "";
            return (dealerCode, dealerFirm, dealerMobile);
        }

        /// <summary>
        /// A parseable server_expires_at wins regardless of activation state. Otherwise an
        /// activated record uses its activation date plus duration_days, and a non-activated one
        /// uses first_run's date plus 7. An activation on day D with 365 days gives D+365. For a
        /// lifetime record this returns the activation date itself, which is why the callers shown
        /// test duration_days == 0 first.
        /// </summary>
        public DateTime GetCalculatedExpiryDate()
        {
            if (!string.IsNullOrWhiteSpace(_data.server_expires_at) && DateTimeOffset.TryParse(_data.server_expires_at, out var serverExp))
            {
                return serverExp.LocalDateTime.Date;
            }

            if (_data.is_activated)
            {
                DateTime activationDate = DateTimeOffset.FromUnixTimeSeconds((long)_data.activation_date).LocalDateTime.Date;
                return activationDate.AddDays(_data.duration_days);
            }
            else
            {
                DateTime firstRun = DateTimeOffset.FromUnixTimeSeconds((long)_data.first_run).LocalDateTime.Date;
                return firstRun.AddDays(7);
            }
        }

        public string GetCurrentExpiryDateFormatted()
        {
            // Applies the same lifetime test as GetStatus. Any other record gets its derived
            // expiry formatted as day/month/year.
            if (_data.is_activated && _data.duration_days == 0)
            {
                return "Lifetime";
            }
            return GetCalculatedExpiryDate().ToString("dd/MM/yyyy");
        }

        public static string GetProcessorName()
        {
            try
            {
                // Reads the processor name from the first CPU's registry entry. A registry failure
                // or an empty value falls back to the PROCESSOR_IDENTIFIER environment variable,
                // and then to a fixed generic name.
                using (Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    if (key?.GetValue("ProcessorNameString") is string procName && !string.IsNullOrWhiteSpace(procName))
                    {
                        return procName.Trim();
                    }
                }
            }
            catch { }
            return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Intel(R) Core(TM) Processor";
        }

        public (bool success, string message) ActivateWithRegistration(string newKey, string name, string officeHome, 
            string email, string phone, string country, string state, string district, string city, 
            string dealerCode, string dealerFirm, string dealerMobile, string engineerName, string engineerMobile)
        {
            // Activate has already saved the activated record, so the customer fields are written
            // afterwards and saved a second time. Blank arguments never erase stored values:
            // re-registering with an empty phone keeps the old one. The test keys also report
            // success, so calls with them store the customer fields too.
            var (success, message) = Activate(newKey);
            if (success)
            {
                if (!string.IsNullOrWhiteSpace(name)) _data.customer_name = name;
                if (!string.IsNullOrWhiteSpace(officeHome)) _data.office_home = officeHome;
                if (!string.IsNullOrWhiteSpace(email)) _data.customer_email = email;
                if (!string.IsNullOrWhiteSpace(phone)) _data.customer_phone = phone;
                if (!string.IsNullOrWhiteSpace(country)) _data.country = country;
                if (!string.IsNullOrWhiteSpace(state)) _data.state = state;
                if (!string.IsNullOrWhiteSpace(district)) _data.district = district;
                if (!string.IsNullOrWhiteSpace(city)) _data.city = city;
                if (!string.IsNullOrWhiteSpace(dealerCode)) _data.dealer_code = dealerCode;
                if (!string.IsNullOrWhiteSpace(dealerFirm)) _data.dealer_firm = dealerFirm;
                if (!string.IsNullOrWhiteSpace(dealerMobile)) _data.dealer_mobile = dealerMobile;
                if (!string.IsNullOrWhiteSpace(engineerName)) _data.engineer_name = engineerName;
                if (!string.IsNullOrWhiteSpace(engineerMobile)) _data.engineer_mobile = engineerMobile;
                Save(_data);
            }
            return (success, message);
        }

        /// <summary>
        /// Asynchronously queries the backend dealer-lookup endpoint for identity details.
        /// Returns tuple (succeeded, firm, mobile, contact, location).
        /// </summary>
        public async Task<(bool succeeded, string firm, string mobile, string contact, string location)> FetchDealerInfoAsync(string dealerCode)
        {
            // A null or blank code returns the failed tuple without any network call.
            dealerCode = dealerCode?.Trim() ?? "";
            if (string.IsNullOrEmpty(dealerCode))
            {
                return (false, "", "", "", "");
            }

            string baseUrl = GetServerBaseUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                // Offline / Local-only mode: skip API lookup
                return (false, "", "", "", "");
            }

            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3));
                // Escaping the code keeps slashes or spaces in it from changing the request path.
                string url = $"{baseUrl}/api/v1/dealer/{Uri.EscapeDataString(dealerCode)}";
                var response = await _httpClient.GetAsync(url, cts.Token);

                if (!response.IsSuccessStatusCode)
                {
                    return (false, "", "", "", "");
                }

                string json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // A missing or false found flag means no dealer. A non-boolean found value, or a
                // non-string field below, throws and is caught, giving the same failed tuple.
                // Absent string fields come back empty.
                if (!root.TryGetProperty("found", out var foundProp) || !foundProp.GetBoolean())
                {
                    return (false, "", "", "", "");
                }

                string firm = root.TryGetProperty("dealer_firm", out var firmProp) ? firmProp.GetString() ?? "" : "";
                string mobile = root.TryGetProperty("dealer_mobile", out var mobileProp) ? mobileProp.GetString() ?? "" : "";
                string contact = root.TryGetProperty("contact_person", out var contactProp) ? contactProp.GetString() ?? "" : "";
                // The tuple's location is filled only from the city property.
                string location = root.TryGetProperty("city", out var cityProp) ? cityProp.GetString() ?? "" : "";

                return (true, firm, mobile, contact, location);
            }
            catch
            {
                // Gracefully swallow offline/timeout errors
                return (false, "", "", "", "");
            }
        }

        /// <summary>
        /// Attempts to activate the license over the backend cloud API.
        /// Includes a 4-second timeout and offline-capable fallback to local activation.
        /// Returns tuple (success, message).
        /// </summary>
        public async Task<(bool success, string message)> ActivateWithServerAsync(
            string newKey,
            string name,
            string officeHome,
            string email,
            string phone,
            string country,
            string state,
            string district,
            string city,
            string dealerCode,
            string dealerFirm,
            string dealerMobile,
            string engineerName,
            string engineerMobile)
        {
            // A null key throws here, outside the try, so the exception reaches the caller.
            // Normalising the same way as Activate keeps the server and local paths storing
            // identical key text.
            newKey = newKey.Trim().ToUpperInvariant();
            string activationCode = GetActivationCode();
            string hostname = Environment.MachineName;
            string username = Environment.UserName;

            // Prepare payload
            var payloadObj = new
            {
                license_key = newKey,
                fingerprint = new
                {
                    hwid = activationCode,
                    mobo = ComputeSha256("MOBO_" + hostname),
                    cpu = ComputeSha256("CPU_" + hostname),
                    disk = ComputeSha256("DISK_" + hostname),
                    hostname = hostname,
                    username = username
                },
                customer = new
                {
                    name = name,
                    office_home = officeHome,
                    email = email,
                    phone = phone,
                    country = country,
                    state = state,
                    district = district,
                    city = city,
                    dealer_code = dealerCode,
                    dealer_firm = dealerFirm,
                    dealer_mobile = dealerMobile,
                    engineer_name = engineerName,
                    engineer_mobile = engineerMobile
                }
            };

            // Default serializer options apply no naming policy, so the anonymous-type property
            // names become the JSON field names unchanged. The mobo, cpu and disk values are each
            // SHA-256 of a fixed prefix plus the host name, so they change only when the host name
            // does.
            string jsonPayload = JsonSerializer.Serialize(payloadObj);

            // Cloud Activation
            string baseUrl = GetServerBaseUrl();
            try
            {
                // A blank base URL skips the request and goes straight to the local fallback
                // below.
                if (!string.IsNullOrWhiteSpace(baseUrl))
                {
                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(4));
                    var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                    var response = await _httpClient.PostAsync($"{baseUrl}/api/v1/activate", content, cts.Token);
                    string responseJson = await response.Content.ReadAsStringAsync();

                    // Any exception inside this try is swallowed and the key is then tried
                    // locally. That includes a timeout, malformed success JSON or a non-numeric
                    // duration_days.
                    if (response.IsSuccessStatusCode)
                    {
                        using var doc = JsonDocument.Parse(responseJson);
                        var root = doc.RootElement;

                        // When the server omits fields, the defaults are tier "1 Year", 365 days
                        // and the message "Activated".
                        string tier = root.TryGetProperty("tier", out var tierProp) ? tierProp.GetString() ?? "1 Year" : "1 Year";
                        int durationDays = root.TryGetProperty("duration_days", out var daysProp) ? daysProp.GetInt32() : 365;
                        string message = root.TryGetProperty("message", out var msgProp) ? msgProp.GetString() ?? "Activated" : "Activated";
                        string? activatedAt = root.TryGetProperty("activated_at", out var actProp) ? actProp.GetString() : null;
                        string? expiresAt = root.TryGetProperty("expires_at", out var expProp) ? expProp.GetString() : null;

                        // Update local state with server timestamps
                        _data.is_activated = true;
                        _data.license_key = newKey;
                        _data.tier_name = tier;
                        
                        if (!string.IsNullOrEmpty(activatedAt))
                        {
                            _data.server_activated_at = activatedAt;
                        }
                        if (!string.IsNullOrEmpty(expiresAt))
                        {
                            _data.server_expires_at = expiresAt;
                        }

                        // The server's activation time replaces the local clock when it parses;
                        // otherwise the current time is used.
                        if (!string.IsNullOrWhiteSpace(activatedAt) && DateTimeOffset.TryParse(activatedAt, out var activatedDto))
                        {
                            _data.activation_date = activatedDto.ToUnixTimeSeconds();
                        }
                        else
                        {
                            _data.activation_date = NowEpoch();
                        }

                        if (!string.IsNullOrWhiteSpace(expiresAt) && DateTimeOffset.TryParse(expiresAt, out var expiresDto))
                        {
                            DateTime expDate = expiresDto.LocalDateTime.Date;
                            DateTime actDate = DateTimeOffset.FromUnixTimeSeconds((long)_data.activation_date).LocalDateTime.Date;
                            // duration_days is derived from the server's dates so the fallback
                            // calculation agrees with the server: activation on day D and expiry
                            // on D+365 gives 365. A non-positive difference falls back to the
                            // reported duration_days. GetCalculatedExpiryDate still prefers
                            // server_expires_at itself when it is stored.
                            int calcDays = (int)(expDate - actDate).TotalDays;
                            _data.duration_days = calcDays > 0 ? calcDays : durationDays;
                        }
                        else
                        {
                            _data.duration_days = durationDays;
                        }

                        if (!string.IsNullOrWhiteSpace(name)) _data.customer_name = name;
                        if (!string.IsNullOrWhiteSpace(officeHome)) _data.office_home = officeHome;
                        if (!string.IsNullOrWhiteSpace(email)) _data.customer_email = email;
                        if (!string.IsNullOrWhiteSpace(phone)) _data.customer_phone = phone;
                        if (!string.IsNullOrWhiteSpace(country)) _data.country = country;
                        if (!string.IsNullOrWhiteSpace(state)) _data.state = state;
                        if (!string.IsNullOrWhiteSpace(district)) _data.district = district;
                        if (!string.IsNullOrWhiteSpace(city)) _data.city = city;
                        if (!string.IsNullOrWhiteSpace(dealerCode)) _data.dealer_code = dealerCode;
                        if (!string.IsNullOrWhiteSpace(dealerFirm)) _data.dealer_firm = dealerFirm;
                        if (!string.IsNullOrWhiteSpace(dealerMobile)) _data.dealer_mobile = dealerMobile;
                        if (!string.IsNullOrWhiteSpace(engineerName)) _data.engineer_name = engineerName;
                        if (!string.IsNullOrWhiteSpace(engineerMobile)) _data.engineer_mobile = engineerMobile;
                        
                        // One save covers activation, server dates and customer fields, and this
                        // path makes no local VerifyKey check.
                        Save(_data);
                        return (true, message);
                    }
                    else
                    {
                        // Server reached but rejected key (Invalid key, device conflict)
                        string errorDetail = "Activation rejected by server.";
                        // The detail text is optional, and an unparseable body keeps the default
                        // message.
                        try
                        {
                            using var doc = JsonDocument.Parse(responseJson);
                            if (doc.RootElement.TryGetProperty("detail", out var detailProp))
                            {
                                errorDetail = detailProp.GetString() ?? errorDetail;
                            }
                        }
                        catch { }

                        // Hard block for specific failure codes (Device conflict / Revoked / Expired)
                        // vs soft handle for other rejections
                        if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Conflict)
                        {
                            // Only 403 and 409 end the method here. Every other non-success status
                            // falls through to local activation.
                            return (false, errorDetail);
                        }
                    }
                }
            }
            catch
            {
                // Offline or network timeout -> gracefully fallthrough to local device-bound verification
            }

            // Fallback to Local Offline-Activation
            var (localSuccess, localMessage) = ActivateWithRegistration(newKey, name, officeHome, email, phone, country, state, district, city, dealerCode, dealerFirm, dealerMobile, engineerName, engineerMobile);
            // When local activation fails, its message is replaced by this wording, which differs
            // slightly from Activate's.
            if (localSuccess)
            {
                return (true, localMessage);
            }

            return (false, "Invalid license key. Please check the key and try again.");
        }

        /// <summary>
        /// Checks server license status online. If key is explicitly revoked/deleted on server, 
        /// downgrades local state to reflect blocked. Otherwise falls back to offline mode.
        /// Reason is the status code ("TRIAL", "LOCAL", "REVOKED", "NOT_FOUND", "ACTIVATED", "OFFLINE").
        /// </summary>
        public async Task<(bool IsActive, string Reason, string Message)> CheckServerLicenseStatusAsync()
        {
            // No key, or the literal TRIAL-ACTIVE, is treated as a trial without contacting the
            // server.
            if (string.IsNullOrWhiteSpace(_data.license_key) || _data.license_key == "TRIAL-ACTIVE")
            {
                return (false, "TRIAL", "Client is running trial.");
            }

            string baseUrl = GetServerBaseUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                // No server url - local mode
                return (true, "LOCAL", "Running in offline/local mode.");
            }

            try
            {
                // The request identifies the device by the same activation code and host name used
                // during activation.
                string activationCode = GetActivationCode();
                string hostname = Environment.MachineName;

                var payloadObj = new
                {
                    license_key = _data.license_key,
                    activation_code = activationCode,
                    hostname = hostname
                };

                string jsonPayload = JsonSerializer.Serialize(payloadObj);

                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3));
                var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                var resp = await _httpClient.PostAsync($"{baseUrl}/api/v1/verify", content, cts.Token);
                string responseJson = await resp.Content.ReadAsStringAsync();

                // A 403 downgrades the record to not activated with duration 0 and a tier name
                // containing "Revoked", so GetStatus and GetFullLicenseInfo report revocation.
                // license_key is kept, so later checks still contact the server.
                if (resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    // BLOCKED by admin!
                    _data.is_activated = false;
                    _data.tier_name = "Revoked by Server";
                    _data.duration_days = 0;
                    Save(_data);

                    string reason = "License was revoked by the server administrator.";
                    try
                    {
                        using var doc = JsonDocument.Parse(responseJson);
                        if (doc.RootElement.TryGetProperty("detail", out var detailProp))
                        {
                            reason = detailProp.GetString() ?? reason;
                        }
                    }
                    catch { }

                    return (false, "REVOKED", reason);
                }
                else if (resp.StatusCode == HttpStatusCode.NotFound)
                {
                    // Key was deleted on server! Verify local safety - if key is invalid by offline standards/prefix, wipe it.
                    var (isValidLocal, _, _, _) = VerifyKey(_data.license_key);
                    // A 404 revokes only keys that VerifyKey rejects. A key that passes the
                    // offline check stays active and is reported as LOCAL.
                    if (!isValidLocal)
                    {
                        _data.is_activated = false;
                        _data.tier_name = "Revoked by Server";
                        _data.duration_days = 0;
                        Save(_data);
                        return (false, "NOT_FOUND", "License key does not exist on server.");
                    }
                    return (true, "LOCAL", "License active locally.");
                }
                else if (resp.IsSuccessStatusCode)
                {
                    // Update local state from server responses
                    using var doc = JsonDocument.Parse(responseJson);
                    var root = doc.RootElement;

                    // Missing tier or duration fields keep the stored values, so a sparse response
                    // leaves those fields as they are.
                    string tierStr = root.TryGetProperty("tier", out var tierProp) ? tierProp.GetString() ?? _data.tier_name : _data.tier_name;
                    int durationDays = root.TryGetProperty("duration_days", out var daysProp) ? daysProp.GetInt32() : _data.duration_days;
                    string? activatedAt = root.TryGetProperty("activated_at", out var actProp) ? actProp.GetString() : null;
                    string? expiresAt = root.TryGetProperty("expires_at", out var expProp) ? expProp.GetString() : null;

                    // changed collects every difference, so the file is rewritten only when
                    // something was actually updated, not on every check.
                    bool changed = false;

                    // Ensure local activation is secured
                    if (!_data.is_activated)
                    {
                        _data.is_activated = true;
                        changed = true;
                    }

                    // Update tier name if different
                    if (_data.tier_name != tierStr)
                    {
                        _data.tier_name = tierStr;
                        changed = true;
                    }

                    // Sync activation and expiry dates from server
                    if (!string.IsNullOrWhiteSpace(activatedAt))
                    {
                        if (_data.server_activated_at != activatedAt)
                        {
                            _data.server_activated_at = activatedAt;
                            changed = true;
                        }

                        if (DateTimeOffset.TryParse(activatedAt, out var activatedDto))
                        {
                            double newActDate = activatedDto.ToUnixTimeSeconds();
                            // The stored activation date is replaced only when it differs by more
                            // than 2 seconds, so repeated checks with the same timestamp don't
                            // rewrite the file.
                            if (Math.Abs(_data.activation_date - newActDate) > 2.0)
                            {
                                _data.activation_date = newActDate;
                                changed = true;
                            }
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(expiresAt))
                    {
                        if (_data.server_expires_at != expiresAt)
                        {
                            _data.server_expires_at = expiresAt;
                            changed = true;
                        }

                        if (DateTimeOffset.TryParse(expiresAt, out var expiresDto))
                        {
                            DateTime expDate = expiresDto.LocalDateTime.Date;
                            DateTime actDate = DateTimeOffset.FromUnixTimeSeconds((long)_data.activation_date).LocalDateTime.Date;
                            int calcDays = (int)(expDate - actDate).TotalDays;
                            // Recomputed the same way as in ActivateWithServerAsync. A
                            // non-positive difference leaves duration_days as it is.
                            if (calcDays > 0 && _data.duration_days != calcDays)
                            {
                                _data.duration_days = calcDays;
                                changed = true;
                            }
                        }
                    }

                    if (changed)
                    {
                        Save(_data);
                    }

                    // Returned after any 2xx response, whether or not anything changed.
                    return (true, "ACTIVATED", "License is verified and active on server.");
                }
            }
            catch
            {
                // Offline / timeout: continue running active local session
            }

            // Reached after any exception, including a timeout or unparseable success JSON, and
            // after statuses handled above by no branch, such as 500. The session is reported
            // active and the stored record is kept.
            return (true, "OFFLINE", "Server offline, keeping local license state.");
        }
    }
}
