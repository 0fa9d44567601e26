using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using AstroHybrid.App.Models;

namespace AstroHybrid.App.Services
{
    /// <summary>
    /// Orchestrates setup and maintenance of the release layout:
    /// a user game dump and one self-contained AstroHybrid/Build/RunHybrid folder.
    /// </summary>
    public class InstallationManager
    {
        private readonly string _rootDirectory;
        private readonly SettingsManager _settingsManager;
        private readonly GameValidator _gameValidator;
        private readonly BuildManager _buildManager;

        public event Action<string>? StatusChanged;
        public event Action<int>? ProgressChanged;

        public InstallationManager(string rootDirectory, SettingsManager? settingsManager = null)
        {
            _rootDirectory = rootDirectory;
            _settingsManager = settingsManager ?? new SettingsManager(rootDirectory);
            _gameValidator = new GameValidator(100000000L);
            _buildManager = new BuildManager(rootDirectory);

            // Forward build progress to our events
            _buildManager.ProgressChanged += msg => StatusChanged?.Invoke(msg);
            _buildManager.ProgressPercentChanged += pct => ProgressChanged?.Invoke(pct);
            // Build errors arrive through StatusChanged with an "Error: " prefix, since this class
            // has no separate error event.
            _buildManager.ErrorOccurred += err => StatusChanged?.Invoke($"Error: {err}");
        }

        #region Public API

        /// <summary>
        /// Get the current installation state
        /// </summary>
        public async Task<InstallationState> GetInstallationStateAsync()
        {
            var settings = _settingsManager.Load();
            var installPath = Path.Combine(_rootDirectory, "Build", "RunHybrid");

            // Any failure reading the installed param yields (null, null). The saved settings
            // values below take precedence over it.
            var (titleId, version) = ReadInstalledParam();

            var state = new InstallationState
            {
                InstallPath = installPath,
                GameDumpPath = settings.GameDumpPath,
                GameVersion = settings.GameVersion ?? version,
                GameTitleId = settings.GameTitleId ?? titleId,
                InstalledAt = settings.InstallationManifest?.InstalledAt,
                Manifest = settings.InstallationManifest
            };

            state.IsInstalled = await VerifyInstallationAsync(state.InstallPath);
            // Validity is only the file-layout check. Nothing beyond VerifyInstallationAsync feeds
            // it.
            state.IsValid = state.IsInstalled;

            if (state.IsInstalled)
            {
                // The size walk runs off the calling thread. Reparse points count as zero, so
                // redirected folders are not added.
                state.InstallSizeBytes = await Task.Run(() => GetDirectorySize(state.InstallPath));

                if (state.Manifest == null)
                {
                    // Create a basic manifest if none exists
                    var exePath = Path.Combine(installPath, "AstroBot.exe");
                    // Without a manifest, the executable's write time stands in for the install
                    // date. CreateManifest falls back to now when the executable is missing. This
                    // manifest lives only in the returned state and is not saved here.
                    DateTime? exeDate = File.Exists(exePath) ? File.GetLastWriteTime(exePath) : null;
                    state.Manifest = CreateManifest(_rootDirectory, state.GameDumpPath, state.GameVersion,
                        state.GameTitleId, exeDate);
                    state.InstalledAt = state.Manifest.InstalledAt;
                }
                else if (!string.Equals(state.Manifest.InstallationPath, installPath, StringComparison.OrdinalIgnoreCase))
                {
                    state.Manifest.InstallationPath = installPath;
                    settings.InstallationManifest = state.Manifest;
                    // If the save fails, this call still reports the new path, and the correction
                    // is attempted again on the next call.
                    try { _settingsManager.Save(settings); } catch { /* best-effort */ }
                }
            }
            else
            {
                state.ValidationError = "Installation not found or incomplete.";
            }

            return state;
        }

        public static InstallationManifest CreateManifest(
            string rootDirectory,
            string gameDumpPath,
            string gameVersion,
            string gameTitleId,
            DateTime? installedAt = null)
        {
            // The manifest path is always the fixed Build/RunHybrid under the root. It never comes
            // from settings.InstallPath.
            var installPath = Path.Combine(rootDirectory, "Build", "RunHybrid");

            return new InstallationManifest
            {
                InstalledAt = installedAt ?? DateTime.Now,
                GameVersion = gameVersion ?? "",
                GameTitleId = gameTitleId ?? "",
                AnyPs5Version = ReadAnyPs5Version(rootDirectory),
                KytyVersion = ReadKytyVersion(rootDirectory),
                InstallationPath = installPath,
                GameDumpPath = gameDumpPath ?? "",
                Files = Array.Empty<string>()
            };
        }

