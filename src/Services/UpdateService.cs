using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace PridaNix.Services
{
    public static class UpdateService
    {
        private static readonly string UpdateServerUrl =
            Environment.GetEnvironmentVariable("LORNEVAN_UPDATE_URL")
            ?? "https://update-server.example/api/updates/check";

        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        private const int CheckIntervalHours = 24;

        private sealed class UpdateState
        {
            public DateTime LastCheckUtc { get; set; }
        }

        private sealed class UpdateManifest
        {
            public string? LatestVersion { get; set; }
            public string? MinimumSupportedVersion { get; set; }
            public bool Mandatory { get; set; }
            public string? PackageUrl { get; set; }
            public string? Sha256 { get; set; }
            public string? ReleaseNotesUrl { get; set; }
        }

        public static void StartBackgroundCheck(string productId, string appFolder, string channel = "stable")
        {
            _ = Task.Run(() => CheckForUpdatesAsync(productId, appFolder, channel));
        }

        public static async Task CheckForUpdatesNowAsync(string productId, string appFolder, string channel = "stable")
        {
            var currentVersion = GetCurrentVersion();

            try
            {
                var machineHash = GetMachineHash();
                var url = BuildRequestUrl(productId, currentVersion, channel, machineHash);

                using var response = await Http.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    MessageBox.Show(
                        "Could not reach the update server.\n\nCheck your internet connection and try again.",
                        "Check for Updates",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var json = await response.Content.ReadAsStringAsync();
                var update = JsonSerializer.Deserialize<UpdateManifest>(
                    json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                SaveState(appFolder, new UpdateState { LastCheckUtc = DateTime.UtcNow });

                if (update != null && !string.IsNullOrWhiteSpace(update.LatestVersion) &&
                    IsNewerVersion(update.LatestVersion!, currentVersion))
                {
                    PromptForUpdate(update, currentVersion);
                }
                else
                {
                    MessageBox.Show(
                        $"You're up to date.\n\nVersion {currentVersion} is the latest release.",
                        "Check for Updates",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Could not check for updates.\n\n" + ex.Message,
                    "Check for Updates",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        public static bool VerifyFileSha256(string filePath, string expectedHash)
        {
            if (!File.Exists(filePath) || string.IsNullOrWhiteSpace(expectedHash))
                return false;

            using var stream = File.OpenRead(filePath);
            var actual = Convert.ToHexString(SHA256.HashData(stream));
            return string.Equals(actual, NormalizeHash(expectedHash), StringComparison.OrdinalIgnoreCase);
        }

        private static async Task CheckForUpdatesAsync(string productId, string appFolder, string channel)
        {
            try
            {
                var state = LoadState(appFolder);
                if (state != null && (DateTime.UtcNow - state.LastCheckUtc).TotalHours < CheckIntervalHours)
                    return;

                SaveState(appFolder, new UpdateState { LastCheckUtc = DateTime.UtcNow });

                var currentVersion = GetCurrentVersion();
                var machineHash = GetMachineHash();
                var url = BuildRequestUrl(productId, currentVersion, channel, machineHash);

                using var response = await Http.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                    return;

                var json = await response.Content.ReadAsStringAsync();
                var update = JsonSerializer.Deserialize<UpdateManifest>(
                    json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (update == null || string.IsNullOrWhiteSpace(update.LatestVersion))
                    return;

                if (!IsNewerVersion(update.LatestVersion!, currentVersion))
                    return;

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    PromptForUpdate(update, currentVersion);
                });
            }
            catch
            {
                // Silent fail for scheduled background checks.
            }
        }

        private static void PromptForUpdate(UpdateManifest update, string currentVersion)
        {
            var isRequired = update.Mandatory || IsNewerVersion(update.MinimumSupportedVersion ?? "", currentVersion);
            var title = "LorneVan Update";
            var message = new StringBuilder();
            message.AppendLine($"Current version: {currentVersion}");
            message.AppendLine($"Latest version: {update.LatestVersion}");
            message.AppendLine();

            if (!string.IsNullOrWhiteSpace(update.ReleaseNotesUrl))
                message.AppendLine("Release notes are available.");
            if (isRequired)
                message.AppendLine("This update is required to continue receiving support and fixes.");

            message.AppendLine();
            message.AppendLine("Open the download page now?");

            var image = isRequired ? MessageBoxImage.Warning : MessageBoxImage.Information;

            var result = MessageBox.Show(message.ToString(), title, MessageBoxButton.YesNo, image);
            if (result == MessageBoxResult.Yes)
            {
                if (!string.IsNullOrWhiteSpace(update.PackageUrl))
                    OpenUrl(update.PackageUrl!);
                else if (!string.IsNullOrWhiteSpace(update.ReleaseNotesUrl))
                    OpenUrl(update.ReleaseNotesUrl!);
            }
            else if (isRequired)
            {
                MessageBox.Show(
                    "A mandatory update is required. The application will now close.",
                    title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                Application.Current.Shutdown();
            }
        }

        private static string BuildRequestUrl(string productId, string currentVersion, string channel, string machineHash)
        {
            var parts = new[]
            {
                $"productId={Uri.EscapeDataString(productId)}",
                $"currentVersion={Uri.EscapeDataString(currentVersion)}",
                $"channel={Uri.EscapeDataString(channel)}",
                $"machineIdHash={Uri.EscapeDataString(machineHash)}"
            };

            return UpdateServerUrl + "?" + string.Join("&", parts);
        }

        private static string GetCurrentVersion()
        {
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var infoVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

            if (!string.IsNullOrWhiteSpace(infoVersion))
            {
                var clean = infoVersion.Split('+')[0];
                if (!string.IsNullOrWhiteSpace(clean))
                    return clean;
            }

            return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        }

        private static string GetMachineHash()
        {
            var raw = $"{Environment.MachineName}|{Environment.UserName}";
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            return Convert.ToHexString(bytes)[..16];
        }

        private static bool IsNewerVersion(string target, string current)
        {
            var targetVersion = ParseVersion(target);
            var currentVersion = ParseVersion(current);

            if (targetVersion == null || currentVersion == null)
                return false;

            return targetVersion > currentVersion;
        }

        private static Version? ParseVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var trimmed = value.Trim().Split('+')[0].Split('-')[0];
            var parts = trimmed.Split('.', StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 0)
                return null;

            if (parts.Length == 1)
                trimmed += ".0.0";
            else if (parts.Length == 2)
                trimmed += ".0";

            return Version.TryParse(trimmed, out var v) ? v : null;
        }

        private static string NormalizeHash(string hash)
        {
            return hash.Replace(" ", string.Empty).Replace("-", string.Empty).Trim();
        }

        private static string GetStateFilePath(string appFolder)
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                appFolder);
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "update-state.json");
        }

        private static UpdateState? LoadState(string appFolder)
        {
            try
            {
                var file = GetStateFilePath(appFolder);
                if (!File.Exists(file))
                    return null;

                var json = File.ReadAllText(file);
                return JsonSerializer.Deserialize<UpdateState>(json);
            }
            catch
            {
                return null;
            }
        }

        private static void SaveState(string appFolder, UpdateState state)
        {
            try
            {
                var file = GetStateFilePath(appFolder);
                File.WriteAllText(file, JsonSerializer.Serialize(state, new JsonSerializerOptions
                {
                    WriteIndented = true
                }));
            }
            catch
            {
                // Ignore local state save failures.
            }
        }

        private static void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch
            {
                // Ignore launch failures.
            }
        }
    }
}
