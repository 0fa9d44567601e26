/*
 * Checks the project's GitHub releases for a newer launcher package, downloads and unpacks it, and
 * then restarts the launcher so a PowerShell script can copy the new files in once this process
 * has exited. The calls must come in order: CheckForUpdatesAsync yields an UpdateInfo,
 * DownloadUpdateAsync writes its zip to the temp folder, InstallUpdateAsync backs up the running
 * files and unpacks the zip, and RestartToApplyUpdateAsync hands the unpacked folder to the
 * script. Each step reports through StateChanged with its own fresh UpdateState rather than one
 * shared object. The instance remembers the prepared folder in memory only, so a new instance does
 * not see an update that an earlier one prepared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using AstroHybrid.App.Models;

namespace AstroHybrid.App.Services
{
    /// <summary>
    /// Temp and backup folders live under the root directory passed in, not next to the running
    /// assembly, while backups, restores and installs act on the assembly's own folder.
    /// </summary>
    public class UpdateService
    {
        private const string GitHubApiUrl = "https://api.github.com/repos/example-owner/pcportastrobot/releases";
        private const string GitHubRepoUrl = "https://github.com/example-owner/pcportastrobot";
        private const string UserAgent = "AstroHybrid-Launcher";
        // Refuse update packages of 2 GiB or more.
        private const long MaxUpdatePackageBytes = 2_147_483_648L; // 2 GiB

        /// <summary>
        /// The launcher works from this root; the temp and backup folders are built beneath it.
        /// </summary>
        private readonly string _rootDirectory;
        private readonly SettingsManager _settingsManager;
        private readonly HttpClient _httpClient;
        private readonly string _tempDirectory;
        private readonly string _backupDirectory;
        /// <summary>
        /// Set by InstallUpdateAsync to the unpacked package root and read by HasPendingUpdate and
        /// RestartToApplyUpdateAsync; it stays null until a package has been prepared.
        /// </summary>
        private string _pendingUpdateSource;

        /// <summary>
        /// Raised several times per operation, and from whatever thread the awaited work resumes
        /// on, so handlers that touch UI must marshal themselves.
        /// </summary>
        public event Action<UpdateState> StateChanged;
        public event Action<double, string> DownloadProgressChanged;
        public event Action<string> StatusChanged;

        public UpdateService(string rootDirectory, SettingsManager settingsManager)
            : this(rootDirectory, settingsManager, new HttpClient())
        {
        }

        // RecompLauncher sets RECOMPLAUNCHER=1 for the processes it starts; in that
        // case updating is left to RecompLauncher.
        internal static bool IsManagedByRecompLauncher()
        {
            // The comparison is ordinal and exact, so values such as "true" or " 1" do not count
            // as managed.
            return string.Equals(
                Environment.GetEnvironmentVariable("RECOMPLAUNCHER"),
                "1",
                StringComparison.Ordinal);
        }

        /// <summary>
        /// The client is changed in place, so pass one that has not sent a request yet, because
        /// HttpClient throws when Timeout is set after its first request.
        /// </summary>
        internal UpdateService(string rootDirectory, SettingsManager settingsManager, HttpClient httpClient)
        {
            _rootDirectory = rootDirectory;
            _settingsManager = settingsManager;
            // Both folders are created eagerly, so constructing the service fails if the root
            // cannot be written.
            _tempDirectory = Path.Combine(rootDirectory, "Build", "launcher", "temp");
            _backupDirectory = Path.Combine(rootDirectory, "Build", "launcher", "backup");
            Directory.CreateDirectory(_tempDirectory);
            Directory.CreateDirectory(_backupDirectory);

            _httpClient = httpClient;
            // GitHub's REST API rejects requests that carry no User-Agent header.
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
            _httpClient.Timeout = TimeSpan.FromMinutes(10);
        }

        public string GetCurrentVersion()
        {
            try
            {
                // Falls back to "1.0.0" when the assembly has no version or reading it throws, so
                // version comparisons always get a string.
                return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
            }
            catch
            {
                return "1.0.0";
            }
        }

        /// <summary>
        /// The forceCheck argument plays no part in the result; every call queries the API.
        /// </summary>
        public async Task<UpdateState> CheckForUpdatesAsync(bool forceCheck = false)
        {
            var state = new UpdateState
            {
                CurrentVersion = GetCurrentVersion(),
                IsChecking = true
            };

            // When the environment marks another process as the updater, no request is made and
            // the state reports no update.
            if (IsManagedByRecompLauncher())
            {
                state.IsChecking = false;
                state.UpdateAvailable = false;
                StatusChanged?.Invoke("Updates are managed by RecompLauncher");
                StateChanged?.Invoke(state);
                return state;
            }

            StateChanged?.Invoke(state);
            StatusChanged?.Invoke("Checking for updates...");

            try
            {
                // Any network, HTTP or JSON failure lands in the catch below, which leaves
                // settings unsaved and records the message.
                var releases = await FetchReleasesAsync();
                var settings = _settingsManager.Load();

                UpdateInfo newestUpdate = null;
                UpdateInfo ignoredUpdate = null;
                // Releases are walked in the order the API returns them, and the loop stops at the
                // first usable one, so it only picks the newest if the API lists newest first.
                foreach (var release in releases)
                {
                    // Prereleases and releases without a suitable Windows zip are skipped before
                    // any version comparison.
                    if (release.Prerelease)
                        continue;

                    var launcherAsset = FindLauncherAsset(release);
                    if (launcherAsset == null)
                        continue;

                    // Tags are read with a leading v removed, so "v1.4.0" becomes "1.4.0", and
                    // this trimmed form is what ignore settings must store.
                    var version = release.TagName.TrimStart('v');
                    var updateInfo = new UpdateInfo
                    {
                        Version = version,
                        ReleaseName = release.Name ?? $"Version {version}",
                        ReleaseNotes = release.Body ?? "",
                        PublishedAt = release.PublishedAt,
                        DownloadUrl = launcherAsset.BrowserDownloadUrl,
                        FileName = launcherAsset.Name,
                        FileSize = launcherAsset.Size,
                        IsPrerelease = release.Prerelease
                    };

                    // Releases not newer than the running version are skipped rather than ending
                    // the loop.
                    if (!updateInfo.IsNewerThan(state.CurrentVersion))
                        continue;

                    // An ignored version is remembered in IgnoredUpdate but the loop keeps going,
                    // so an older release that is still newer than the current one can still be
                    // offered.
                    if (settings.IgnoredUpdateVersion == version)
                    {
                        state.IgnoredVersion = version;
                        ignoredUpdate = updateInfo;
                        continue;
                    }

                    newestUpdate = updateInfo;
                    break;
                }

                state.UpdateAvailable = newestUpdate != null;
                state.LatestUpdate = newestUpdate;
                state.IgnoredUpdate = ignoredUpdate;
                state.LastCheckTime = DateTime.Now;
                state.IsChecking = false;

                // The check time is saved only when the check succeeds.
                settings.LastUpdateCheck = state.LastCheckTime;
                _settingsManager.Save(settings);

                if (newestUpdate != null)
                {
                    StatusChanged?.Invoke($"Update available: {newestUpdate.Version}");
                }
                else
                {
                    StatusChanged?.Invoke("No updates available");
                }
            }
            catch (Exception ex)
            {
                state.IsChecking = false;
                state.ErrorMessage = ex.Message;
                StatusChanged?.Invoke($"Update check failed: {ex.Message}");
            }

            StateChanged?.Invoke(state);
            return state;
        }

        private async Task<List<GitHubRelease>> FetchReleasesAsync()
        {
            // The whole response body is read into one string before parsing.
            var response = await _httpClient.GetStringAsync(GitHubApiUrl);
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // A JSON body of null gives an empty list, and so no update, rather than a null.
            return JsonSerializer.Deserialize<List<GitHubRelease>>(response, options)
                ?? new List<GitHubRelease>();
        }

        /// <summary>
        /// Returns the first asset, in the release's own order, that passes every test, or null
        /// when none does.
        /// </summary>
        private GitHubAsset FindLauncherAsset(GitHubRelease release)
        {
            // Look for Windows launcher asset (not Linux build libraries)
            foreach (var asset in release.Assets)
            {
                // Lower-casing makes the name tests case-insensitive, so "AstroHybrid-Win.ZIP"
                // matches the app-name and .zip checks.
                var name = asset.Name.ToLowerInvariant();
                if (name.Contains("astrohybrid") && name.EndsWith(".zip") && !name.Contains("linux") && asset.Size > 0 && asset.Size < MaxUpdatePackageBytes)
                {
                    return asset;
                }
            }

            return null;
        }

        /// <summary>
        /// On success the zip sits in the temp folder under the asset's file name, where
        /// InstallUpdateAsync expects it; failures return false and never throw.
        /// </summary>
        public async Task<bool> DownloadUpdateAsync(UpdateInfo updateInfo, IProgress<(double percent, string status)> progress = null)
        {
            var state = new UpdateState
            {
                UpdateAvailable = true,
                IsDownloading = true,
                DownloadProgress = 0,
                DownloadStatus = $"Updating to {updateInfo.Version}... starting download",
                LatestUpdate = updateInfo,
                CurrentVersion = GetCurrentVersion()
            };

            StateChanged?.Invoke(state);

            try
            {
                // Any earlier copy of the same package is removed first.
                var tempFile = Path.Combine(_tempDirectory, updateInfo.FileName);
                if (File.Exists(tempFile))
                    File.Delete(tempFile);

                // Reading from the headers on lets the body stream to disk in 8 KB chunks instead
                // of being held in memory.
                using var response = await _httpClient.GetAsync(updateInfo.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                // Without a Content-Length the total is -1, and the loop then writes the file but
                // raises no progress events.
                var totalBytes = response.Content.Headers.ContentLength ?? -1;
                var buffer = new byte[8192];
                long totalRead = 0;

                using var stream = await response.Content.ReadAsStreamAsync();
                using var fileStream = File.Create(tempFile);
                // Starting at -1 makes the first chunk always report.
                double reported = -1;
                int bytesRead;
                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead);
                    totalRead += bytesRead;

                    if (totalBytes > 0)
                    {
                        var percent = (double)totalRead / totalBytes;
                        // Progress is reported only after it has grown by at least half a percent,
                        // or at the end; for a 10,000,000 byte file that is about every 50,000
                        // bytes, so roughly 200 updates.
                        if (percent - reported >= 0.005 || totalRead >= totalBytes)
                        {
                            reported = percent;
                            state.DownloadProgress = percent;
                            state.DownloadStatus = $"Updating to {updateInfo.Version}... {percent:P0} ({FormatBytes(totalRead)} / {FormatBytes(totalBytes)})";
                            StateChanged?.Invoke(state);
                            progress?.Report((percent, state.DownloadStatus));
                        }
                    }
                }

                // The file is closed before it is hashed, which opens it again.
                fileStream.Close();

                // Verify hash if provided
                state.DownloadProgress = 1;
                state.DownloadStatus = $"Updating to {updateInfo.Version}... verifying download";
                StateChanged?.Invoke(state);

                // The hash check runs only when the UpdateInfo carries a SHA-256 value; otherwise
                // the download counts as verified without one.
                if (!string.IsNullOrEmpty(updateInfo.Sha256))
                {
                    var computedHash = await ComputeSha256Async(tempFile);
                    // The computed hash is lower-case hex, and the comparison ignores case, so an
                    // upper-case expected hash still matches.
                    if (!computedHash.Equals(updateInfo.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("File integrity check failed: SHA256 mismatch");
                    }
                }

                state.DownloadStatus = $"Updating to {updateInfo.Version}... download verified";
                StateChanged?.Invoke(state);
                return true;
            }
            catch (Exception ex)
            {
                state.IsDownloading = false;
                state.DownloadStatus = $"Update failed while downloading: {ex.Message}. Press Update to try again.";
                state.ErrorMessage = ex.Message;
                StateChanged?.Invoke(state);
                return false;
            }
        }

        /// <summary>
        /// Prepares the update but does not replace any running files; that happens only after
        /// RestartToApplyUpdateAsync.
        /// </summary>
        public async Task<bool> InstallUpdateAsync(UpdateInfo updateInfo)
        {
            var state = new UpdateState
            {
                UpdateAvailable = true,
                IsInstalling = true,
                DownloadProgress = 1,
                DownloadStatus = $"Updating to {updateInfo.Version}... preparing files",
                LatestUpdate = updateInfo,
                CurrentVersion = GetCurrentVersion()
            };
            StateChanged?.Invoke(state);

            try
            {
                // The path must match the one DownloadUpdateAsync wrote, so both are built from
                // the same temp folder and file name.
                var tempFile = Path.Combine(_tempDirectory, updateInfo.FileName);
                if (!File.Exists(tempFile))
                    throw new FileNotFoundException("Downloaded update file not found", tempFile);

                // The backup is taken before unpacking, so any later failure has a copy to restore
                // from.
                await BackupCurrentLauncherAsync();

                state.DownloadStatus = $"Updating to {updateInfo.Version}... unpacking";
                StateChanged?.Invoke(state);

                var extractDir = Path.Combine(_tempDirectory, "extract");
                // The old extract folder is cleared first so files from an earlier package cannot
                // mix with this one.
                DeleteDirectorySafe(extractDir);
                Directory.CreateDirectory(extractDir);

                await Task.Run(() => ZipFile.ExtractToDirectory(tempFile, extractDir));

                // The package is rejected unless an executable can be found in it.
                var newExe = FindLauncherExe(extractDir);
                if (newExe == null)
                    throw new InvalidOperationException("Launcher executable not found in update package");

                // An extra wrapping folder inside the zip is flattened.
                _pendingUpdateSource = PackageRoot(extractDir);
                // A prepared package is not an error, and the state moves straight to waiting for
                // a restart.
                state.IsInstalling = false;
                state.IsReadyToRestart = true;
                state.DownloadStatus = $"Update {updateInfo.Version} is ready. Restart the launcher to finish updating.";
                StateChanged?.Invoke(state);
                return true;
            }
            catch (Exception ex)
            {
                state.IsInstalling = false;
                state.DownloadStatus = $"Update failed while preparing: {ex.Message}. Press Update to try again.";
                state.ErrorMessage = ex.Message;
                StateChanged?.Invoke(state);

                // Restore backup on failure
                await RestoreFromBackupAsync();
                // The failure state is sent before the restore runs, and the restore swallows its
                // own errors.
                return false;
            }
        }

        /// <summary>
        /// Copies only the exe, dll and config files at the top of the assembly's folder, not
        /// subfolders, into a new folder named after the local time.
        /// </summary>
        private async Task BackupCurrentLauncherAsync()
        {
            // A name such as 20240105_093000 sorts the same as text and as time, which
            // RestoreFromBackupAsync relies on to find the latest one.
            var backupPath = Path.Combine(_backupDirectory, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(backupPath);

            var appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (appDir != null)
            {
                // Backup executable and DLLs
                foreach (var file in Directory.GetFiles(appDir, "*.exe"))
                    File.Copy(file, Path.Combine(backupPath, Path.GetFileName(file)), true);
                foreach (var file in Directory.GetFiles(appDir, "*.dll"))
                    File.Copy(file, Path.Combine(backupPath, Path.GetFileName(file)), true);
                foreach (var file in Directory.GetFiles(appDir, "*.config"))
                    File.Copy(file, Path.Combine(backupPath, Path.GetFileName(file)), true);
            }

            // The work is synchronous; the method returns a completed task only to fit async
            // callers.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Takes the backup folder whose name sorts last, which is the newest given the timestamp
        /// format, and copies its files back over the assembly's folder.
        /// </summary>
        private async Task RestoreFromBackupAsync()
        {
            try
            {
                var backups = Directory.GetDirectories(_backupDirectory);
                if (backups.Length == 0) return;

                // Any stray folder in the backup directory whose name sorts after the timestamps
                // would be picked instead.
                var latestBackup = backups.OrderByDescending(d => d).First();
                var appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                if (appDir != null)
                {
                    foreach (var file in Directory.GetFiles(latestBackup, "*.exe"))
                        File.Copy(file, Path.Combine(appDir, Path.GetFileName(file)), true);
                    foreach (var file in Directory.GetFiles(latestBackup, "*.dll"))
                        File.Copy(file, Path.Combine(appDir, Path.GetFileName(file)), true);
                    foreach (var file in Directory.GetFiles(latestBackup, "*.config"))
                        File.Copy(file, Path.Combine(appDir, Path.GetFileName(file)), true);
                }
            }
            catch { }

            // All errors, including missing folders or locked files, are swallowed, so a failed
            // restore goes unreported.
            await Task.CompletedTask;
        }

        /// <summary>
        /// The folder that holds the launcher once a package is unpacked:
        /// a single wrapping folder with no files beside it is peeled off.
        /// </summary>
        public static string PackageRoot(string extractDir)
        {
            // For an extract folder holding only "pkg", with no files beside it, the result is
            // extract/pkg; a second folder or any loose file keeps extract itself.
            var directories = Directory.GetDirectories(extractDir);
            if (directories.Length == 1 && Directory.GetFiles(extractDir).Length == 0)
            {
                return directories[0];
            }

            return extractDir;
        }

        /// <summary>
        /// Looks first for the launcher's own file name anywhere in the tree, then for any exe at
        /// the top level only, and takes the first match each time.
        /// </summary>
        private string FindLauncherExe(string extractDir)
        {
            var exes = Directory.GetFiles(extractDir, "AstroHybrid.exe", SearchOption.AllDirectories);
            if (exes.Length > 0) return exes[0];

            exes = Directory.GetFiles(extractDir, "*.exe", SearchOption.TopDirectoryOnly);
            if (exes.Length > 0) return exes[0];

            return null;
        }

        private async Task CopyUpdateFilesAsync(string extractDir)
        {
            var appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (appDir == null)
                throw new InvalidOperationException("Cannot determine application directory");

            // Copy all files from extracted archive to app directory
            var sourceFiles = Directory.GetFiles(extractDir, "*.*", SearchOption.AllDirectories);
            foreach (var sourceFile in sourceFiles)
            {
                // Relative paths are cut after the extract folder and one separator, so extractDir
                // must not end in a separator or the first character is lost.
                var relativePath = sourceFile.Substring(extractDir.Length + 1);
                var destFile = Path.Combine(appDir, relativePath);
                var destDir = Path.GetDirectoryName(destFile);

                if (!string.IsNullOrEmpty(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                // Existing files are overwritten, and nothing is deleted from the app folder.
                File.Copy(sourceFile, destFile, true);
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// True while a downloaded update is prepared and waiting for the next
        /// restart to apply it.
        /// </summary>
        public bool HasPendingUpdate => _pendingUpdateSource != null && Directory.Exists(_pendingUpdateSource);

        /// <summary>
        /// Restart the launcher so it installs the prepared update on its way down.
        /// </summary>
        public async Task RestartToApplyUpdateAsync()
        {
            if (!HasPendingUpdate)
                throw new InvalidOperationException("No prepared update to install");

            await ScheduleUpdateInstallAsync(_pendingUpdateSource);
        }

        /// <summary>
        /// Writes and starts a hidden PowerShell script and then shuts the app down; the script's
        /// copying only begins once this process has gone.
        /// </summary>
        private async Task ScheduleUpdateInstallAsync(string extractDir)
        {
            var appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (appDir == null)
                throw new InvalidOperationException("Cannot determine application directory");

            // The script is written beside the downloaded zips in the temp folder, which it later
            // empties of zips.
            var updateScript = Path.Combine(_tempDirectory, "apply-update.ps1");
            // The script polls this process id every 250 ms and copies nothing until the process
            // has exited.
            var currentProcessId = Process.GetCurrentProcess().Id;
            // Each value is placed inside single quotes in the script, where a doubled quote is
            // the only escape, so a folder named it's becomes it''s.
            var sourcePath = EscapePowerShellString(extractDir);
            var targetPath = EscapePowerShellString(appDir);
            var launcherPath = EscapePowerShellString(Environment.ProcessPath);
            var tempPath = EscapePowerShellString(_tempDirectory);
            // Each file is tried up to 20 times, 500 ms apart, about ten seconds per file; on full
            // success the unpacked folder and temp zips are removed, on failure they stay and the
            // failed names go to the log, and the launcher restarts either way before the script
            // deletes itself.
            var script = $@"
$ErrorActionPreference = 'Stop'
$source = (Get-Item -LiteralPath '{sourcePath}').FullName
$target = '{targetPath}'
$launcher = '{launcherPath}'
$temp = '{tempPath}'
$log = Join-Path $temp 'apply-update.log'
while (Get-Process -Id {currentProcessId} -ErrorAction SilentlyContinue) {{ Start-Sleep -Milliseconds 250 }}
$failed = @()
Get-ChildItem -LiteralPath $source -Recurse -File | ForEach-Object {{
    $relative = $_.FullName.Substring($source.Length).TrimStart('\')
    $destination = Join-Path $target $relative
    $directory = Split-Path -Parent $destination
    $copied = $false
    for ($try = 0; $try -lt 20 -and -not $copied; $try++) {{
        try {{
            if ($directory) {{ New-Item -ItemType Directory -Force -Path $directory | Out-Null }}
            if (Test-Path -LiteralPath $destination) {{
                try {{ (Get-Item -LiteralPath $destination -Force).Attributes = 'Normal' }} catch {{}}
            }}
            Copy-Item -LiteralPath $_.FullName -Destination $destination -Force
            $copied = $true
        }} catch {{ Start-Sleep -Milliseconds 500 }}
    }}
    if (-not $copied) {{ $failed += $relative }}
}}
if ($failed.Count -eq 0) {{
    Remove-Item -LiteralPath $source -Recurse -Force -ErrorAction SilentlyContinue
    Get-ChildItem -LiteralPath $temp -Filter '*.zip' -File -ErrorAction SilentlyContinue | Remove-Item -Force -ErrorAction SilentlyContinue
    ""$(Get-Date -Format s) update applied"" | Out-File -FilePath $log -Append
}} else {{
    # Keep the prepared files so the next Update finishes the job; never leave the player without a launcher.
    ""$(Get-Date -Format s) could not replace (in use?): $($failed -join ', ')"" | Out-File -FilePath $log -Append
}}
Start-Process -FilePath $launcher -WorkingDirectory $target
Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue
";

            File.WriteAllText(updateScript, script, System.Text.Encoding.UTF8);
            // Bypass and NoProfile keep the script from being blocked by execution policy or
            // changed by user profile scripts.
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{updateScript}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = appDir
            });

            // A short pause before shutdown; the shutdown is queued on the WPF dispatcher, so it
            // runs on the UI thread.
            await Task.Delay(150);
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => System.Windows.Application.Current.Shutdown()));
        }

        private static string EscapePowerShellString(string value)
        {
            // Only single quotes are doubled; the result is meant only for single-quoted
            // PowerShell strings.
            return value.Replace("'", "''");
        }

        // Clear read-only flags first so that Directory.Delete does not fail
        // on read-only files or folders.
        internal static void DeleteDirectorySafe(string directory)
        {
            // A folder that does not exist is ignored, but errors from the final delete are passed
            // on to the caller.
            if (!Directory.Exists(directory)) return;

            foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                try { File.SetAttributes(file, FileAttributes.Normal); } catch { }
            }

            foreach (var dir in Directory.EnumerateDirectories(directory, "*", SearchOption.AllDirectories))
            {
                // Folders go through File.SetAttributes too, which accepts directory paths as
                // well.
                try { File.SetAttributes(dir, FileAttributes.Normal); } catch { }
            }

            Directory.Delete(directory, true);
        }

        /// <summary>
        /// Hashing runs on the thread pool so a large package does not block the caller.
        /// </summary>
        private async Task<string> ComputeSha256Async(string filePath)
        {
            return await Task.Run(() =>
            {
                using var sha256 = SHA256.Create();
                using var stream = File.OpenRead(filePath);
                var hash = sha256.ComputeHash(stream);
                // Gives 64 lower-case hex characters with the dashes removed.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            });
        }

        /// <summary>
        /// The stored version is compared exactly with the release tag minus its leading v, so pass
        /// "1.4.0", not "v1.4.0".
        /// </summary>
        public void IgnoreVersion(string version)
        {
            var settings = _settingsManager.Load();
            settings.IgnoredUpdateVersion = version;
            _settingsManager.Save(settings);
        }

        /// <summary>
        /// Storing null means no release matches, so every newer release is offered again on the
        /// next check.
        /// </summary>
        public void ClearIgnoredVersion()
        {
            var settings = _settingsManager.Load();
            settings.IgnoredUpdateVersion = null;
            _settingsManager.Save(settings);
        }

        /// <summary>
        /// Starts a batch file that waits two seconds and then runs the given executable, and shuts
        /// the app down right away, so the new process starts after this one has begun to close.
        /// </summary>
        public async Task LaunchUpdaterAndExitAsync(string updateExePath)
        {
            // Create a bat file that will start the updated launcher after this process exits
            var batPath = Path.Combine(_tempDirectory, "run_updater.bat");
            // The empty quoted pair after start is the window title, so a quoted path is not taken
            // for the title.
            var batContent = $@"
@echo off
timeout /t 2 /nobreak >nul
start "" "" ""{updateExePath}""
";
            File.WriteAllText(batPath, batContent);

            // Launch the bat file which will launch the updated exe
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{batPath}\"",
                UseShellExecute = true,
                CreateNoWindow = true
            });

            // Exit the current launcher
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or GB is reached, so 1536 gives "1.5 KB"
        /// and 5,368,709,120 gives "5.0 GB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            int order = 0;
            double len = bytes;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return $"{len:F1} {sizes[order]}";
        }

        /// <summary>
        /// Disposes the HttpClient, including one passed in by a caller.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