        public static void SaveManifest(string rootDirectory, InstallationManifest manifest)
        {
            var settingsManager = new SettingsManager(rootDirectory);
            var settings = settingsManager.Load();
            settings.InstallationManifest = manifest;
            settingsManager.Save(settings);
        }

        /// <summary>
        /// Source version of the preload AnyPS5: the git head of Tools/AnyPS5 when
        /// it is a checkout, otherwise the release version with the date of the
        /// staged libkernel.prx.
        /// </summary>
        public static string ReadAnyPs5Version(string rootDirectory)
        {
            string toolRoot = Path.Combine(rootDirectory, "Tools", "AnyPS5");

            // A git checkout of the tool wins over the staged libkernel.prx.
            string gitHead = TryReadGitShortHead(toolRoot);
            if (!string.IsNullOrEmpty(gitHead))
            {
                return gitHead;
            }

            string prx = Path.Combine(rootDirectory, "Build", "RunHybrid", "libs", "libkernel.prx");
            if (File.Exists(prx))
            {
                var releaseVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                string releaseLabel = releaseVersion is not null
                    ? $"v{releaseVersion.Major}.{releaseVersion.Minor}.{releaseVersion.Build}"
                    : "release";
                return $"{releaseLabel} ({File.GetLastWriteTime(prx):yyyy-MM-dd})";
            }

            return "unknown";
        }

        /// <summary>
        /// Version string embedded in kyty_gpu.dll (u59-...), then the file's
        /// product version, then the git head of a local source checkout.
        /// </summary>
        public static string ReadKytyVersion(string rootDirectory)
        {
            string dll = Path.Combine(rootDirectory, "Build", "RunHybrid", "kyty_gpu.dll");
            if (File.Exists(dll))
            {
                try
                {
                    // The DLL is scanned in 64 KiB chunks so the whole file is never loaded at
                    // once.
                    var buffer = new byte[64 * 1024];
                    string previousText = string.Empty;
                    using (var stream = File.OpenRead(dll))
                    {
                        while (stream.Read(buffer, 0, buffer.Length) is var read and > 0)
                        {
                            // ASCII decoding turns non-ASCII bytes into '?', which the pattern
                            // excludes, so such bytes always end a match.
                            string text = previousText + System.Text.Encoding.ASCII.GetString(buffer, 0, read);
                            var match = System.Text.RegularExpressions.Regex.Match(text, @"u59-[A-Za-z0-9._-]{8,80}");
                            // A match touching the end of the text may continue in the next chunk.
                            // It is accepted only if something follows it or the stream is
                            // exhausted.
                            if (match.Success && (match.Index + match.Length < text.Length || stream.Position == stream.Length))
                            {
                                return match.Value;
                            }
                            // 84 is "u59-" (4 characters) plus the pattern's 80-character maximum.
                            // Carrying that tail keeps any unfinished match whole for the next
                            // pass.
                            const int maxMatchLength = 84;
                            previousText = text.Substring(Math.Max(0, text.Length - maxMatchLength));
                        }
                    }

                    // Product version is consulted only when no embedded string was found. A read
                    // failure skips both steps and falls through to the checkouts.
                    var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(dll);
                    if (!string.IsNullOrWhiteSpace(info.ProductVersion))
                    {
                        return info.ProductVersion.Trim();
                    }
                }
                catch
                {
                }
            }

            string[] candidates = { "E:\\AstroHybrid-Work\\source\\kyty", "C:\\kyty-src19" };
            // Local source checkouts are tried in order, and the first readable git head wins.
            foreach (var dir in candidates)
            {
                string head = TryReadGitShortHead(dir);
                if (!string.IsNullOrEmpty(head))
                {
                    return head;
                }
            }

            return "unknown";
        }

