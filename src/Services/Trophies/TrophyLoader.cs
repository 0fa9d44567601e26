/*
 * Locates the player's trophy package, parses it in the console's language and joins it with saved
 * progress into a TrophyLoadResult. Candidates are tried in order: the app0 copy under the root,
 * then the copy inside a game folder, and finally the .ucp entry inside a .zar file, read through
 * the supplied delegate. I/O, format and access failures are reported through Message instead of
 * being thrown, and Package and Catalog stay null from the step that failed onward. On success,
 * Message carries whatever problem TrophyProgress reported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace AstroHybrid.App.Services.Trophies
{
    public sealed class TrophyLoadResult
    {
        public TrophyPackage Package { get; internal set; }
        public TrophyCatalog Catalog { get; internal set; }
        public string Message { get; internal set; }
        /// <summary>
        /// Records which path supplied the package; it stays empty when no source was found.
        /// </summary>
        public string PackageSource { get; internal set; } = "";
    }

    // The package is read from the player's own dump: the app0 copy first,
    // then the copy next to the selected game, then a selected .zar archive.
    public static class TrophyLoader
    {
        // Only the trophy set at service label zero is read.
        public const uint ServiceLabel = 0u;

        // Indexed by the console's system language setting.
        public static readonly string[] LanguageTags =
        {
            "ja-JP", "en-US", "fr-FR", "es-ES", "de-DE", "it-IT", "nl-NL", "pt-PT",
            "ru-RU", "ko-KR", "zh-Hant", "zh-Hans", "fi-FI", "sv-SE", "da-DK", "no-NO",
            "pl-PL", "pt-BR", "en-GB", "tr-TR", "es-419", "ar-AE", "fr-CA", "cs-CZ",
            "hu-HU", "el-GR", "ro-RO", "th-TH", "vi-VN", "id-ID", "uk-UA",
        };

        public static string LanguageTag(int consoleLanguage)
        {
            // Out-of-range settings fall back to en-US. For example, 18 gives en-GB, while -1 or
            // 31 give en-US.
            return consoleLanguage >= 0 && consoleLanguage < LanguageTags.Length ? LanguageTags[consoleLanguage] : "en-US";
        }

        public static string TrophyDirectory(string rootDirectory)
        {
            // Folder where the saved trophy progress is read from.
            return Path.Combine(rootDirectory, "Build", "RunHybrid", "_trophy");
        }

        public static TrophyLoadResult Load(string rootDirectory, string gamePath, int consoleLanguage, Func<string, string, byte[]> readArchiveEntry = null)
        {
            var result = new TrophyLoadResult();
            // With label 0 this gives sce_sys/trophy2/trophy00.ucp, because D2 pads the label to
            // two digits.
            string entryName = "sce_sys/trophy2/trophy" + ServiceLabel.ToString("D2", CultureInfo.InvariantCulture) + ".ucp";
            var candidates = new List<string>();
            // The on-disk candidates reuse only the file-name part of entryName.
            candidates.Add(Path.Combine(rootDirectory, "Build", "RunHybrid", "app0", "sce_sys", "trophy2", Path.GetFileName(entryName)));
            // Surrounding whitespace and quotes are stripped, so a pasted quoted path still
            // resolves.
            var sourcePath = (gamePath ?? "").Trim().Trim('"');
            // The same path is treated as a folder here and, further down, as an archive file;
            // each case has its own existence check.
            if (sourcePath.Length > 0 && Directory.Exists(sourcePath))
            {
                candidates.Add(Path.Combine(sourcePath, "sce_sys", "trophy2", Path.GetFileName(entryName)));
            }

            IUcpSource source = null;
            foreach (string candidate in candidates)
            {
                // The first candidate that exists wins, so the app0 copy shadows the one next to
                // the game.
                if (File.Exists(candidate))
                {
                    source = new FileUcpSource(candidate);
                    result.PackageSource = candidate;
                    break;
                }
            }

            string archiveProblem = null;
            // The archive is used only when no loose copy exists, a reader was supplied, and the
            // path is an existing file whose extension matches .zar in any case.
            if (source == null && readArchiveEntry != null && File.Exists(sourcePath) && string.Equals(Path.GetExtension(sourcePath), ".zar", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var bytes = readArchiveEntry(sourcePath, entryName);
                    // A null result leaves source null, which leads to the not-found message
                    // below.
                    if (bytes != null)
                    {
                        source = new MemoryUcpSource(bytes);
                        result.PackageSource = sourcePath;
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
                {
                    // Kept so the final message can tell an unreadable archive apart from a
                    // missing list.
                    archiveProblem = ex.Message;
                }
            }

            if (source == null)
            {
                result.Message = archiveProblem != null
                    ? "The game's trophy list could not be read from the selected archive (" + archiveProblem + ")."
                    : "No trophy list was found. Set up the game on the Installation page; the list comes from your own dump (sce_sys/trophy2).";
                return result;
            }

            try
            {
                // The language tag selects which localized texts the package loads.
                result.Package = TrophyPackage.Load(source, LanguageTag(consoleLanguage));
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
            {
                result.Message = "The game's trophy list could not be read (" + ex.Message + "). Your trophy progress is untouched.";
                return result;
            }

            // Progress is loaded only after the package has parsed; its Problem, which may be
            // null, becomes the result's message.
            var progress = TrophyProgress.Load(TrophyDirectory(rootDirectory), ServiceLabel);
            result.Catalog = TrophyCatalog.Build(result.Package, progress);
            result.Message = progress.Problem;
            return result;
        }
    }
}
