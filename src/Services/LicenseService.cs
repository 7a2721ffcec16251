/*
 * Keeps the program's license state in the static Current property, backed by JSON files in a
 * folder under local application data. A saved license counts only for the machine name and user
 * name hashed into it. A trial runs fourteen days from a first-start record that is written once
 * and afterwards only read. Activation posts the key to a license server and changes Current only
 * after the reply is accepted, unexpired and saved. ReadJson turns any missing or unreadable file
 * into null, WriteJson creates the folder first, and IsLicensed and IsTrial are recomputed from
 * Current on each read.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using PridaNix.Models;

namespace PridaNix.Services
{
    public static class LicenseService
    {
        private const string DefaultLicenseServerUrl = "https://license-server.example/api/licenses/activate";
        /// <summary>
        /// A trial started at day 0 expires at day 14, at the same time of day.
        /// </summary>
        private const int TrialDays = 14;

        /// <summary>
        /// Shared by every activation; when the 10-second timeout passes, the call throws and
        /// ActivateAsync reports the server as unreachable.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        // Paths are computed on each use so LocalApplicationData is read when needed.
        private static string StorageFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PridaNix");

        private static string LicenseFile => Path.Combine(StorageFolder, "license.json");

        // First start of the trial on this machine; nothing deletes it.
        private static string TrialFile => Path.Combine(StorageFolder, "trial.json");

        private sealed class TrialRecord
        {
            public DateTime FirstStartUtc { get; set; }
        }

        /// <summary>
        /// Fields the server's reply may carry; any it leaves out keep their defaults, so a reply
        /// without Accepted counts as a refusal.
        /// </summary>
        private sealed class ActivationReply
        {
            public bool Accepted { get; set; }
            public string? Message { get; set; }
            public string? Edition { get; set; }
            public DateTime ExpirationDate { get; set; }
            public int MaxActivations { get; set; }
            public bool IsSuite { get; set; }
        }

        public static LicenseInfo? Current { get; private set; }
        /// <summary>
        /// A trial that is not expired also counts as licensed.
        /// </summary>
        public static bool IsLicensed => Current != null && !Current.IsExpired;
        public static bool IsTrial => Current?.Edition == LicenseEdition.Trial;

        /// <summary>Loads the activated license of this machine, expired or not; false when there is none.</summary>
        public static bool LoadSavedLicense()
        {
            var stored = ReadJson<StoredLicense>(LicenseFile);
            // A file copied from another machine or user account has another fingerprint and is
            // ignored; on any of these failures Current is left as it was.
            if (stored == null || stored.MachineFingerprint != GetMachineFingerprint() ||
                !Enum.TryParse<LicenseEdition>(stored.Edition, true, out var edition))
                return false;

            // Expiry is not checked here; an expired license still becomes Current, and IsLicensed
            // reports it.
            Current = new LicenseInfo
            {
                LicenseKey = stored.Key,
                Edition = edition,
                ActivationDate = stored.ActivatedOn,
                ExpirationDate = stored.ExpirationDate,
                MaxActivations = stored.MaxActivations,
                IsSuite = stored.IsSuite
            };
            return true;
        }

        /// <summary>Sets the trial, counted from the first start on this machine (kept, so it is never renewed).</summary>
        public static void StartTrial()
        {
            DateTime firstStart;
            if (File.Exists(TrialFile))
            {
                // An unreadable record counts as an old one, not as a new start.
                firstStart = ReadJson<TrialRecord>(TrialFile)?.FirstStartUtc ?? DateTime.MinValue;
            }
            else
            {
                firstStart = DateTime.UtcNow;
                try
                {
                    WriteJson(TrialFile, new TrialRecord { FirstStartUtc = firstStart });
                }
                catch
                {
                    // Without a kept first start there is no trial (it would restart on every start).
                    Current = null;
                    return;
                }
            }

            // Set even when the recorded start, or DateTime.MinValue from an unreadable record, is
            // more than fourteen days back, so callers learn of expiry through IsLicensed.
            Current = new LicenseInfo
            {
                Edition = LicenseEdition.Trial,
                ActivationDate = firstStart,
                ExpirationDate = firstStart.AddDays(TrialDays),
                MaxActivations = 1
            };
        }

        /// <summary>
        /// Sends the key and this machine's fingerprint to the license server and stores the license
        /// only when the server accepts it. Otherwise nothing changes and the reason is returned.
        /// </summary>
        public static async Task<(bool ok, string message)> ActivateAsync(string key)
        {
            var url = Environment.GetEnvironmentVariable("PRIDANIX_LICENSE_URL") ?? DefaultLicenseServerUrl;
            // Sent to the server and stored with the license, so LoadSavedLicense later accepts
            // the file only on this machine and account.
            var fingerprint = GetMachineFingerprint();
            ActivationReply? reply;
            try
            {
                using var response = await Http.PostAsJsonAsync(url,
                    new { key, machineFingerprint = fingerprint, product = "pridanix" });
                // The body is read even for an error status so that the server's message can be
                // shown; a body that is not JSON throws and ends in the catch below.
                reply = await response.Content.ReadFromJsonAsync<ActivationReply>(JsonOpts);
                // Example: status 403 with a blank message gives "The license server refused the
                // key (403)."; a 200 with Accepted false and a message returns that message.
                if (!response.IsSuccessStatusCode || reply == null || !reply.Accepted)
                    return (false, string.IsNullOrWhiteSpace(reply?.Message)
                        ? $"The license server refused the key ({(int)response.StatusCode})."
                        : reply.Message!);
            }
            catch (Exception ex)
            {
                return (false, "The license server could not be reached or gave no answer.\n" + ex.Message);
            }

            if (!Enum.TryParse<LicenseEdition>(reply.Edition, true, out var edition))
                return (false, $"The license server sent an unknown edition '{reply.Edition}'.");

            var now = DateTime.UtcNow;
            var info = new LicenseInfo
            {
                LicenseKey = key,
                Edition = edition,
                ActivationDate = now,
                ExpirationDate = reply.ExpirationDate,
                MaxActivations = reply.MaxActivations,
                IsSuite = reply.IsSuite
            };
            if (info.IsExpired)
                return (false, "This license has expired.");

            var stored = new StoredLicense
            {
                Key = key,
                MachineFingerprint = fingerprint,
                Edition = edition.ToString(),
                ActivatedOn = now,
                ExpirationDate = reply.ExpirationDate,
                MaxActivations = reply.MaxActivations,
                IsSuite = reply.IsSuite,
                ServerValidated = true,
                LastServerCheck = now
            };
            try
            {
                // Current changes only after this write succeeds, so a license that could not be
                // saved is not used in this session either.
                WriteJson(LicenseFile, stored);
            }
            catch (Exception ex)
            {
                return (false, "Could not save the license.\n" + ex.Message);
            }

            Current = info;
            return (true, $"{info.EditionDisplay} license activated.");
        }

        /// <summary>Removes the activated license; the trial record stays.</summary>
        public static void Deactivate()
        {
            // The trial record is left in place, so StartTrial after this resumes the old trial
            // rather than beginning a new one.
            if (File.Exists(LicenseFile))
                File.Delete(LicenseFile);
            Current = null;
        }

        /// <summary>
        /// The SHA-256 of "machine|user" as 64 upper-case hex digits; renaming the computer or
        /// running under another account changes it and invalidates the saved license.
        /// </summary>
        private static string GetMachineFingerprint()
        {
            var raw = $"{Environment.MachineName}|{Environment.UserName}";
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
        }

        /// <summary>
        /// Every exception is swallowed, so a missing file, a read error and malformed JSON all
        /// give null.
        /// </summary>
        private static T? ReadJson<T>(string file) where T : class
        {
            try
            {
                if (!File.Exists(file)) return null;
                return JsonSerializer.Deserialize<T>(File.ReadAllText(file, Encoding.UTF8), JsonOpts);
            }
            catch { return null; }
        }

        private static void WriteJson<T>(string file, T value)
        {
            Directory.CreateDirectory(StorageFolder);
            File.WriteAllText(file, JsonSerializer.Serialize(value, JsonOpts), Encoding.UTF8);
        }
    }
}