        private static string? TryReadGitShortHead(string repoDir)
        {
            try
            {
                // Without a .git directory no git process is started.
                if (!Directory.Exists(Path.Combine(repoDir, ".git")))
                {
                    return null;
                }

                var psi = new System.Diagnostics.ProcessStartInfo("git", "rev-parse --short HEAD")
                {
                    WorkingDirectory = repoDir,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using var gitProc = System.Diagnostics.Process.Start(psi);
                if (gitProc is null)
                {
                    return null;
                }
                // Standard output is drained before waiting so a full pipe cannot stall the child.
                // An unexited process makes ExitCode throw, which the catch turns into null.
                string head = gitProc.StandardOutput.ReadToEnd().Trim();
                gitProc.WaitForExit(3000);
                return gitProc.ExitCode == 0 && !string.IsNullOrEmpty(head) ? head : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The files an installed game folder must hold. Setup writes AstroBot.exe; a release ships
        /// the others.
        /// </summary>
        internal static readonly string[] RequiredFiles = {
            "AstroBot.exe",
            "kyty_gpu.dll",
            "astrohybrid_host.dll",
            "u59-preset.cmd",
            "libs\\libc.prx",
            "libs\\libkernel.prx",
            "libs\\libScePad.prx",
            "libs\\libSceAgc.prx",
            "libs\\libSceAgcDriver.prx",
            "libs\\libSceVideoOut.prx"
        };

        /// <summary>
        /// Verify installation exists and is valid
        /// </summary>
        public async Task<bool> VerifyInstallationAsync(string installPath)
        {
            if (!Directory.Exists(installPath))
            {
                return false;
            }

            // Any single missing entry makes the installation count as absent.
            foreach (var file in RequiredFiles)
            {
                if (!File.Exists(Path.Combine(installPath, file)))
                {
                    return false;
                }
            }

            // Check for essential directories
            if (!Directory.Exists(Path.Combine(installPath, "app0")))
            {
                return false;
            }

            // The layout alone is not enough; the game data must also be reachable.
            return HasUsableDataBackend(installPath);
        }

        private static bool HasUsableDataBackend(string installPath)
        {
            // The setup records where `app0` really lives: beside `Tools\AnyPS5` in
            // an unpacked install, or provided by the mounted visible dump otherwise.
            string? appImage = GameSetup.ReadApp0Image(installPath);
            // When an image is recorded, its existence alone decides the result and app0/data is
            // not consulted.
            if (appImage != null)
            {
                return File.Exists(appImage);
            }

            string dataDir = Path.Combine(installPath, "app0", "data");
            bool dataReadable;
            try
            {
                // An existing but empty data directory counts as unusable.
                dataReadable = Directory.Exists(dataDir)
                    && Directory.EnumerateFileSystemEntries(dataDir).Any();
            }
            catch (IOException)
            {
                dataReadable = false;
            }
            catch (UnauthorizedAccessException)
            {
                dataReadable = false;
            }
            if (dataReadable)
            {
                return true;
            }

            string archive = Path.Combine(installPath, "app0.zar");
            try
            {
                // The wide sharing flags let the probe open an archive that another process
                // already holds open. A missing file raises an IOException and yields false.
                using var stream = new FileStream(
                    archive,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // Reading one byte confirms the archive is actually readable, not just present
                // with a length.
                return stream.Length > 0 && stream.ReadByte() != -1;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Install — validates the game dump, then builds the self-contained game
        /// folder automatically.
        /// </summary>
        public async Task<bool> InstallAsync(string gameDumpPath, IProgress<SetupStep>? progress = null)
        {
            // Validate game dump
            var gameInfo = await _gameValidator.ValidateGameDumpAsync(gameDumpPath);
            if (!gameInfo.IsValid)
            {
                // An invalid dump throws rather than returning false, so callers must handle both
                // outcomes.
                throw new InvalidOperationException(gameInfo.ValidationError ?? "Invalid game dump");
            }

            // Save settings
            var settings = _settingsManager.Load();
            settings.GameDumpPath = gameDumpPath;
            settings.GameVersion = gameInfo.Version;
            settings.GameTitleId = gameInfo.TitleId;
            // Settings are saved before the build, so a failed build still leaves the dump path,
            // version and title recorded.
            _settingsManager.Save(settings);

            // Automatic conversion: AnyPS5 builds the final game folder on the user's PC.
            var success = await _buildManager.BuildRunHybridAsync(
                gameDumpPath,
                progress);

            if (success)
            {
                // FirstRunComplete is set only after a successful build.
                settings.FirstRunComplete = true;
                _settingsManager.Save(settings);
                TryCreateDesktopLauncherShortcut(_rootDirectory);
            }

            return success;
        }

        /// <summary>
        /// Desktop shortcut for the current launcher (AstroHybrid.exe in the release
        /// root next to the bundled games). Best-effort, never throws.
        /// </summary>
        public static void TryCreateDesktopLauncherShortcut(string rootDirectory)
        {
            try
            {
                string exe = Path.Combine(rootDirectory, "AstroHybrid.exe");
                if (!File.Exists(exe))
                {
                    return;
                }

                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop))
                {
                    return;
                }

                string shortcut = Path.Combine(desktop, "AstroHybrid.lnk");
                // PowerShell single-quoted literals escape a quote by doubling it and expand no $
                // variables, so paths are embedded verbatim. Windows paths cannot contain the
                // double quote that wraps -Command.
                string ps = "$s=(New-Object -ComObject WScript.Shell).CreateShortcut('" + shortcut.Replace("'", "''") + "');"
                          + "$s.TargetPath='" + exe.Replace("'", "''") + "';"
                          + "$s.WorkingDirectory='" + rootDirectory.Replace("'", "''") + "';"
                          + "$s.IconLocation='" + exe.Replace("'", "''") + "';"
                          + "$s.Description='AstroHybrid - Astro Bot PC Port Launcher';"
                          + "$s.Save()";

                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -WindowStyle Hidden -Command \"" + ps + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                // Waits at most 5 seconds and does not stop PowerShell if it is still running.
                System.Diagnostics.Process.Start(psi)?.WaitForExit(5000);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Repair the game folder from the saved game dump through GameSetup.
        /// </summary>
        public async Task<bool> RepairAsync(IProgress<SetupStep>? progress = null)
        {
            // Rebuild staged data and executables from one complete operation. A
            // broken executable can reference an obsolete data file, not the reverse.
            var settings = _settingsManager.Load();
            if (!GameSource.Exists(settings.GameDumpPath))
            {
                // Repair needs the original dump, so it fails before touching the folder.
                throw new InvalidOperationException(
                    "The saved game dump folder or ZArchive is missing. Select its current location and retry repair.");
            }

            var setup = new GameSetup(_rootDirectory);
            if (!setup.IsReleaseLayout)
            {
                // Repairing the source runtime would bypass the hybrid APP_CONTENT
                // setup and can replace a complete release with a partial one.
                throw new InvalidOperationException(
                    "This is a development install: rebuild it with Tools\\hybrid\\make_run_hybrid.py.");
            }

            // Report GameSetup's own step names and percentages.
            var progressAdapter = new Progress<(int percent, string step)>(p =>
            {
                StatusChanged?.Invoke(p.step);
                ProgressChanged?.Invoke(p.percent);
            });

            var features = await setup.RunAsync(settings.GameDumpPath, progressAdapter);
            // Version, title and manifest are taken from what the setup actually produced,
            // overwriting earlier values.
            settings.GameVersion = features.Version;
            settings.GameTitleId = features.TitleId;
            settings.InstallationManifest = CreateManifest(
                _rootDirectory, settings.GameDumpPath, features.Version, features.TitleId, features.SetupAt);
            _settingsManager.Save(settings);
            // Always true; every failure surfaces as an exception.
            return true;
        }

        /// <summary>
        /// Rebuild the exact-code GameData and executable together. Repairing only
        /// the runtime can keep an obsolete data archive under a corrected title.
        /// </summary>
        public async Task<bool> RebuildAsync(IProgress<SetupStep>? progress = null)
        {
            string installPath = Path.Combine(_rootDirectory, "Build", "RunHybrid");
            // Without the saved dump or on a development install, repair refuses before it
            // touches the folder, so nothing is deleted for it either.
            if (!GameSource.Exists(_settingsManager.Load().GameDumpPath) || !new GameSetup(_rootDirectory).IsReleaseLayout)
                return await RepairAsync(progress);
            await Task.Run(() =>
            {
                // The running-game check must come before deletion. Artifacts are removed before
                // repair so no stale executable survives. If the conversion then fails, the folder
                // lacks AstroBot.exe and verification reports it absent.
                EnsureGameNotRunning(installPath);
                ClearStaleBuildArtifacts(installPath);
            });
            return await RepairAsync(progress);
        }

        /// <summary>
        /// Delete staged-data executables that may predate a Game dump change.
        /// One Repair always regenerates both together, avoiding a fresh runtime
        /// with a stale AstroBot.exe apparently being the launcher.
        /// </summary>
        internal static void ClearStaleBuildArtifacts(string installPath)
        {
            if (string.IsNullOrEmpty(installPath) || !Directory.Exists(installPath))
            {
                return;
            }

            // Deleting _PipelineCache also removes ShaderPrep's marker, so shaders are prepared
            // again on the next launch.
            GameSetup.DeleteTree(Path.Combine(installPath, "_PipelineCache"));
            // The wildcards cover every AstroBot executable variant and its JSON, not only
            // AstroBot.exe.
            foreach (var exe in Directory.GetFiles(installPath, "AstroBot*.exe")
                         .Concat(Directory.GetFiles(installPath, "AstroBot*.json")))
            {
                GameSetup.DeleteFileSafe(exe);
            }

            GameSetup.DeleteFileSafe(Path.Combine(installPath, "astrohybrid-game.json"));
        }

        /// <summary>
        /// Installing is always "in place": the official source is prepared inside
        /// the current game folder. Use the folder transfer tools (whole-folder zip,
        /// or move the folder and repair once) to relocate it.
        /// </summary>
        public Task ChangeInstallLocationAsync(string newPath,
            IProgress<SetupStep>? progress = null)
        {
            // This always throws, whatever path is given.
            throw new InvalidOperationException(
                "To move the game, close the app, move the whole AstroHybrid folder, "
                + "then use Repair once.");
        }

        /// <summary>
        /// Uninstall
        /// </summary>
        public async Task UninstallAsync(bool keepGameDump = true)
        {
            var settings = _settingsManager.Load();
            // Settings are loaded before the deletion. If any deletion throws, the code below
            // never runs and settings stay unchanged.
            await Task.Run(() =>
            {
                string installPath = Path.Combine(_rootDirectory, "Build", "RunHybrid");

                // Never pull the folder out from under a running game.
                EnsureGameNotRunning(installPath);

                // The hybrid temp also holds the freshly staged app/ imports.
                GameSetup.DeleteTree(Path.Combine(_rootDirectory, "Build", "ZarSource"));

                // ZarSource is removed even when the game folder is already gone.
                if (!Directory.Exists(installPath))
                {
                    return;
                }
                // Only game-derived data and executables are removed. kyty_gpu.dll, the host DLL
                // and libs stay in place.
                GameSetup.DeleteTree(Path.Combine(installPath, "app0"));
                string archive = Path.Combine(installPath, "app0.zar");
                // The visible archive can be the user's only game dump; survive its removal.
                if (!GameSource.SamePath(settings.GameDumpPath, archive))
                {
                    GameSetup.DeleteFileSafe(archive);
                }
                GameSetup.DeleteFileSafe(Path.Combine(installPath, "app0-image.txt"));
                foreach (var exe in Directory.GetFiles(installPath, "AstroBot*.exe")
                             .Concat(Directory.GetFiles(installPath, "AstroBot*.json")))
                {
                    GameSetup.DeleteFileSafe(exe);
                }

                GameSetup.DeleteFileSafe(Path.Combine(installPath, "astrohybrid-game.json"));
            });

            settings.FirstRunComplete = false;
            settings.InstallPath = null;
            settings.InstallationManifest = null;

            // By default the dump location and its version and title are kept, so a later install
            // can reuse them.
            if (!keepGameDump)
            {
                settings.GameDumpPath = null;
                settings.GameVersion = null;
                settings.GameTitleId = null;
            }

            _settingsManager.Save(settings);
        }

        /// <summary>
        /// A running game holds the staged files open; deleting them (uninstall,
        /// rebuild) is guaranteed to fail, so stop with a readable message instead.
        /// </summary>
        internal static void EnsureGameNotRunning(string? installPath)
        {
            if (string.IsNullOrEmpty(installPath) || !Directory.Exists(installPath))
            {
                return;
            }

            // The trailing separator keeps a sibling such as "...\RunHybrid2\AstroBot.exe" from
            // matching "...\RunHybrid\".
            string folder = Path.GetFullPath(installPath).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            foreach (var process in System.Diagnostics.Process.GetProcesses())
            {
                try
                {
                    // Only processes named with the AstroBot prefix are inspected.
                    if (!process.ProcessName.StartsWith("AstroBot",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string? path = null;
                    try { path = process.MainModule?.FileName; }
                    catch { /* protected process: our installer cannot be it */ }
                    // An AstroBot process whose path cannot be read is treated as running from
                    // this folder, so it blocks the operation.
                    if (path is null || Path.GetFullPath(path).StartsWith(
                            folder, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(
                            "Astro Bot is currently running. Close the game first, then try again.");
                    }
                }
                catch (InvalidOperationException)
                {
                    // Rethrown so the catch-all below cannot swallow the running-game message.
                    throw;
                }
                catch
                {
                    // Process vanished or protected: keep scanning the rest.
                }
                finally
                {
                    // Every Process returned by GetProcesses is disposed, including skipped ones.
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Open installation folder in Explorer
        /// </summary>
        public void OpenInstallFolder()
        {
            var settings = _settingsManager.Load();
            // A saved InstallPath wins. Uninstall clears it, which returns this to the default
            // folder.
            var path = settings.InstallPath ?? Path.Combine(_rootDirectory, "Build", "RunHybrid");
            if (Directory.Exists(path))
            {
                System.Diagnostics.Process.Start("explorer.exe", path);
            }
        }

        /// <summary>
        /// Open logs folder
        /// </summary>
        public void OpenLogFolder()
        {
            var path = Path.Combine(_rootDirectory, "Logs");
            if (Directory.Exists(path))
            {
                System.Diagnostics.Process.Start("explorer.exe", path);
            }
        }

        #endregion

        #region Private Methods

        private long GetDirectorySize(string path)
        {
            long size = 0;
            try
            {
                var dir = new DirectoryInfo(path);
                // Avoid following reparse points (Saved\ -> C:\Users\...\SaveGames),
                // which would count the whole user profile twice.
                if ((dir.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return 0;
                }
                foreach (var file in dir.GetFiles())
                {
                    // Unreadable files are skipped, so the total can undercount.
                    try { size += file.Length; } catch { }
                }
                foreach (var subDir in dir.GetDirectories())
                {
                    size += GetDirectorySize(subDir.FullName);
                }
            }
            catch { }
            return size;
        }

        private (string? titleId, string? version) ReadInstalledParam()
        {
            try
            {
                var installPath = Path.Combine(_rootDirectory, "Build", "RunHybrid");
                var aliases = GameSetup.ReadApp0Aliases(installPath);
                // A sce_sys alias points inside the param folder, so its parent directory is where
                // the param is read from.
                var paramDir = aliases.TryGetValue("sce_sys", out var alias)
                    ? Path.GetDirectoryName(alias) ?? Path.Combine(installPath, "app0")
                    : Path.Combine(installPath, "app0");
                var (titleId, version) = GameSetup.ReadParam(paramDir);
                // Empty values become null so the ?? fallbacks in GetInstallationStateAsync treat
                // them as unknown.
                return (string.IsNullOrEmpty(titleId) ? null : titleId,
                        string.IsNullOrEmpty(version) ? null : version);
            }
            catch
            {
                return (null, null);
            }
        }

        private void CopyDirectory(string source, string target, IProgress<SetupStep>? progress)
        {
            // Simple copy implementation
            var files = Directory.GetFiles(source, "*.*", SearchOption.AllDirectories);
            int totalFiles = files.Length;
            int copiedFiles = 0;

            foreach (var file in files)
            {
                var relativePath = file.Substring(source.Length + 1);
                var targetFile = Path.Combine(target, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(targetFile)!);
                File.Copy(file, targetFile, true);

                copiedFiles++;
                if (progress != null && totalFiles > 0)
                {
                    progress.Report(new SetupStep
                    {
                        Name = "Copying files",
                        ProgressPercent = (copiedFiles * 100) / totalFiles
                    });
                }
            }
        }

        #endregion
    }
}
