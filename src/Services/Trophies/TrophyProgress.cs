/*
 * Reads one user's trophy unlocks and statistics from text files named <id>_<serviceLabel>.txt and
 * <id>_<serviceLabel>.stats.txt. Load prefers the DefaultUserId file and otherwise takes the most
 * recently written one. It parses both files through ReadPairs and, when reading fails with an
 * I/O, access or data error, returns empty maps with Problem set instead of throwing. ReadShared
 * opens the files with sharing and retries briefly, so a writer holding them only delays the read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace AstroHybrid.App.Services.Trophies;

public sealed class TrophyProgress
{
    public int? UserId { get; private set; }
    public string Problem { get; private set; }
    public const int DefaultUserId = 0x1000_0000;
    public IReadOnlyDictionary<int, ulong> Unlocks { get; private set; } = new Dictionary<int, ulong>();
    public IReadOnlyDictionary<ulong, ulong> Stats { get; private set; } = new Dictionary<ulong, ulong>();

    public static TrophyProgress Load(string trophyDirectory, uint serviceLabel)
    {
        var progress = new TrophyProgress();
        if (!Directory.Exists(trophyDirectory))
            return progress;
        // With serviceLabel 3 the suffix is "_3.txt", which does not match "5_3.stats.txt", so
        // stats files are never taken as records.
        string suffix = "_" + serviceLabel.ToString(CultureInfo.InvariantCulture) + ".txt";
        var records = new List<(int Id, string Path, DateTime Modified)>();
        foreach (string path in Directory.GetFiles(trophyDirectory, "*" + suffix))
        {
            string name = Path.GetFileName(path);
            // Directory.GetFiles pattern matching is not ordinal on every platform, so the suffix
            // is checked again exactly.
            if (!name.EndsWith(suffix, StringComparison.Ordinal)) continue;
            // The prefix must parse as an int, and a sign is allowed. A file like "abc_3.txt" is
            // skipped.
            if (int.TryParse(name.Substring(0, name.Length - suffix.Length),
                NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int id))
                records.Add((id, path, File.GetLastWriteTimeUtc(path)));
        }
        if (records.Count == 0)
            return progress;
        // The tuple default has a null Path, which marks that no DefaultUserId record was found.
        var record = records.FirstOrDefault(r => r.Id == DefaultUserId);
        if (record.Path == null)
            record = records.OrderByDescending(r => r.Modified).First();
        progress.UserId = record.Id;
        try
        {
            // Unlock keys must be plain digits; ReadPairs turns any parse failure into
            // InvalidDataException.
            progress.Unlocks = ReadPairs(record.Path, s => int.Parse(s, NumberStyles.None, CultureInfo.InvariantCulture));
            string stats = Path.Combine(
                trophyDirectory,
                record.Id.ToString(CultureInfo.InvariantCulture) + "_" + serviceLabel.ToString(CultureInfo.InvariantCulture) + ".stats.txt");
            if (File.Exists(stats))
                progress.Stats = ReadPairs(stats, s => ulong.Parse(s, NumberStyles.None, CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            progress.Problem = "Trophy progress could not be read right now (" + ex.Message + "). It is unchanged; try Refresh.";
            // Partial results are discarded so callers never see unlocks without matching stats.
            progress.Unlocks = new Dictionary<int, ulong>();
            progress.Stats = new Dictionary<ulong, ulong>();
        }
        return progress;
    }

    /// <summary>
    /// The tick counts microseconds since 0001-01-01 UTC, so multiplying by 10 gives DateTime
    /// ticks. Zero, and values too large for DateTime, give null.
    /// </summary>
    public static DateTime? TickToLocalTime(ulong tick)
        => tick != 0 && tick <= (ulong)(DateTime.MaxValue.Ticks / 10)
            ? new DateTime((long)tick * 10, DateTimeKind.Utc).ToLocalTime()
            : null;

    /// <summary>
    /// Each non-empty line is "&lt;key&gt; &lt;value&gt;", split at the first space, and a trailing
    /// CR is ignored. For example, "12 638000" gives key 12 and value 638000. A leading space, a
    /// second space before the value, or a repeated key makes the whole file fail with its 1-based
    /// line number.
    /// </summary>
    internal static Dictionary<TKey, ulong> ReadPairs<TKey>(string path, Func<string, TKey> parseKey)
    {
        string content = ReadShared(path);
        var values = new Dictionary<TKey, ulong>();
        int lineNumber = 0;
        foreach (string rawLine in content.Split('\n'))
        {
            lineNumber++;
            string line = rawLine.TrimEnd('\r');
            if (line.Length == 0) continue;
            int separator = line.IndexOf(' ');
            try
            {
                if (separator <= 0) throw new FormatException();
                var key = parseKey(line.Substring(0, separator));
                ulong value = ulong.Parse(line.Substring(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture);
                if (values.ContainsKey(key)) throw new FormatException();
                values[key] = value;
            }
            catch (Exception ex) when (ex is FormatException or OverflowException)
            {
                throw new InvalidDataException(Path.GetFileName(path) + " line " + lineNumber + " is malformed");
            }
        }
        return values;
    }

    /// <summary>
    /// Makes up to seven attempts 25 ms apart. The last I/O or access error propagates. The 1 MiB
    /// size error is not retried, because InvalidDataException is not an IOException.
    /// </summary>
    private static string ReadShared(string path)
    {
        for (int attempt = 0; ; attempt++)
            try
            {
                using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                if (stream.Length > 1024 * 1024)
                    throw new InvalidDataException(Path.GetFileName(path) + " is too large");
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < 6)
            {
                Thread.Sleep(25);
            }
    }
}
