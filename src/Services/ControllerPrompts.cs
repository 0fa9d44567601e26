/*
 * Switches the game's controller button prompts between the shipped PlayStation look and an Xbox
 * look by writing generated files into a mods folder under the launcher root, and by removing them
 * again. Sync is the entry point. For Xbox it reads each game file, either loose under
 * Build/RunHybrid/app0 or through the supplied archive reader, checks it against a SHA-256 hash
 * from the embedded bundle, patches texture blocks or locale text, and writes the result through a
 * temporary file. For any other style it deletes only the generated files that still match the
 * JSON ledger in the mods folder, which holds the hash of every file written. The embedded bundle
 * is parsed once, on first use, and path checks reject escapes from mods, links and overlaps with
 * protected folders before anything is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AstroHybrid.App.Services
{
    /// <summary>
    /// Nothing is kept in memory between calls except the parsed bundle. Each Sync reads the ledger
    /// from disk, changes its own copy and writes it back, so the ledger file is the only state
    /// carried from one run to the next.
    /// </summary>
    internal static class ControllerPrompts
    {
        /// <summary>
        /// Style codes accepted by Sync. Only Xbox (1) writes files; 0 and any other value take the
        /// removal path.
        /// </summary>
        internal const int PlayStation = 0;
        internal const int Xbox = 1;
        internal const string PlayStationLabel = "PlayStation (Default)";
        internal const string XboxLabel = "Xbox";

        /// <summary>
        /// Name of the embedded binary resource that LoadBundle parses; a missing resource makes
        /// LoadBundle throw InvalidOperationException.
        /// </summary>
        private const string ResourceName = "AstroHybrid.App.Resources.controller-prompts.bin";
        /// <summary>
        /// Ledger file kept inside the mods folder. It maps each generated file's forward-slash
        /// relative name to the lowercase hex SHA-256 of the bytes that were written.
        /// </summary>
        private const string ManifestName = ".astrohybrid-controller-prompts.json";
        /// <summary>
        /// A texture game file must be exactly HeaderLength + PayloadLength = 131072 bytes. The
        /// first 64 KB are copied through unchanged and the second 64 KB are the tiled pixel
        /// payload.
        /// </summary>
        private const int HeaderLength = 65536;
        private const int PayloadLength = 65536;
        /// <summary>
        /// A payload holds 64 x 64 elements of 16 bytes each: 64 * 64 * 16 = 65536, which is
        /// exactly PayloadLength.
        /// </summary>
        private const int ElementBytes = 16;
        private const int BlockElements = 64;

        /// <summary>
        /// Lazy&lt;T&gt; built from a factory runs LoadBundle at most once, on the first read of
        /// Bundle, Assets or TextAssets. If parsing throws, Lazy caches that exception and rethrows
        /// it on every later access.
        /// </summary>
        private static readonly Lazy<PromptBundle> BuiltInBundle = new Lazy<PromptBundle>(LoadBundle);

        /// <summary>
        /// Full parsed bundle, holding both textures and locale texts; the first Sync overload uses
        /// it by default.
        /// </summary>
        internal static PromptBundle Bundle { get { return BuiltInBundle.Value; } }

        // The prompt textures only.
        internal static IReadOnlyList<PromptAsset> Assets { get { return BuiltInBundle.Value.Textures; } }

        // The locale strings only.
        internal static IReadOnlyList<TextAsset> TextAssets { get { return BuiltInBundle.Value.Texts; } }

        /// <summary>
        /// Syncs with the embedded bundle, so both textures and locale texts are processed.
        /// </summary>
        internal static SyncResult Sync(string rootDirectory, int style, Func<string, byte[]> archiveReader, IEnumerable<string> protectedPaths = null, Action<string> log = null)
        {
            return Sync(rootDirectory, style, archiveReader, Bundle, protectedPaths, log);
        }

        /// <summary>
        /// Wraps the given textures in a bundle with no text assets, so no locale file is written
        /// or counted in this call.
        /// </summary>
        internal static SyncResult Sync(string rootDirectory, int style, Func<string, byte[]> archiveReader, IReadOnlyList<PromptAsset> assets, IEnumerable<string> protectedPaths = null, Action<string> log = null)
        {
            return Sync(rootDirectory, style, archiveReader, new PromptBundle(assets, Array.Empty<TextAsset>()), protectedPaths, log);
        }

        /// <summary>
        /// Changes the mods folder to match style and returns counts and messages. When a folder
        /// check fails, Skipped is set to the number of planned items and nothing on disk changes.
        /// Per-file I/O, access and data errors are caught and counted, but an invalid root and any
        /// other exception propagate to the caller.
        /// </summary>
        internal static SyncResult Sync(string rootDirectory, int style, Func<string, byte[]> archiveReader, PromptBundle bundle, IEnumerable<string> protectedPaths = null, Action<string> log = null)
        {
            if (string.IsNullOrWhiteSpace(rootDirectory))
            {
                throw new ArgumentException("root directory is required", "rootDirectory");
            }

            SyncResult result = new SyncResult();
            // Both paths are made absolute so that IsWithin and SafeDestination compare normalized
            // full paths.
            string root = Path.GetFullPath(rootDirectory);
            string mods = Path.GetFullPath(Path.Combine(root, "mods"));
            // Text assets that share a relative name are variants of one file for different game
            // builds, so they count once. For example, 3 textures plus 2 variants of one locale
            // file give planned = 4.
            int planned = bundle.Textures.Count +
                bundle.Texts.Select(t => RelativeName(t.Name)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // Refuses to run when the resolved mods path is not inside the root folder.
            if (!IsWithin(root, mods))
            {
                result.Skipped = planned;
                Message(result, log, "controller prompts: refusing a mods folder outside the launcher folder");
                return result;
            }
            // Refuses to write when mods lies inside a protected folder or contains one.
            // IsProtected checks both directions.
            if (IsProtected(mods, protectedPaths))
            {
                result.Skipped = planned;
                Message(result, log, "controller prompts: the mods folder overlaps the game dump; not writing through it");
                return result;
            }
            // A mods folder that is a link is refused outright; IsUnsafeChain then only checks the
            // folders below it.
            if (Directory.Exists(mods) && IsReparsePoint(mods))
            {
                result.Skipped = planned;
                Message(result, log, "controller prompts: the mods folder is a link; not writing through it");
                return result;
            }

            string manifestPath = Path.Combine(mods, ManifestName);
            // An unreadable or malformed ledger comes back empty, so no existing file can be
            // claimed as generated in this run.
            Dictionary<string, string> manifest = ReadManifest(manifestPath);

            if (style == Xbox)
            {
                foreach (PromptAsset asset in bundle.Textures)
                {
                    ApplyTextureAsset(root, mods, asset, archiveReader, manifest, result, log);
                }
                // Variants are grouped by case-insensitive relative name; ApplyTextAssetGroup then
                // picks the variant whose hash matches the game file.
                foreach (IGrouping<string, TextAsset> group in bundle.Texts.GroupBy(t => RelativeName(t.Name), StringComparer.OrdinalIgnoreCase))
                {
                    ApplyTextAssetGroup(root, mods, group.ToList(), archiveReader, manifest, result, log);
                }
                // The ledger is written only when it holds entries. Entries that ApplyTextureAsset
                // or ApplyTextAssetGroup dropped through RemoveGenerated are saved only together
                // with others.
                if (manifest.Count > 0)
                {
                    WriteManifest(manifestPath, manifest);
                }
                // The summary message is added even when every asset was skipped, so callers
                // always get at least one message from the Xbox path.
                Message(result, log,
                    "controller prompts: Xbox (" + result.Applied + " icons, " + result.TextsApplied + " text)");
                return result;
            }

            // PlayStation is the shipped style: remove only the generated files
            // whose content still matches the hash recorded in the ledger.
            HashSet<string> sweptDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Iterates over a copy, because entries are removed from the dictionary inside the
            // loop and changing a Dictionary while enumerating it throws.
            foreach (KeyValuePair<string, string> entry in manifest.ToList())
            {
                // A ledger key that would resolve outside mods gives null and is skipped, so a
                // tampered ledger cannot direct a delete elsewhere.
                string destination = SafeDestination(mods, entry.Key);
                // Entries whose file is gone or has become a link stay in the ledger untouched.
                if (destination == null || !File.Exists(destination) || IsReparsePoint(destination))
                {
                    continue;
                }
                // A file edited since it was written, or one HashFile cannot read (null), does not
                // match its entry and is kept together with its entry.
                if (!string.Equals(HashFile(destination), entry.Value, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                try
                {
                    File.Delete(destination);
                    // Parents of deleted files are collected so that PruneEmptyDirectories only
                    // considers folders this sweep may have emptied.
                    string parent = Path.GetDirectoryName(destination);
                    if (!string.IsNullOrEmpty(parent))
                    {
                        sweptDirectories.Add(parent);
                    }
                    manifest.Remove(entry.Key);
                    result.Removed++;
                }
                catch (Exception ex)
                {
                    // A file that cannot be deleted keeps its ledger entry and is retried on the
                    // next sync; other exception types propagate.
                    if (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        Message(result, log, "controller prompts: could not remove " + entry.Key + ": " + ex.Message);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            // An empty ledger file is deleted rather than written, so a complete rollback leaves
            // no ledger behind.
            if (manifest.Count == 0)
            {
                DeleteManifest(manifestPath);
            }
            else
            {
                WriteManifest(manifestPath, manifest);
            }

            // Prune only directories this rollback emptied, then `mods` itself
            // once nothing is left in it.
            PruneEmptyDirectories(mods, sweptDirectories);
            try
            {
                // The mods folder is removed only once it has no entries at all; any user file, or
                // a ledger that could not be deleted, keeps it in place.
                if (Directory.Exists(mods) && Directory.GetFileSystemEntries(mods).Length == 0)
                {
                    Directory.Delete(mods);
                }
            }
            catch (Exception ex)
            {
                if (!(ex is IOException || ex is UnauthorizedAccessException))
                {
                    throw;
                }
            }

            // The plain style message appears only when nothing was removed; removal failures were
            // already reported inside the loop.
            if (result.Removed == 0)
            {
                Message(result, log, "controller prompts: PlayStation icons");
            }
            return result;
        }

        /// <summary>
        /// Produces one Xbox texture. The steps run in order: resolve a safe destination, reject
        /// linked paths, leave user files alone, load the game file, check its size and payload
        /// hash, patch the untiled payload, then write and record the new hash. Each refusal counts
        /// once in Skipped and returns.
        /// </summary>
        private static void ApplyTextureAsset(string root, string mods, PromptAsset asset,
            Func<string, byte[]> archiveReader, Dictionary<string, string> manifest,
            SyncResult result, Action<string> log)
        {
            string destination = SafeDestination(mods, asset.Name);
            if (destination == null)
            {
                result.Skipped++;
                Message(result, log, "controller prompts: unsafe resource path " + asset.Name);
                return;
            }
            string relative = RelativeName(asset.Name);
            if (IsUnsafeChain(mods, destination))
            {
                result.Skipped++;
                Message(result, log, "controller prompts: refusing a linked path for " + relative);
                return;
            }

            string recordedHash;
            // An existing destination is overwritten only when the ledger names it and its current
            // hash still equals the recorded one. For example, a file present but missing from the
            // ledger is counted as the user's file and kept.
            bool generated = manifest.TryGetValue(relative, out recordedHash);
            if (File.Exists(destination))
            {
                if (!generated || !string.Equals(HashFile(destination), recordedHash, StringComparison.OrdinalIgnoreCase))
                {
                    result.Skipped++;
                    Message(result, log, "controller prompts: kept the user's " + relative);
                    return;
                }
            }

            // ReadGameFile already counts and reports a missing or unreadable file, so this branch
            // only returns.
            byte[] game = ReadGameFile(root, asset.Name, archiveReader, relative, result, log);
            if (game == null)
            {
                return;
            }
            // A size mismatch also removes an earlier generated copy, so a stale Xbox texture is
            // not left next to an unexpected game file.
            if (game.Length != HeaderLength + PayloadLength)
            {
                result.Skipped++;
                RemoveGenerated(destination, relative, manifest, result, log);
                Message(result, log, "controller prompts: " + relative + " is not the expected game resource");
                return;
            }
            byte[] tiledPayload = new byte[PayloadLength];
            Buffer.BlockCopy(game, HeaderLength, tiledPayload, 0, PayloadLength);
            // The hash covers only the tiled payload, so differences in the 64 KB header do not
            // stop patching; the header is copied from the current game file.
            if (!SameHash(Sha256(tiledPayload), asset.PayloadHash))
            {
                // A different game version: its textures are not ours to overwrite.
                result.Skipped++;
                RemoveGenerated(destination, relative, manifest, result, log);
                Message(result, log, "controller prompts: " + relative + " does not match this build");
                return;
            }

            try
            {
                // Patches address elements in row-major linear order, so the payload is untiled
                // first and tiled again after patching.
                byte[] linear = Deswizzle(tiledPayload);
                foreach (PromptPatch patch in asset.Patches)
                {
                    // Block b covers bytes b*16 to b*16+15 of the linear buffer. LoadBundle limits
                    // b to 0..4095, so the highest block, 4095, ends exactly at 65536.
                    int offset = patch.Block * ElementBytes;
                    if (offset < 0 || offset + ElementBytes > linear.Length)
                    {
                        throw new InvalidDataException("patch block out of range");
                    }
                    Buffer.BlockCopy(patch.Data, 0, linear, offset, ElementBytes);
                }
                // The new file keeps the game's original header and carries the re-tiled, patched
                // payload, so it has the same 131072-byte layout.
                byte[] file = new byte[HeaderLength + tiledPayload.Length];
                Buffer.BlockCopy(game, 0, file, 0, HeaderLength);
                Buffer.BlockCopy(Swizzle(linear), 0, file, HeaderLength, PayloadLength);

                WriteAtomic(destination, file);
                // The hash of the exact bytes written becomes the ownership proof for later
                // overwrites and removals.
                manifest[relative] = HashBytes(file);
                result.Applied++;
            }
            catch (Exception ex)
            {
                // A failed write or a bad patch block leaves the ledger unchanged for this file
                // and counts it as skipped.
                if (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
                {
                    result.Skipped++;
                    Message(result, log, "controller prompts: " + relative + ": " + ex.Message);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Applies find/replace rules inside &lt;language&gt; blocks and &lt;tag&gt; elements of an
        /// XML string, using plain text search rather than an XML parser. Only the first exact
        /// "&lt;lang&gt;" and the first "&lt;tag&gt;" in that block are used, so opening tags with
        /// attributes are not found. Any missing block, tag or Find text throws
        /// InvalidDataException. Example: "&lt;en&gt;&lt;a&gt;Press X&lt;/a&gt;&lt;/en&gt;" with
        /// rule en/a, Find "X", Replace "A" gives "&lt;en&gt;&lt;a&gt;Press
        /// A&lt;/a&gt;&lt;/en&gt;".
        /// </summary>
        internal static string ApplyTextRules(string xml, IReadOnlyList<TextRule> rules)
        {
            StringBuilder builder = new StringBuilder(xml);
            foreach (IGrouping<string, TextRule> language in rules.GroupBy(r => r.Language))
            {
                string open = "<" + language.Key + ">";
                string close = "</" + language.Key + ">";
                // The builder is read again for each language because earlier replacements may
                // have shifted positions in the text.
                string source = builder.ToString();
                int blockStart = source.IndexOf(open, StringComparison.Ordinal);
                if (blockStart < 0)
                {
                    throw new InvalidDataException("language block missing: " + language.Key);
                }
                // The block runs from "<lang>" up to, but not including, the first "</lang>" after
                // it. In the example, the block is "<en><a>Press X</a>".
                int blockEnd = source.IndexOf(close, blockStart + open.Length, StringComparison.Ordinal);
                if (blockEnd < 0)
                {
                    throw new InvalidDataException("unclosed language block: " + language.Key);
                }
                string block = source.Substring(blockStart, blockEnd - blockStart);
                foreach (IGrouping<string, TextRule> tag in language.GroupBy(r => r.Tag))
                {
                    string tagOpen = "<" + tag.Key + ">";
                    string tagClose = "</" + tag.Key + ">";
                    int tagStart = block.IndexOf(tagOpen, StringComparison.Ordinal);
                    if (tagStart < 0)
                    {
                        throw new InvalidDataException("tag missing: " + language.Key + "/" + tag.Key);
                    }
                    int contentStart = tagStart + tagOpen.Length;
                    // In the example, "<a>" starts at 4, so contentStart is 7; "</a>" is found at
                    // 14, so content is "Press X".
                    int contentEnd = block.IndexOf(tagClose, contentStart, StringComparison.Ordinal);
                    if (contentEnd < 0)
                    {
                        throw new InvalidDataException("unclosed tag: " + language.Key + "/" + tag.Key);
                    }
                    string content = block.Substring(contentStart, contentEnd - contentStart);
                    // Rules for one tag run in bundle order, and each one replaces every
                    // occurrence. A later rule is checked against text that earlier rules already
                    // changed.
                    foreach (TextRule rule in tag)
                    {
                        if (!content.Contains(rule.Find))
                        {
                            throw new InvalidDataException("expected text not found in " + language.Key + "/" + tag.Key);
                        }
                        content = content.Replace(rule.Find, rule.Replace);
                    }
                    // The changed content is put back into the local block copy, so later tags in
                    // the same language are searched in the updated block.
                    block = block.Substring(0, contentStart) + content + block.Substring(contentEnd);
                }
                // The old block length is removed before the new block is inserted, because the
                // replacement can be longer or shorter.
                builder.Remove(blockStart, blockEnd - blockStart);
                builder.Insert(blockStart, block);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Produces one Xbox locale file from the variants that share its relative name, using the
        /// same destination, link and ownership checks as textures. The game file's SHA-256 chooses
        /// the variant, and that variant's rules are applied to the decoded text. The result is
        /// re-encoded, written through a temporary file and recorded in the ledger.
        /// </summary>
        private static void ApplyTextAssetGroup(string root, string mods, IReadOnlyList<TextAsset> variants,
            Func<string, byte[]> archiveReader, Dictionary<string, string> manifest,
            SyncResult result, Action<string> log)
        {
            if (variants.Count == 0)
            {
                return;
            }
            // All variants in a group share one relative name, so the first one's name locates
            // both the destination and the game file.
            string name = variants[0].Name;
            string destination = SafeDestination(mods, name);
            if (destination == null)
            {
                result.Skipped++;
                Message(result, log, "controller prompts: unsafe text path " + name);
                return;
            }
            string relative = RelativeName(name);
            if (IsUnsafeChain(mods, destination))
            {
                result.Skipped++;
                Message(result, log, "controller prompts: refusing a linked path for " + relative);
                return;
            }

            string recordedHash;
            bool generated = manifest.TryGetValue(relative, out recordedHash);
            if (File.Exists(destination))
            {
                if (!generated || !string.Equals(HashFile(destination), recordedHash, StringComparison.OrdinalIgnoreCase))
                {
                    result.Skipped++;
                    Message(result, log, "controller prompts: kept the user's " + relative);
                    return;
                }
            }

            byte[] game = ReadGameFile(root, name, archiveReader, relative, result, log);
            if (game == null)
            {
                return;
            }
            // The hash covers the whole file, including any byte-order mark, so it must match a
            // variant's FileHash byte for byte.
            byte[] sourceHash = Sha256(game);
            // When no variant matches, the game build is not one the bundle knows. The file is
            // skipped, and any earlier generated copy is removed through RemoveGenerated.
            TextAsset actual = variants.FirstOrDefault(v => SameHash(sourceHash, v.FileHash));
            if (actual == null)
            {
                result.Skipped++;
                RemoveGenerated(destination, relative, manifest, result, log);
                Message(result, log, "controller prompts: " + relative + " does not match any verified build (" + HashBytes(game).Substring(0, 12) + ")");
                return;
            }

            try
            {
                // A UTF-8 byte-order mark is removed before decoding and written back in front
                // afterwards. GetBytes does not emit it, so without this step the output would
                // lose the game file's leading EF BB BF bytes.
                bool hasBom = game.Length >= 3 && game[0] == 0xEF && game[1] == 0xBB && game[2] == 0xBF;
                UTF8Encoding utf8 = new UTF8Encoding(hasBom);
                string text = ApplyTextRules(utf8.GetString(game, hasBom ? 3 : 0, game.Length - (hasBom ? 3 : 0)), actual.Rules);
                byte[] file = utf8.GetBytes(text);
                if (hasBom)
                {
                    byte[] prefixed = new byte[file.Length + 3];
                    prefixed[0] = 0xEF;
                    prefixed[1] = 0xBB;
                    prefixed[2] = 0xBF;
                    Buffer.BlockCopy(file, 0, prefixed, 3, file.Length);
                    file = prefixed;
                }
                WriteAtomic(destination, file);
                // The recorded hash covers the output including the restored mark, matching what
                // HashFile will read from disk later.
                manifest[relative] = HashBytes(file);
                result.TextsApplied++;
                Message(result, log, "controller prompts: " + relative + " patched (" +
                    HashBytes(game).Substring(0, 12) + ", " + actual.Rules.Count + " rules)");
            }
            catch (Exception ex)
            {
                if (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
                {
                    result.Skipped++;
                    Message(result, log, "controller prompts: " + relative + ": " + ex.Message);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the original game file, preferring a loose copy under Build/RunHybrid/app0 and
        /// falling back to archiveReader with the forward-slash asset name. A null result has
        /// already been counted in Skipped and reported. I/O and access errors, including ones
        /// thrown by archiveReader, are counted too; other exceptions propagate.
        /// </summary>
        private static byte[] ReadGameFile(string root, string assetName, Func<string, byte[]> archiveReader,
            string relative, SyncResult result, Action<string> log)
        {
            try
            {
                string physical = Path.Combine(root, "Build", "RunHybrid", "app0", assetName.Replace('/', Path.DirectorySeparatorChar));
                // With no loose file and no archiveReader, the result is null and the asset counts
                // as not available.
                byte[] game = File.Exists(physical) ? File.ReadAllBytes(physical) : archiveReader == null ? null : archiveReader(assetName);
                if (game == null)
                {
                    result.Skipped++;
                    Message(result, log, "controller prompts: " + relative + " is not available");
                }
                return game;
            }
            catch (Exception ex)
            {
                if (ex is IOException || ex is UnauthorizedAccessException)
                {
                    result.Skipped++;
                    Message(result, log, "controller prompts: cannot read " + relative + ": " + ex.Message);
                    return null;
                }
                throw;
            }
        }

        /// <summary>
        /// Deletes an earlier generated copy only while it still hashes to its ledger entry. An
        /// edited copy is kept and its entry dropped, so from then on it is treated as the user's
        /// file. With no entry, a missing, linked or unreadable file, nothing changes.
        /// </summary>
        private static void RemoveGenerated(string destination, string relative, Dictionary<string, string> manifest,
            SyncResult result, Action<string> log)
        {
            string recordedHash;
            if (!manifest.TryGetValue(relative, out recordedHash))
            {
                return;
            }
            if (!File.Exists(destination) || IsReparsePoint(destination))
            {
                return;
            }
            string hash = HashFile(destination);
            if (hash == null)
            {
                return;
            }
            if (!string.Equals(hash, recordedHash, StringComparison.OrdinalIgnoreCase))
            {
                manifest.Remove(relative);
                return;
            }
            try
            {
                // This deletion increments none of the result counters; only the message records
                // it, and Removed counts only the PlayStation sweep.
                File.Delete(destination);
                manifest.Remove(relative);
                Message(result, log, "controller prompts: removed a stale " + relative);
            }
            catch (Exception ex)
            {
                if (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Not fatal: the next style change retries the removal.
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Every message is stored in the result and, when a log callback is given, also passed to
        /// it straight away.
        /// </summary>
        private static void Message(SyncResult result, Action<string> log, string text)
        {
            result.Messages.Add(text);
            if (log != null)
            {
                log(text);
            }
        }

        /// <summary>
        /// Ordinal, case-insensitive text check on full paths. A trailing separator is added to the
        /// prefix, so for root "C:\app", "C:\app\mods" is within but "C:\app2" is not; the root
        /// itself also counts as within.
        /// </summary>
        private static bool IsWithin(string root, string path)
        {
            string prefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when any usable protected path contains mods or lies inside it. Blank entries and
        /// ones GetFullPath rejects are ignored, and a null list protects nothing.
        /// </summary>
        private static bool IsProtected(string mods, IEnumerable<string> protectedPaths)
        {
            if (protectedPaths == null)
            {
                return false;
            }
            foreach (string candidate in protectedPaths)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }
                string full;
                try
                {
                    full = Path.GetFullPath(candidate);
                }
                catch (Exception ex)
                {
                    if (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
                    {
                        continue;
                    }
                    throw;
                }
                if (IsWithin(full, mods) || IsWithin(mods, full))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Turns backslashes into forward slashes, so ledger keys and group keys have one spelling
        /// whatever separator the bundle used.
        /// </summary>
        private static string RelativeName(string name)
        {
            return name.Replace('\\', '/');
        }

        private static string SafeDestination(string modsRoot, string relative)
        {
            string normalized = RelativeName(relative);
            string[] parts = normalized.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts.Any(p => p == "." || p == ".."))
            {
                return null;
            }
            if (Path.IsPathRooted(normalized) || normalized.IndexOf(':') >= 0)
            {
                return null;
            }
            string destination = Path.GetFullPath(Path.Combine(modsRoot, normalized.Replace('/', Path.DirectorySeparatorChar)));
            if (!IsWithin(modsRoot, destination) || string.Equals(destination, modsRoot, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return destination;
        }

        /// <summary>
        /// Any failure to read attributes, for example on a missing or inaccessible path, counts as
        /// a link. Callers therefore refuse paths they cannot inspect.
        /// </summary>
        private static bool IsReparsePoint(string path)
        {
            try
            {
                return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Walks up from the destination's parent folder to just below mods, returning true at the
        /// first existing folder that is a link. Folders that do not exist yet are passed over,
        /// because WriteAtomic will create them. Finally the destination itself is checked when it
        /// exists. The mods folder is not checked here; Sync checks it once.
        /// </summary>
        private static bool IsUnsafeChain(string modsRoot, string destination)
        {
            string folder = Path.GetDirectoryName(destination);
            while (!string.IsNullOrEmpty(folder)
                && IsWithin(modsRoot, folder)
                && !string.Equals(folder, modsRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                if (Directory.Exists(folder))
                {
                    if (IsReparsePoint(folder))
                    {
                        return true;
                    }
                    folder = Path.GetDirectoryName(folder);
                }
                else
                {
                    folder = Path.GetDirectoryName(folder);
                }
            }
            return File.Exists(destination) && IsReparsePoint(destination);
        }

        /// <summary>
        /// Writes the content to destination + ".tmp" first. An existing target is swapped in with
        /// File.Replace, with no backup and metadata errors ignored; a new file is moved into
        /// place. Missing parent folders are created first.
        /// </summary>
        private static void WriteAtomic(string destination, byte[] content)
        {
            string folder = Path.GetDirectoryName(destination);
            if (string.IsNullOrEmpty(folder))
            {
                throw new IOException("no destination folder");
            }
            Directory.CreateDirectory(folder);
            string temp = destination + ".tmp";
            File.WriteAllBytes(temp, content);
            if (File.Exists(destination))
            {
                File.Replace(temp, destination, null, true);
            }
            else
            {
                File.Move(temp, destination);
            }
        }

        /// <summary>
        /// For each folder from the sweep, deletes it and then its parents while each one is empty,
        /// stopping below modsRoot. A climb ends at the first folder that is missing, not empty,
        /// outside modsRoot, or cannot be deleted because of an I/O or access error.
        /// </summary>
        private static void PruneEmptyDirectories(string modsRoot, IEnumerable<string> directories)
        {
            string stop = modsRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            foreach (string directory in directories)
            {
                string current = directory;
                while (!string.IsNullOrEmpty(current)
                    && !string.Equals(current, stop, StringComparison.OrdinalIgnoreCase)
                    && IsWithin(stop, current))
                {
                    try
                    {
                        if (!Directory.Exists(current) || Directory.GetFileSystemEntries(current).Length != 0)
                        {
                            break;
                        }
                        Directory.Delete(current);
                    }
                    catch (Exception ex)
                    {
                        if (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            break;
                        }
                        throw;
                    }
                    current = Path.GetDirectoryName(current);
                }
            }
        }

        /// <summary>
        /// Reads the ledger's "files" object into a case-insensitive map of relative name to hash,
        /// keeping only string values. A missing file, a missing or non-object "files", or
        /// unreadable JSON all give an empty map.
        /// </summary>
        private static Dictionary<string, string> ReadManifest(string path)
        {
            Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(path))
                {
                    return files;
                }
                using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(path)))
                {
                    JsonElement filesObject;
                    if (!document.RootElement.TryGetProperty("files", out filesObject) || filesObject.ValueKind != JsonValueKind.Object)
                    {
                        return files;
                    }
                    foreach (JsonProperty property in filesObject.EnumerateObject())
                    {
                        if (property.Value.ValueKind == JsonValueKind.String)
                        {
                            files[property.Name] = property.Value.GetString() ?? "";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
                {
                    // Unreadable manifest: forget what was ours so the next
                    // style change does not delete a user's file it cannot prove.
                    files.Clear();
                }
                else
                {
                    throw;
                }
            }
            return files;
        }

        /// <summary>
        /// Saves the ledger as indented JSON with schema 1, or deletes the ledger file when the map
        /// is empty. Unlike the other helpers here, it lets write errors propagate to the caller.
        /// </summary>
        private static void WriteManifest(string path, Dictionary<string, string> files)
        {
            if (files.Count == 0)
            {
                DeleteManifest(path);
                return;
            }
            string json = JsonSerializer.Serialize(new { schema = 1, files }, new JsonSerializerOptions { WriteIndented = true });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            File.WriteAllText(temp, json);
            // File.Move without an overwrite flag throws when the target exists, so the old ledger
            // is deleted first.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(temp, path);
        }

        /// <summary>
        /// Deletes the ledger when it exists; I/O and access errors are ignored, and other
        /// exceptions propagate.
        /// </summary>
        private static void DeleteManifest(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                if (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // The entries were already removed; leaving the ledger costs nothing.
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Null when the file cannot be read (locked by another program or denied). Null matches
        /// no ledger hash, so such a file is neither overwritten nor removed this run.
        /// </summary>
        private static string HashFile(string path)
        {
            try
            {
                using (FileStream stream = File.OpenRead(path))
                using (SHA256 sha256 = SHA256.Create())
                {
                    return Hex(sha256.ComputeHash(stream));
                }
            }
            catch (Exception ex)
            {
                if (ex is IOException || ex is UnauthorizedAccessException)
                {
                    return null;
                }
                throw;
            }
        }

        private static string HashBytes(byte[] data)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return Hex(sha256.ComputeHash(data));
            }
        }

        /// <summary>
        /// Lowercase hex, two characters per byte, so a SHA-256 hash becomes 64 characters. Ledger
        /// comparisons ignore case anyway.
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder(bytes.Length * 2);
            foreach (byte value in bytes)
            {
                builder.Append(value.ToString("x2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Arrays of different lengths never match. Otherwise every byte is examined and the
        /// differences are combined with OR, so the loop does not stop at the first mismatch.
        /// </summary>
        private static bool SameHash(byte[] left, byte[] right)
        {
            if (left.Length != right.Length)
            {
                return false;
            }
            int difference = 0;
            for (int i = 0; i < left.Length; i++)
            {
                difference |= left[i] ^ right[i];
            }
            return difference == 0;
        }

        private static byte[] Sha256(byte[] data)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(data);
            }
        }

        /// <summary>
        /// Converts one 64 x 64-element tile into row-major order, where element (x, y) lands at
        /// (y*64 + x)*16. With both block counts at 1, the block term of the source offset is
        /// always 0, so only Thin64KOffset places each element. The input must be at least 65536
        /// bytes.
        /// </summary>
        internal static byte[] Deswizzle(byte[] tiled)
        {
            const int widthInBlocks = 1;
            const int heightInBlocks = 1;
            byte[] linear = new byte[BlockElements * heightInBlocks * BlockElements * ElementBytes];
            for (int y = 0; y < heightInBlocks * BlockElements; y++)
            {
                for (int x = 0; x < widthInBlocks * BlockElements; x++)
                {
                    int source = ((x / BlockElements) + widthInBlocks * (y / BlockElements)) * 65536
                        + Thin64KOffset(x % BlockElements, y % BlockElements);
                    int destination = (y * widthInBlocks * BlockElements + x) * ElementBytes;
                    if (source + ElementBytes > tiled.Length)
                    {
                        throw new InvalidDataException("texture is smaller than its tile layout");
                    }
                    Buffer.BlockCopy(tiled, source, linear, destination, ElementBytes);
                }
            }
            return linear;
        }

        internal static byte[] Swizzle(byte[] linear)
        {
            const int widthInBlocks = 1;
            const int heightInBlocks = 1;
            // (1 + 63) / 64 = 1, so the tiled output is exactly one 65536-byte tile, the inverse
            // of Deswizzle.
            byte[] tiled = new byte[widthInBlocks * ((heightInBlocks + BlockElements - 1) / BlockElements) * 65536];
            for (int y = 0; y < heightInBlocks * BlockElements; y++)
            {
                for (int x = 0; x < widthInBlocks * BlockElements; x++)
                {
                    int destination = ((x / BlockElements) + widthInBlocks * (y / BlockElements)) * 65536
                        + Thin64KOffset(x % BlockElements, y % BlockElements);
                    int source = (y * widthInBlocks * BlockElements + x) * ElementBytes;
                    if (destination + ElementBytes > tiled.Length || source + ElementBytes > linear.Length)
                    {
                        throw new InvalidDataException("texture is larger than its tile layout");
                    }
                    Buffer.BlockCopy(linear, source, tiled, destination, ElementBytes);
                }
            }
            return tiled;
        }

        // Byte offset of an element within a 64x64-element, 64 KB tile.
        private static int Thin64KOffset(int x, int y)
        {
            // Bits of x and y are spread into the offset. For example, (x=1, y=0) gives 64 from
            // the first term, and (x=0, y=1) gives 16 from (1<<4)&0x30; every offset is a multiple
            // of 16.
            return ((x << 6) & 0xC0) ^ ((x << 7) & 0x200)
                ^ ((x << 8) & 0x800) ^ ((x << 9) & 0x2000)
                ^ ((x << 10) & 0x8000) ^ ((y << 4) & 0x30)
                ^ ((y << 6) & 0x100) ^ ((y << 7) & 0x400)
                ^ ((y << 8) & 0x1000) ^ ((y << 9) & 0x4000);
        }

        /// <summary>
        /// Reads a string as a 16-bit length followed by that many UTF-8 bytes. A length of 0 or
        /// more than 1024 throws InvalidDataException.
        /// </summary>
        private static string ReadUtf8(BinaryReader reader)
        {
            ushort length = reader.ReadUInt16();
            if (length == 0 || length > 1024)
            {
                throw new InvalidDataException("controller prompt string is invalid");
            }
            return Encoding.UTF8.GetString(reader.ReadBytes(length));
        }

        /// <summary>
        /// Parses the embedded bundle. Multi-byte values are little-endian, as BinaryReader reads
        /// them. Any deviation from the expected layout throws InvalidDataException, which the Lazy
        /// field then rethrows on every access.
        /// </summary>
        private static PromptBundle LoadBundle()
        {
            using (Stream stream = typeof(ControllerPrompts).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException("controller prompt data is missing"))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                // The first four bytes must be the ASCII letters A, H, C, P.
                byte[] magic = reader.ReadBytes(4);
                if (magic.Length != 4 || magic[0] != (byte)'A' || magic[1] != (byte)'H' || magic[2] != (byte)'C' || magic[3] != (byte)'P')
                {
                    throw new InvalidDataException("controller prompt data has a wrong signature");
                }
                // Version 1 has only textures; version 2 adds a text table after them.
                uint version = reader.ReadUInt32();
                if (version != 1 && version != 2)
                {
                    throw new InvalidDataException("controller prompt data has an unsupported version");
                }
                // Each texture entry holds a name, a length byte that must be 32, a 32-byte
                // payload hash, then a patch table.
                uint count = reader.ReadUInt32();
                if (count > 512)
                {
                    throw new InvalidDataException("controller prompt data is unreasonably large");
                }
                List<PromptAsset> textures = new List<PromptAsset>((int)count);
                for (int i = 0; i < count; i++)
                {
                    string name = ReadUtf8(reader);
                    if (reader.ReadByte() != 32)
                    {
                        throw new InvalidDataException("controller prompt hash is invalid");
                    }
                    byte[] payloadHash = reader.ReadBytes(32);
                    uint patchCount = reader.ReadUInt32();
                    if (patchCount > 20000)
                    {
                        throw new InvalidDataException("controller prompt patch table is invalid");
                    }
                    List<PromptPatch> patches = new List<PromptPatch>((int)patchCount);
                    HashSet<int> seen = new HashSet<int>();
                    for (int p = 0; p < patchCount; p++)
                    {
                        int block = reader.ReadInt32();
                        // Blocks must be unique and within 0..4095, so a table can hold at most
                        // 4096 patches even though the count limit is 20000. Each block is
                        // followed by 16 bytes of element data.
                        if (block < 0 || block >= BlockElements * BlockElements || !seen.Add(block))
                        {
                            throw new InvalidDataException("controller prompt patch block is invalid: " + name);
                        }
                        patches.Add(new PromptPatch(block, reader.ReadBytes(ElementBytes)));
                    }
                    textures.Add(new PromptAsset(name, payloadHash, patches));
                }
                List<TextAsset> texts = new List<TextAsset>();
                // Each text entry holds a name, a length byte that must be 32, a 32-byte
                // whole-file hash, then up to 4096 rules of four strings each: language, tag,
                // find, replace.
                if (version >= 2)
                {
                    uint textCount = reader.ReadUInt32();
                    if (textCount > 64)
                    {
                        throw new InvalidDataException("controller prompt text table is invalid");
                    }
                    for (int t = 0; t < textCount; t++)
                    {
                        string textName = ReadUtf8(reader);
                        if (reader.ReadByte() != 32)
                        {
                            throw new InvalidDataException("controller prompt text hash is invalid");
                        }
                        byte[] fileHash = reader.ReadBytes(32);
                        uint ruleCount = reader.ReadUInt32();
                        if (ruleCount > 4096)
                        {
                            throw new InvalidDataException("controller prompt text rules are invalid");
                        }
                        List<TextRule> rules = new List<TextRule>((int)ruleCount);
                        for (int r = 0; r < ruleCount; r++)
                        {
                            string language = ReadUtf8(reader);
                            string tag = ReadUtf8(reader);
                            string find = ReadUtf8(reader);
                            string replace = ReadUtf8(reader);
                            rules.Add(new TextRule(language, tag, find, replace));
                        }
                        texts.Add(new TextAsset(textName, fileHash, rules));
                    }
                }
                return new PromptBundle(textures, texts);
            }
        }

        /// <summary>
        /// One replacement element: Block is the row-major element index y*64 + x in the untiled
        /// payload, and Data holds the 16 bytes written there.
        /// </summary>
        internal sealed class PromptPatch
        {
            public PromptPatch(int block, byte[] data)
            {
                Block = block;
                Data = data;
            }

            public int Block { get; }
            public byte[] Data { get; }
        }

        /// <summary>
        /// One texture: the game-relative Name, the SHA-256 of the tiled payload the patches were
        /// made for, and the patches to apply.
        /// </summary>
        internal sealed class PromptAsset
        {
            public PromptAsset(string name, byte[] payloadHash, IReadOnlyList<PromptPatch> patches)
            {
                Name = name;
                PayloadHash = payloadHash;
                Patches = patches;
            }

            public string Name { get; }
            public byte[] PayloadHash { get; }
            public IReadOnlyList<PromptPatch> Patches { get; }
        }

        /// <summary>
        /// One replacement inside the &lt;Language&gt; block and &lt;Tag&gt; element of a locale
        /// file; ApplyTextRules replaces every occurrence of Find with Replace.
        /// </summary>
        internal sealed class TextRule
        {
            public TextRule(string language, string tag, string find, string replace)
            {
                Language = language;
                Tag = tag;
                Find = find;
                Replace = replace;
            }

            public string Language { get; }
            public string Tag { get; }
            public string Find { get; }
            public string Replace { get; }
        }

        /// <summary>
        /// One locale-file variant: FileHash is the SHA-256 of the whole game file this variant's
        /// rules were made for.
        /// </summary>
        internal sealed class TextAsset
        {
            public TextAsset(string name, byte[] fileHash, IReadOnlyList<TextRule> rules)
            {
                Name = name;
                FileHash = fileHash;
                Rules = rules;
            }

            public string Name { get; }
            public byte[] FileHash { get; }
            public IReadOnlyList<TextRule> Rules { get; }
        }

        internal sealed class PromptBundle
        {
            public PromptBundle(IReadOnlyList<PromptAsset> textures, IReadOnlyList<TextAsset> texts)
            {
                Textures = textures;
                Texts = texts;
            }

            public IReadOnlyList<PromptAsset> Textures { get; }
            public IReadOnlyList<TextAsset> Texts { get; }
        }

        /// <summary>
        /// Outcome of one Sync call. Applied counts textures written, TextsApplied counts locale
        /// files written, Removed counts files deleted by the PlayStation sweep, and Skipped counts
        /// refused or failed items.
        /// </summary>
        internal sealed class SyncResult
        {
            public int Applied { get; set; }
            public int TextsApplied { get; set; }
            public int Removed { get; set; }
            public int Skipped { get; set; }
            public List<string> Messages { get; } = new List<string>();
        }
    }
}
