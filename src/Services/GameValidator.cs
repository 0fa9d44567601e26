/*
 * Decides whether a selected Astro Bot source can be set up, and fills a GameInfo with its
 * eboot.bin path and size, title id, version, and either an error or a warning.
 * ValidateGameDumpAsync is the entry point: it sends package or image files to ValidatePackage and
 * other archive files to ValidateArchive on a worker thread, and checks an unpacked folder itself.
 * Each path runs its checks in order and stops at the first failure, which it records through
 * IsValid and ValidationError instead of throwing; only cancellation escapes as an exception. The
 * title id and version come from param.json, then param.sfx, then a name-based fallback. The
 * version text is then tagged as tested, untested or known to crash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AstroHybrid.App.Models;

namespace AstroHybrid.App.Services;

public class GameValidator
{
    /// <summary>
    /// Smallest eboot.bin size in bytes that all three validation paths accept; anything smaller is
    /// reported as a likely incomplete dump.
    /// </summary>
    private readonly long _minEbootSize;
    /// <summary>
    /// The only title id accepted outright; any other id passes only when the game's own metadata
    /// identifies it as Astro Bot.
    /// </summary>
    private const string ExpectedTitleId = "PPSA21567";
    /// <summary>
    /// Compared as an exact string, so any other version text counts as not tested.
    /// </summary>
    private const string ExpectedVersion = "01.019.000";
    /// <summary>
    /// Game version known to crash. The launcher only warns about it; it never blocks the setup.
    /// </summary>
    public const string KnownBadVersion = "01.007.000";
    /// <summary>Warning shown when the selected source is that version.</summary>
    public const string KnownBadVersionWarning = "This dump is game version " + KnownBadVersion + ". With this version Astro Bot is known to crash when you start a New Game, load the world map or travel to a galaxy (errors such as \"Duplicated definition name\" or \"Xml file is broken\").\n\nVersion " + ExpectedVersion + " is the tested one and plays normally. You can still set this version up, but if it crashes, please update your dump to " + ExpectedVersion + ".";

    /// <summary>
    /// Zero effectively disables the size check, since no file length is below it.
    /// </summary>
    public GameValidator(long minEbootSize = 100000000L)
    {
        if (minEbootSize < 0) throw new ArgumentOutOfRangeException(nameof(minEbootSize));
        _minEbootSize = minEbootSize;
    }

    public async Task<GameInfo> ValidateGameDumpAsync(string gamePath, IProgress<ArchiveProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        progress?.Report(new ArchiveProgress(0, "Checking the selected game source...", 0, 0));
        // Sources that are both an archive file and an image take the package route, so this test
        // must come before the plain archive test. Both archive routes run on the thread pool
        // because they do blocking file reads.
        if (GameSource.IsArchiveFile(gamePath) && GameSource.IsImage(gamePath))
            return await Task.Run(() => ValidatePackage(gamePath, progress, cancellationToken), cancellationToken);
        if (GameSource.IsArchiveFile(gamePath))
            return await Task.Run(() => ValidateArchive(gamePath, progress, cancellationToken), cancellationToken);
        var gameInfo = new GameInfo { Path = gamePath, LastValidated = DateTime.Now };

        try
        {
            if (!Directory.Exists(gamePath))
            {
                gameInfo.IsValid = false;
                gameInfo.ValidationError = "Selected folder does not exist.";
                return gameInfo;
            }
            var ebootPath = Path.Combine(gamePath, "eboot.bin");
            if (!File.Exists(ebootPath))
            {
                gameInfo.IsValid = false;
                gameInfo.ValidationError = "eboot.bin not found in the selected folder. Please select the game dump root folder (containing eboot.bin).";
                return gameInfo;
            }
            gameInfo.EbootPath = ebootPath;
            var ebootInfo = new FileInfo(ebootPath);
            gameInfo.EbootSize = ebootInfo.Length;

            if (ebootInfo.Length < _minEbootSize)
            {
                gameInfo.IsValid = false;
                gameInfo.ValidationError = $"eboot.bin is too small ({FormatBytes(ebootInfo.Length)}). Expected at least {FormatBytes(_minEbootSize)}. This may be an incomplete dump.";
                return gameInfo;
            }

            // Never throws; anything it cannot read leaves TitleId or Version empty.
            ReadGameMetadata(gamePath, gameInfo);

            // An empty title id passes this check, so a folder with no readable metadata is still
            // accepted if the file checks below pass. A different id is accepted only when
            // GameSetup.IsAstroBot recognizes the folder, which lets other regions of the game
            // through.
            if (!string.IsNullOrEmpty(gameInfo.TitleId) && gameInfo.TitleId != ExpectedTitleId && !GameSetup.IsAstroBot(gamePath))
            {
                gameInfo.IsValid = false;
                gameInfo.ValidationError = $"This dump ({gameInfo.TitleId}) does not appear to be Astro Bot ({ExpectedTitleId} or another region of the same game).";
                return gameInfo;
            }

            // An empty version counts as tested, so an unknown version gets no untested note.
            bool versionTested = string.IsNullOrEmpty(gameInfo.Version) || gameInfo.Version == ExpectedVersion;

            string[] requiredDirs = { "sce_module", "sce_sys" };
            foreach (var dir in requiredDirs)
            {
                var dirPath = Path.Combine(gamePath, dir);
                if (!Directory.Exists(dirPath))
                {
                    gameInfo.IsValid = false;
                    gameInfo.ValidationError = $"Required directory '{dir}' not found in game dump.";
                    return gameInfo;
                }
            }
            var dataDir = Path.Combine(gamePath, "data");
            var zarPath = Path.Combine(gamePath, "app0.zar");
            // Game data may be unpacked into a data folder or packed as app0.zar; either one is
            // enough.
            if (!Directory.Exists(dataDir) && !File.Exists(zarPath))
            {
                gameInfo.IsValid = false;
                gameInfo.ValidationError = "Neither a 'data' directory nor 'app0.zar' was found in the game dump.";
                return gameInfo;
            }

            gameInfo.IsValid = true;
            gameInfo.ValidationError = null;
            // Same version tagging as ApplyVersionStatus; the known-bad version still leaves the
            // game valid.
            if (gameInfo.Version == KnownBadVersion)
            {
                gameInfo.Warning = KnownBadVersionWarning;
                gameInfo.Version += " (known to crash: " + ExpectedVersion + " recommended)";
            }
            else if (!versionTested)
                gameInfo.Version += " (not tested; features this version does not support turn themselves off)";

            progress?.Report(new ArchiveProgress(100, "Game dump validated successfully.", 0, 0));
            return gameInfo;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the caller sees the cancellation, rather than the handler below turning
            // it into a validation error.
            throw;
        }
        catch (Exception ex)
        {
            gameInfo.IsValid = false;
            gameInfo.ValidationError = $"Validation error: {ex.Message}";
            return gameInfo;
        }
    }

    /// <summary>
    /// Checks a ZArchive without unpacking it: first the entry layout, then the title metadata,
    /// then a read of every required entry through archive.ValidateEntries, which is the slow step
    /// and the only one with ongoing progress.
    /// </summary>
    private GameInfo ValidateArchive(string archivePath, IProgress<ArchiveProgress>? progress, CancellationToken cancellationToken)
    {
        var gameInfo = new GameInfo { Path = archivePath, LastValidated = DateTime.Now };
        try
        {
            using var archive = ZArchiveReader.Open(archivePath);
            cancellationToken.ThrowIfCancellationRequested();
            // Entry keys are archive-relative, with directories ending in '/'. A lone app0/ folder
            // with no root eboot.bin means the game was packed one level too deep, and that case
            // gets its own error message.
            if (archive.Entries.ContainsKey("app0/") && !archive.Entries.ContainsKey("eboot.bin"))
                return InvalidArchive(gameInfo, "The ZArchive has a wrapped app0/ root. Store app0's contents at the archive root, without an app0/ prefix.");
            if (!archive.Entries.TryGetValue("eboot.bin", out var eboot) || eboot.IsDirectory)
                return InvalidArchive(gameInfo, "eboot.bin not found in the selected ZArchive.");
            // Keeps the (long) cast below from wrapping into a negative size.
            if (eboot.Size > long.MaxValue)
                return InvalidArchive(gameInfo, "eboot.bin is too large for this launcher.");
            // The '!/' form marks a file inside the archive rather than a real path on disk.
            gameInfo.EbootPath = archivePath + "!/eboot.bin";
            gameInfo.EbootSize = (long)eboot.Size;
            if (gameInfo.EbootSize < _minEbootSize)
                return InvalidArchive(gameInfo, $"eboot.bin is too small ({FormatBytes(gameInfo.EbootSize)}). Expected at least {FormatBytes(_minEbootSize)}. This may be an incomplete dump.");
            if (!archive.Entries.ContainsKey("sce_module/")) return InvalidArchive(gameInfo, "Required directory 'sce_module' not found in the ZArchive.");
            if (!archive.Entries.ContainsKey("sce_sys/")) return InvalidArchive(gameInfo, "Required directory 'sce_sys' not found in the ZArchive.");
            if (!archive.Entries.ContainsKey("data/")) return InvalidArchive(gameInfo, "Required directory 'data' not found in the ZArchive.");

            // Entries whose contents get checked: eboot.bin, every .prx in sce_module except the
            // .guest.prx ones, and every file under sce_sys. Only the .prx files are counted, so
            // an archive that has guest modules alone fails.
            var required = new List<ArchiveEntry> { eboot };
            int prxCount = 0;
            foreach (var entry in archive.Entries.Values)
            {
                if (entry.IsDirectory) continue;
                if (entry.Path.StartsWith("sce_module/", StringComparison.OrdinalIgnoreCase)
                    && entry.Path.EndsWith(".prx", StringComparison.OrdinalIgnoreCase)
                    && !entry.Path.EndsWith(".guest.prx", StringComparison.OrdinalIgnoreCase))
                { required.Add(entry); prxCount++; }
                if (entry.Path.StartsWith("sce_sys/", StringComparison.OrdinalIgnoreCase)) required.Add(entry);
            }
            if (prxCount == 0) return InvalidArchive(gameInfo, "No original .prx modules were found in 'sce_module'.");

            var paramJson = "";
            if (archive.Entries.TryGetValue("sce_sys/param.json", out var param))
            {
                // The size cap keeps an oversized entry from being read fully into memory.
                if (param.Size > 16 * 1024 * 1024) return InvalidArchive(gameInfo, "sce_sys/param.json is unreasonably large.");
                paramJson = System.Text.Encoding.UTF8.GetString(archive.ReadEntry(param, cancellationToken));
                // An unparsable param.json leaves TitleId and Version empty instead of failing,
                // while paramJson keeps the raw text for the Astro Bot check below.
                try { var values = GameSetup.ReadParamText(paramJson); gameInfo.TitleId = values.TitleId; gameInfo.Version = values.Version; }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
            }
            // Read after param.json, so any TITLE_ID or VERSION lines in param.sfx win.
            if (archive.Entries.TryGetValue("param.sfx", out var sfx))
            {
                if (sfx.Size > 16 * 1024 * 1024) return InvalidArchive(gameInfo, "param.sfx is unreasonably large.");
                ParseParamSfx(System.Text.Encoding.UTF8.GetString(archive.ReadEntry(sfx, cancellationToken)), gameInfo);
            }
            if (string.IsNullOrEmpty(gameInfo.TitleId))
            {
                var fileName = Path.GetFileName(archivePath);
                // Last resort for the title id; for example, an archive named PPSA12345-game.zar
                // gives PPSA12345.
                if (fileName.StartsWith("PPSA", StringComparison.OrdinalIgnoreCase) && fileName.Length >= 9)
                    gameInfo.TitleId = fileName.Substring(0, 9).ToUpperInvariant();
            }
            // A different title id is accepted only when raw param.json text is present and
            // GameSetup.IsAstroBotMetadata recognizes it. An id taken from param.sfx or the file
            // name alone cannot pass this way.
            if (!string.IsNullOrEmpty(gameInfo.TitleId) && gameInfo.TitleId != ExpectedTitleId && (string.IsNullOrEmpty(paramJson) || !GameSetup.IsAstroBotMetadata(paramJson)))
                return InvalidArchive(gameInfo, $"This dump ({gameInfo.TitleId}) does not appear to be Astro Bot ({ExpectedTitleId} or another region of the same game).");
            // Maps the entry check's 0 to 100 percent onto 5 to 99, so the bar never shows 100
            // before success is reported; for example, 50 percent becomes 5 + 50 * 94 / 100 = 52.
            var progressAdapter = progress == null ? null : new InlineProgress<ArchiveProgress>(p => progress.Report(new ArchiveProgress(Math.Min(99, 5 + p.Percent * 94 / 100), p.Message, p.ProcessedBytes, p.TotalBytes)));
            cancellationToken.ThrowIfCancellationRequested();
            archive.ValidateEntries(required, progressAdapter, cancellationToken);
            ApplyVersionStatus(gameInfo);
            gameInfo.IsValid = true;
            gameInfo.ValidationError = null;
            progress?.Report(new ArchiveProgress(100, "ZArchive validated successfully.", 0, 0));
            return gameInfo;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            gameInfo.IsValid = false;
            gameInfo.ValidationError = $"ZArchive validation failed: {ex.Message}";
            return gameInfo;
        }
    }

    /// <summary>
    /// Validates a package or image: checks its listing and the eboot.bin size, then extracts only the
    /// title information files to a temporary folder to read the title id and version.
    /// </summary>
    private GameInfo ValidatePackage(string packagePath, IProgress<ArchiveProgress>? progress, CancellationToken cancellationToken)
    {
        var gameInfo = new GameInfo { Path = packagePath, LastValidated = DateTime.Now };
        // The name is unique per call, so concurrent checks never share extracted files. The
        // finally block removes the folder whether validation passes or fails.
        var identityDir = Path.Combine(Path.GetTempPath(), "AstroHybrid-pkgcheck-" + Guid.NewGuid().ToString("N"));
        try
        {
            progress?.Report(new ArchiveProgress(5, "Reading the package...", 0, 0));
            var listing = PackageReader.List(packagePath, null, cancellationToken);
            // Called only for its checks: an InvalidDataException carries a user-facing message
            // about the package layout, which becomes the validation error, and the result is
            // discarded.
            try { GameSource.PackageSetupPaths(listing); }
            catch (InvalidDataException ex) { return InvalidArchive(gameInfo, ex.Message); }
            var eboot = listing.Entries["eboot.bin"];
            gameInfo.EbootPath = packagePath + "!/eboot.bin";
            gameInfo.EbootSize = eboot.Size;
            if (gameInfo.EbootSize < _minEbootSize)
                return InvalidArchive(gameInfo, $"eboot.bin is too small ({FormatBytes(gameInfo.EbootSize)}). Expected at least {FormatBytes(_minEbootSize)}. This may be an incomplete dump.");

            var paramFile = listing.Entries.ContainsKey("sce_sys/param.json") ? "sce_sys/param.json" : listing.Entries.ContainsKey("pkg_metadata/param.json") ? "pkg_metadata/param.json" : null;
            var identity = new List<string>();
            if (paramFile != null) identity.Add(paramFile);
            if (listing.Entries.TryGetValue("param.sfx", out var sfx) && !sfx.IsDirectory) identity.Add("param.sfx");
            var paramJson = "";
            if (identity.Count > 0)
            {
                progress?.Report(new ArchiveProgress(50, "Reading the package's title information...", 0, 0));
                // Only the identity files are extracted, so this step stays short even for a large
                // package. Listing paths use '/', so they are converted below before being joined
                // to the temporary folder.
                PackageReader.Extract(packagePath, identityDir, identity, null, null, cancellationToken);
                if (paramFile != null)
                {
                    paramJson = File.ReadAllText(Path.Combine(identityDir, paramFile.Replace('/', Path.DirectorySeparatorChar)));
                    try { var values = GameSetup.ReadParamText(paramJson); gameInfo.TitleId = values.TitleId; gameInfo.Version = values.Version; }
                    catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
                }
                var sfxPath = Path.Combine(identityDir, "param.sfx");
                if (File.Exists(sfxPath)) ParseParamSfx(File.ReadAllText(sfxPath), gameInfo);
            }
            // Without a readable title id, fall back to the one inside the content id.
            if (string.IsNullOrEmpty(gameInfo.TitleId) && listing.ContentId.Length >= 16) gameInfo.TitleId = listing.ContentId.Substring(7, 9).ToUpperInvariant();
            // Same rule as for a ZArchive: a different title id passes only if the extracted
            // param.json text is recognized as Astro Bot metadata.
            if (!string.IsNullOrEmpty(gameInfo.TitleId) && gameInfo.TitleId != ExpectedTitleId && (string.IsNullOrEmpty(paramJson) || !GameSetup.IsAstroBotMetadata(paramJson)))
                return InvalidArchive(gameInfo, $"This package or image ({gameInfo.TitleId}) does not appear to be Astro Bot ({ExpectedTitleId} or another region of the same game).");
            ApplyVersionStatus(gameInfo);
            gameInfo.IsValid = true;
            gameInfo.ValidationError = null;
            progress?.Report(new ArchiveProgress(100, "Package or image validated successfully.", 0, 0));
            return gameInfo;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            gameInfo.IsValid = false;
            gameInfo.ValidationError = $"Package or image validation failed: {ex.Message}";
            return gameInfo;
        }
        finally { try { if (Directory.Exists(identityDir)) Directory.Delete(identityDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    private static GameInfo InvalidArchive(GameInfo gameInfo, string error) { gameInfo.IsValid = false; gameInfo.ValidationError = error; return gameInfo; }

    /// <summary>
    /// Used by the archive and package paths after their title checks. An empty version gets no
    /// note. The known-bad version gets the warning and a crash note but is not made invalid. Any
    /// other version that differs from ExpectedVersion gets an untested note; for example,
    /// 01.020.000 becomes "01.020.000 (not tested; ...)".
    /// </summary>
    private static void ApplyVersionStatus(GameInfo gameInfo)
    {
        if (gameInfo.Version == KnownBadVersion)
        {
            gameInfo.Warning = KnownBadVersionWarning;
            gameInfo.Version += " (known to crash: " + ExpectedVersion + " recommended)";
        }
        else if (gameInfo.Version.Length > 0 && gameInfo.Version != ExpectedVersion)
            gameInfo.Version += " (not tested; features this version does not support turn themselves off)";
    }

    private static (string TitleId, string Version) ReadParamOrEmpty(string gamePath)
    {
        // Any failure reading param.json yields empty values, so the param.sfx and folder-name
        // fallbacks still run.
        try { return GameSetup.ReadParam(gamePath); }
        catch { return ("", ""); }
    }

    /// <summary>
    /// Fills TitleId and Version from, in order, param.json, param.sfx and the folder name, where
    /// empty param.json values overwrite nothing. The catch-all means a metadata failure never
    /// fails validation, and whatever was set before the failure is kept. For example, a folder
    /// named PPSA12345-app gives PPSA12345.
    /// </summary>
    private void ReadGameMetadata(string gamePath, GameInfo gameInfo)
    {
        try
        {
            var (tid, ver) = ReadParamOrEmpty(gamePath);
            if (!string.IsNullOrEmpty(tid)) gameInfo.TitleId = tid;
            if (!string.IsNullOrEmpty(ver)) gameInfo.Version = ver;

            var sfxPath = Path.Combine(gamePath, "param.sfx");
            // param.sfx values override those taken from param.json.
            if (File.Exists(sfxPath))
            {
                var content = File.ReadAllText(sfxPath);
                ParseParamSfx(content, gameInfo);
            }

            if (string.IsNullOrEmpty(gameInfo.TitleId))
            {
                var dirName = Path.GetFileName(gamePath);
                if (dirName.StartsWith("PPSA", StringComparison.OrdinalIgnoreCase))
                {
                    gameInfo.TitleId = dirName.Substring(0, 9).ToUpperInvariant();
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads KEY=VALUE lines, trimming both sides and matching keys without regard to case. Lines
    /// without '=' are skipped. Only the first '=' splits, so values may contain '='. When a key
    /// repeats, the last line wins. For example, " version = 01.019.000 " sets Version to
    /// 01.019.000.
    /// </summary>
    private void ParseParamSfx(string content, GameInfo gameInfo)
    {
        var lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            var parts = line.Split(new[] { '=' }, 2);
            if (parts.Length == 2)
            {
                var key = parts[0].Trim();
                var value = parts[1].Trim();

                if (key.Equals("TITLE_ID", StringComparison.OrdinalIgnoreCase))
                    gameInfo.TitleId = value;
                else if (key.Equals("VERSION", StringComparison.OrdinalIgnoreCase))
                    gameInfo.Version = value;
            }
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or TB is reached, then prints one decimal
    /// place in the current culture. For example, 100000000 becomes 97656.25 KB, then 95.37 MB,
    /// printed as "95.4 MB". Negative values stay in B.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        string[] suffix = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        double size = bytes;
        while (size >= 1024 && i < suffix.Length - 1)
        {
            size /= 1024;
            i++;
        }
        return $"{size:F1} {suffix[i]}";
    }
}
