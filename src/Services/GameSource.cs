/*
 * Decides whether a path names a usable game source and turns an archive into a plain setup
 * directory on disk. A source is either an unpacked folder holding eboot.bin, a ZArchive (.zar),
 * or a game image that is listed and extracted through PackageReader, which runs the external
 * ps5pkgx.exe and parses its standard output line by line. MaterializeForSetup picks the same
 * kinds of files on both paths: eboot.bin, sce_sys, the .prx modules in sce_module other than
 * .guest.prx, and the optional root args.txt and param.sfx. Both paths clear the output directory
 * before writing. Progress is reported as ArchiveProgress snapshots; InlineProgress forwards
 * per-entry ZArchive progress so it can be added into an overall byte count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace AstroHybrid.App.Services
{
    // Archive files (.pkg/.ffpfsc/.ffpfs/.ffpkg/.exfat) are read and extracted by the bundled
    // ps5pkgx.exe tool. Nothing is mounted.
    public static class GameSource
    {
        /// <summary>
        /// IsImage matches these case-insensitively against the extension left after Normalize, so
        /// "GAME.PKG" counts as an image.
        /// </summary>
        public static readonly string[] ImageExtensions = { ".pkg", ".ffpfsc", ".ffpfs", ".ffpkg", ".exfat" };
        /// <summary>
        /// PackageSetupPaths adds this entry only when sce_sys has no param.json of its own, and
        /// MaterializePackage then moves the extracted file into sce_sys.
        /// </summary>
        public const string PackageParamJson = "pkg_metadata/param.json";

        /// <summary>
        /// Name-only test with no disk access: true for .zar or any image extension. Surrounding
        /// quotes and spaces are stripped first, so a pasted "\"C:\\g.ZAR\"" still matches.
        /// </summary>
        public static bool IsArchive(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            return string.Equals(Path.GetExtension(Normalize(path)), ".zar", StringComparison.OrdinalIgnoreCase)
                || IsImage(path);
        }

        // A game-image file by name only (no disk access).
        public static bool IsImage(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string ext = Path.GetExtension(Normalize(path));
            foreach (string known in ImageExtensions)
            {
                if (string.Equals(ext, known, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Adds an existence check to IsArchive, so a folder named like an archive does not count.
        /// </summary>
        public static bool IsArchiveFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string full = Normalize(path);
            return IsArchive(full) && File.Exists(full);
        }

        /// <summary>
        /// A directory counts only if eboot.bin sits directly inside it. A directory named x.pkg
        /// never falls through to the archive test.
        /// </summary>
        public static bool Exists(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string full = Normalize(path);
            if (Directory.Exists(full)) return File.Exists(Path.Combine(full, "eboot.bin"));
            return IsArchiveFile(full);
        }

        /// <summary>
        /// Both paths are normalized and resolved to full paths, then compared ignoring case. A
        /// blank value on either side gives false, so two blank paths are not treated as the same.
        /// </summary>
        public static bool SamePath(string left, string right)
        {
            return !string.IsNullOrWhiteSpace(left)
                && !string.IsNullOrWhiteSpace(right)
                && string.Equals(Path.GetFullPath(Normalize(left)), Path.GetFullPath(Normalize(right)), StringComparison.OrdinalIgnoreCase);
        }

        // Setup needs real modules and metadata on disk. A game image or ZArchive
        // is therefore extracted into the generated setup directory, not mounted.
        public static string MaterializeForSetup(string archivePath, string outputDirectory,
            IProgress<ArchiveProgress> progress, CancellationToken cancellationToken = default(CancellationToken),
            string packageTool = null)
        {
            // Both paths are resolved before the containment test, so relative and absolute forms
            // compare correctly.
            string output = Path.GetFullPath(outputDirectory);
            string source = Path.GetFullPath(archivePath);
            // A single separator is appended so C:\out2\g.zar is not mistaken for a file inside
            // C:\out, while C:\out\g.zar is. The output directory is emptied before extraction, so
            // a source inside it is refused up front.
            string outputPrefix = output.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (source.StartsWith(outputPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The source archive cannot be inside the generated setup directory.");

            // Images take the tool-based path; anything else is opened as a ZArchive.
            if (IsImage(source))
                return MaterializePackage(source, output, progress, cancellationToken, packageTool);

            using (var reader = ZArchiveReader.Open(source))
            {
                // An archive whose game files sit under app0/ with no root eboot.bin is rejected,
                // not unwrapped.
                if (reader.Entries.ContainsKey("app0/") && !reader.Entries.ContainsKey("eboot.bin"))
                    throw new InvalidDataException("The ZArchive has a wrapped app0/ root.");

                ArchiveEntry eboot;
                // eboot.bin must be a file entry at the archive root.
                if (!reader.Entries.TryGetValue("eboot.bin", out eboot) || eboot.IsDirectory)
                    throw new InvalidDataException("eboot.bin not found in the selected ZArchive.");
                // ZArchive directory keys carry a trailing slash. The package listing keys (see
                // PackageSetupPaths) do not. data/ is required but its contents are never extracted.
                if (!reader.Entries.ContainsKey("sce_module/") || !reader.Entries.ContainsKey("sce_sys/") || !reader.Entries.ContainsKey("data/"))
                    throw new InvalidDataException("The ZArchive is missing sce_module, sce_sys, or data.");

                // eboot is seeded here. The loop below cannot add it again, because it matches
                // neither the sce_module nor the sce_sys rule, nor the two root names. modules
                // counts only the .prx files kept.
                var setupEntries = new List<ArchiveEntry> { eboot };
                int modules = 0;
                long total = 0L;
                foreach (ArchiveEntry entry in reader.Entries.Values)
                {
                    if (entry.IsDirectory) continue;
                    // Inside sce_module only .prx files are kept, and .guest.prx ones are skipped.
                    // For example, sce_module/libc.prx is kept and sce_module/libc.guest.prx is
                    // not.
                    if (entry.Path.StartsWith("sce_module/", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!entry.Path.EndsWith(".prx", StringComparison.OrdinalIgnoreCase)) continue;
                        if (entry.Path.EndsWith(".guest.prx", StringComparison.OrdinalIgnoreCase)) continue;
                        setupEntries.Add(entry);
                        modules++;
                        continue;
                    }
                    // args.txt and param.sfx are compared against the whole path, so they match
                    // only at the archive root. Everything else, including data/ contents, is left
                    // out.
                    if (!entry.Path.StartsWith("sce_sys/", StringComparison.OrdinalIgnoreCase)
                        && !entry.Path.Equals("args.txt", StringComparison.OrdinalIgnoreCase)
                        && !entry.Path.Equals("param.sfx", StringComparison.OrdinalIgnoreCase))
                        continue;
                    setupEntries.Add(entry);
                }
                if (modules == 0)
                    throw new InvalidDataException("No original .prx modules were found in sce_module.");

                // Sizes are summed with checked arithmetic after ToLong. A huge or corrupt entry
                // size therefore raises an exception instead of producing a negative total.
                foreach (ArchiveEntry entry in setupEntries) total = checked(total + ToLong(entry.Size));
                // The last cancellation point before existing output is removed. Cancelling during
                // the scan leaves the previous setup directory intact.
                cancellationToken.ThrowIfCancellationRequested();
                if (Directory.Exists(output)) GameSetup.DeleteTree(output);
                Directory.CreateDirectory(output);
                long processed = 0;
                // With nothing to copy, 100 is reported at once, and the percent formula below
                // never divides by zero.
                if (progress != null) progress.Report(new ArchiveProgress(total == 0 ? 100 : 0, "Preparing archive setup files...", 0L, total));

                foreach (ArchiveEntry entry in setupEntries)
                {
                    // before holds the bytes of all earlier entries. The callback adds this
                    // entry's reported ProcessedBytes to it. Example: entries of 300 and 700 bytes
                    // (total 1000), with the second reporting 350, give overall 650 and 65%.
                    // Percent is capped at 99 until the final report.
                    long before = processed;
                    IProgress<ArchiveProgress> entryProgress = progress == null ? null : new InlineProgress<ArchiveProgress>(delegate(ArchiveProgress entryState)
                    {
                        long overall = checked(before + entryState.ProcessedBytes);
                        int percent = total == 0 ? 100 : (int)Math.Min(99, (overall * 100L) / total);
                        progress.Report(new ArchiveProgress(percent, "Extracting setup files from ZArchive", overall, total));
                    });
                    reader.ExtractEntry(entry, output, entryProgress, cancellationToken);
                    // The running count advances by the declared entry size, not by the last
                    // reported byte count.
                    processed = checked(processed + ToLong(entry.Size));
                }
                // The only report that reaches 100 on a non-empty archive.
                if (progress != null) progress.Report(new ArchiveProgress(100, "Archive setup files are ready.", total, total));
            }
            return output;
        }

        // The exact set of image paths the setup extracts: base eboot.bin, sce_sys
        // extracted whole, the original PRX modules in sce_module, then the optional
        // loose files. An image without game files fails here with the tool's notes.
        public static List<string> PackageSetupPaths(PackageReader.Listing listing)
        {
            // A listing without eboot.bin fails, with any tool notes joined as " (a; b)". With no
            // notes, the message has no brackets.
            if (!listing.HasGameFiles)
            {
                string note = listing.Notes.Count > 0 ? " (" + string.Join("; ", listing.Notes) + ")" : "";
                throw new InvalidDataException("The game files inside this package or image cannot be read" + note + ".");
            }
            // The indexer cannot miss here, because HasGameFiles has just confirmed the key. A
            // directory entry named eboot.bin is rejected.
            if (listing.Entries["eboot.bin"].IsDirectory)
                throw new InvalidDataException("eboot.bin not found in the selected package or image.");
            // Package listing keys carry no trailing slash, so the bare names are the directory
            // keys.
            foreach (string required in new[] { "sce_module", "sce_sys", "data" })
            {
                PackageReader.Entry entry;
                if (!listing.Entries.TryGetValue(required, out entry) || !entry.IsDirectory)
                    throw new InvalidDataException("The package or image is missing " + required + ".");
            }
            // sce_sys is passed as a directory and extracted whole. With these two seeds, a count
            // of 2 below means no module was added.
            var paths = new List<string> { "eboot.bin", "sce_sys" };
            // Same module filter as the ZArchive path: files under sce_module ending in .prx but
            // not .guest.prx.
            foreach (PackageReader.Entry entry in listing.Entries.Values)
            {
                if (entry.IsDirectory) continue;
                if (!entry.Path.StartsWith("sce_module/", StringComparison.OrdinalIgnoreCase)
                    || !entry.Path.EndsWith(".prx", StringComparison.OrdinalIgnoreCase)
                    || entry.Path.EndsWith(".guest.prx", StringComparison.OrdinalIgnoreCase))
                    continue;
                paths.Add(entry.Path);
            }
            if (paths.Count == 2)
                throw new InvalidDataException("No original .prx modules were found in sce_module.");
            // Only optional files present as file entries are requested from the tool.
            foreach (string optional in new[] { "args.txt", "param.sfx" })
            {
                PackageReader.Entry entry;
                if (listing.Entries.TryGetValue(optional, out entry) && !entry.IsDirectory) paths.Add(optional);
            }
            // The package-level param.json is only taken when sce_sys has none.
            if (!listing.Entries.ContainsKey("sce_sys/param.json") && listing.Entries.ContainsKey(PackageParamJson))
                paths.Add(PackageParamJson);
            return paths;
        }

        private static string MaterializePackage(string package, string output,
            IProgress<ArchiveProgress> progress, CancellationToken cancellationToken, string packageTool)
        {
            // Totals are unknown until the tool reports progress, so zero bytes are sent.
            if (progress != null) progress.Report(new ArchiveProgress(0, "Reading the package or image...", 0L, 0L));
            // The tool runs twice: once to list the image here, then once to extract the chosen
            // paths.
            PackageReader.Listing listing = PackageReader.List(package, packageTool, cancellationToken);
            List<string> paths = PackageSetupPaths(listing);
            // Start from an empty output so files left by a different source do not linger.
            cancellationToken.ThrowIfCancellationRequested();
            // The output is replaced, not merged.
            if (Directory.Exists(output)) GameSetup.DeleteTree(output);
            Directory.CreateDirectory(output);
            // The following steps expect the tool to keep image-relative paths under output, such
            // as pkg_metadata/param.json.
            PackageReader.Extract(package, output, paths, progress, packageTool, cancellationToken);
            // Move the package-level param.json into sce_sys and drop the metadata folder.
            string metadata = Path.Combine(output, "pkg_metadata");
            string param = Path.Combine(metadata, "param.json");
            // The move needs sce_sys to exist, and sce_sys was extracted whole. The package file
            // was requested only when sce_sys lacked param.json, so the destination is normally
            // free.
            if (File.Exists(param)) File.Move(param, Path.Combine(output, "sce_sys", "param.json"));
            // The metadata folder is removed whether or not a param.json was found in it.
            if (Directory.Exists(metadata)) GameSetup.DeleteTree(metadata);
            if (progress != null) progress.Report(new ArchiveProgress(100, "Package setup files are ready.", 0L, 0L));
            return output;
        }

        /// <summary>
        /// The explicit check gives a data error naming the archive, not a bare OverflowException.
        /// After it, the checked cast cannot fail.
        /// </summary>
        private static long ToLong(ulong size)
        {
            if (size > (ulong)long.MaxValue) throw new InvalidDataException("An archive setup entry is too large.");
            return checked((long)size);
        }

        /// <summary>
        /// Trims whitespace, then every leading and trailing double quote, then whitespace again. '
        /// "C:\a b\g.pkg" ' becomes C:\a b\g.pkg.
        /// </summary>
        private static string Normalize(string path)
        {
            return path.Trim().Trim('\"').Trim();
        }
    }

    // Reads .pkg and game-image files (.ffpfsc/.ffpfs/.ffpkg/.exfat) by running the bundled
    // native ps5pkgx.exe tool. Nothing is mounted.
    public static class PackageReader
    {
        public const string ToolName = "ps5pkgx.exe";

        /// <summary>
        /// An explicit root gives root\tools\ps5pkgx.exe unchecked. Otherwise the search climbs
        /// from the application directory to the first parent holding Run-AstroHybrid.bat, falling
        /// back to the application directory's tools folder. Run checks that the tool exists.
        /// </summary>
        public static string ToolPath(string rootDirectory = null)
        {
            if (rootDirectory != null) return Path.Combine(rootDirectory, "tools", ToolName);
            // Walk up from the application directory to the folder holding Run-AstroHybrid.bat.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            for (DirectoryInfo directory = new DirectoryInfo(baseDir); directory != null; directory = directory.Parent)
            {
                if (File.Exists(Path.Combine(directory.FullName, "Run-AstroHybrid.bat")))
                    return Path.Combine(directory.FullName, "tools", ToolName);
            }
            return Path.Combine(baseDir, "tools", ToolName);
        }

        /// <summary>
        /// One file or directory line from the tool's listing, with its size as printed.
        /// </summary>
        public sealed class Entry
        {
            public Entry(string path, bool isDirectory, long size)
            {
                Path = path;
                IsDirectory = isDirectory;
                Size = size;
            }
            public string Path { get; private set; }
            public bool IsDirectory { get; private set; }
            public long Size { get; private set; }
        }

        /// <summary>
        /// Entries is keyed by forward-slash path ignoring case. A repeated path keeps its last
        /// listed line.
        /// </summary>
        public sealed class Listing
        {
            public string Kind { get; set; } = "";
            public string ContentId { get; set; } = "";
            public List<string> Notes { get; private set; } = new List<string>();
            public Dictionary<string, Entry> Entries { get; private set; } = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Checks only that the key exists. Whether eboot.bin is a file is checked in
            /// PackageSetupPaths.
            /// </summary>
            public bool HasGameFiles { get { return Entries.ContainsKey("eboot.bin"); } }
        }

        /// <summary>
        /// Runs the tool with "l". Header lines fill Kind, ContentId and Notes. Entry lines look
        /// like "F 1024 sce_sys/icon0.png": separator is at index 6, size is 1024, and the path is
        /// the rest. "D" marks a directory. Lines that do not fit either form are ignored.
        /// </summary>
        public static Listing List(string packagePath, string toolPath = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var listing = new Listing();
            Run(toolPath, new[] { "l", packagePath }, line =>
            {
                if (line.StartsWith("# kind ", StringComparison.Ordinal)) { listing.Kind = line.Substring(7); return; }
                if (line.StartsWith("# content_id ", StringComparison.Ordinal)) { listing.ContentId = line.Substring(13); return; }
                if (line.StartsWith("# note ", StringComparison.Ordinal)) { listing.Notes.Add(line.Substring(7)); return; }
                // The shortest usable entry line is five characters, as in "F 0 a".
                if (line.Length <= 4 || (line[0] != 'D' && line[0] != 'F') || line[1] != ' ') return;
                int separator = line.IndexOf(' ', 2);
                long size;
                if (separator < 0 || !long.TryParse(line.Substring(2, separator - 2), out size)) return;
                string entryPath = line.Substring(separator + 1).Replace('\\', '/'); // internal names may hold backslashes
                // A duplicate path replaces the earlier entry.
                listing.Entries[entryPath] = new Entry(entryPath, line[0] == 'D', size);
            }, cancellationToken);
            return listing;
        }

        // Extracts the given entry paths under outputDirectory.
        // Progress lines arrive as "#progress done total".
        public static void Extract(string packagePath, string outputDirectory, IEnumerable<string> paths,
            IProgress<ArchiveProgress> progress, string toolPath = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Arguments are "x", the image, the output directory, and then each requested path in
            // order.
            var args = new List<string> { "x", packagePath, outputDirectory };
            args.AddRange(paths);
            Run(toolPath, args, line =>
            {
                if (progress == null || !line.StartsWith("#progress ", StringComparison.Ordinal)) return;
                string[] fields = line.Split(' ');
                long done, total;
                if (fields.Length != 3 || !long.TryParse(fields[1], out done) || !long.TryParse(fields[2], out total)) return;
                // Malformed progress lines are skipped. done 250 of total 1000 gives 25%. Here the
                // cap is 100, not the 99 used for ZArchives.
                int percent = total == 0 ? 100 : (int)Math.Min(100, (done * 100L) / total);
                progress.Report(new ArchiveProgress(percent, "Extracting setup files from the package", done, total));
            }, cancellationToken);
        }

        /// <summary>
        /// Starts the tool hidden, with both streams redirected as UTF-8. stdout is read line by
        /// line on the calling thread, so onLine runs there. stderr is read asynchronously into a
        /// buffer, which keeps the tool from stalling on a full stderr pipe while stdout is being
        /// read.
        /// </summary>
        private static void Run(string toolPath, IEnumerable<string> args, Action<string> onLine, CancellationToken cancellationToken)
        {
            string tool = toolPath ?? ToolPath();
            if (!File.Exists(tool)) throw new FileNotFoundException("The package reader ps5pkgx.exe is missing from the tools folder. Extract the whole download again.", tool);
            var startInfo = new ProcessStartInfo(tool, string.Join(" ", args.Select(Quote).ToArray()))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            // Process.Start can return null, which is turned into an explicit error.
            using (Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("ps5pkgx.exe could not be started."))
            {
                var errors = new StringBuilder();
                process.ErrorDataReceived += delegate (object _, DataReceivedEventArgs e)
                {
                    // The lock is needed because this handler runs on a worker thread while the
                    // buffer is read after exit.
                    if (e.Data != null) lock (errors) { errors.AppendLine(e.Data); }
                };
                process.BeginErrorReadLine();
                // On cancellation the tool is killed, which ends stdout, so ReadLine returns null
                // and the loop stops. A process that has already exited makes Kill throw
                // InvalidOperationException, which is ignored.
                using (cancellationToken.Register(delegate
                {
                    try { if (!process.HasExited) process.Kill(); }
                    catch (InvalidOperationException) { }
                }))
                {
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null) onLine(line);
                    // Waiting without a timeout also lets the asynchronous stderr reader finish,
                    // so the buffer is complete afterwards.
                    process.WaitForExit();
                }
                // Checked before the exit code, so a killed tool is reported as cancellation, not
                // as a failure.
                cancellationToken.ThrowIfCancellationRequested();
                if (process.ExitCode != 0)
                {
                    string error;
                    lock (errors) { error = errors.ToString().Trim(); }
                    // A leading "error: " is stripped from stderr. With empty stderr, the message
                    // gives only the exit code.
                    if (error.StartsWith("error: ", StringComparison.Ordinal)) error = error.Substring(7);
                    throw new InvalidDataException(string.IsNullOrEmpty(error)
                        ? string.Format("{0} failed with exit code {1}.", ToolName, process.ExitCode) : error);
                }
            }
        }

        private static string Quote(string arg)
        {
            // Standard Windows argument quoting: backslashes are literal except before a
            // quote, where they must be doubled; whitespace or quotes force quoting.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return arg;
            // Example: C:\My Games\ becomes "C:\My Games\\". The trailing backslash is doubled so
            // it does not escape the closing quote. An empty argument becomes "".
            var quoted = new StringBuilder("\"");
            int pendingBackslashes = 0;
            foreach (char character in arg)
            {
                if (character == '\\') { pendingBackslashes++; continue; }
                if (character == '"') quoted.Append('\\', pendingBackslashes * 2 + 1);
                else quoted.Append('\\', pendingBackslashes);
                pendingBackslashes = 0;
                quoted.Append(character);
            }
            quoted.Append('\\', pendingBackslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }
    }

    /// <summary>
    /// A ZArchive entry. Its unsigned size is converted with ToLong before any byte totals are
    /// summed.
    /// </summary>
    public sealed class ArchiveEntry
    {
        public ArchiveEntry(string path, bool isDirectory, ulong size)
        {
            Path = path;
            IsDirectory = isDirectory;
            Size = size;
        }

        public string Path { get; private set; }
        public bool IsDirectory { get; private set; }
        public ulong Size { get; private set; }
        internal ulong FileOffset { get; set; }
    }

    /// <summary>
    /// Calls the action directly on the reporting thread, unlike Progress&lt;T&gt;, which posts to
    /// a captured context. A null action is rejected.
    /// </summary>
    internal sealed class InlineProgress<T> : IProgress<T>
    {
        private readonly Action<T> _report;
        public InlineProgress(Action<T> report)
        {
            if (report == null) throw new ArgumentNullException("report");
            _report = report;
        }
        public void Report(T value) { _report(value); }
    }

    /// <summary>
    /// Immutable progress snapshot. The package path reports zero byte counts while totals are
    /// unknown.
    /// </summary>
    public sealed class ArchiveProgress
    {
        public ArchiveProgress(int percent, string message, long processedBytes, long totalBytes)
        {
            Percent = percent;
            Message = message;
            ProcessedBytes = processedBytes;
            TotalBytes = totalBytes;
        }

        public int Percent { get; private set; }
        public string Message { get; private set; }
        public long ProcessedBytes { get; private set; }
        public long TotalBytes { get; private set; }
    }
}
