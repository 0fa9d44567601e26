/*
 * Writes a copy of the game executable, beside the source and named with a -Fixed1080p or -Fixed4K
 * suffix, in which fixed byte patterns are replaced by same-length bytes. Each Site pairs a
 * signature with its replacement and the exact number of times it must occur. FindSites scans the
 * whole source in chunks and fails unless every site is found exactly that many times. Only then
 * does CreateVariant copy the file to a temporary path, overwrite each match and move the result
 * into place, so a failed search creates no file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AstroHybrid.App.Services;

/// <summary>Copies the game executable with one of its internal display descriptors.</summary>
/// <remarks>The source executable is never modified.</remarks>
internal static class RenderResolutionPatcher
{
    private static readonly Site[] Fixed1080pSites = InternalSizeSites(1920, 1080);
    /// <summary>
    /// A single site replaced with a fixed byte string rather than written dimensions; the scaled
    /// 4K mode combines it with InternalSizeSites.
    /// </summary>
    private static readonly Site[] Fixed4KSites = [new Site("render tier selection", "80B8D58A30000074108B80B093300039C80F846FFDFFFFEB0E8B83F023000039C8", "80B8D58A300000EB108B80B093300039C80F846FFDFFFFEB0EB8040000009039C8")];

    /// <summary>
    /// Count is how many times the signature must appear in the executable; more or fewer makes the
    /// mode unsupported.
    /// </summary>
    private sealed class Site
    {
        internal readonly string Name;
        internal readonly byte[] Signature;
        internal readonly byte[] Replacement;
        internal readonly int Count;

        /// <summary>
        /// Builds the replacement by copying the signature and writing width and height as 4-byte
        /// little-endian integers at each listed byte offset, so the replacement always has the
        /// signature's length.
        /// </summary>
        internal Site(string name, string hex, int count, int width, int height, int[] widths, int[] heights)
        {
            Name = name;
            Count = count;
            Signature = Parse(hex);
            Replacement = (byte[])Signature.Clone();
            using var writer = new BinaryWriter(new MemoryStream(Replacement));
            WriteDimensions(writer, widths, width);
            WriteDimensions(writer, heights, height);
        }

        internal Site(string name, string hex, string replacement)
        {
            Name = name;
            Count = 1;
            Signature = Parse(hex);
            Replacement = Parse(replacement);
            // Replacements are written in place over the matched bytes, so they must not change
            // the file's length or offsets.
            if (Signature.Length != Replacement.Length) throw new ArgumentException("A game patch needs equal-length signatures and replacements.");
        }

        private static byte[] Parse(string hex)
        {
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        private static void WriteDimensions(BinaryWriter writer, int[] slots, int size)
        {
            foreach (var slot in slots) { writer.BaseStream.Position = slot; writer.Write(size); }
        }

        internal bool Matches(byte[] buffer, int match)
        {
            // Starts at 1 because the caller has already found the first byte with Array.IndexOf
            // and keeps match + Signature.Length within the bytes read.
            for (var i = 1; i < Signature.Length; i++)
                if (buffer[match + i] != Signature[i]) return false;
            return true;
        }
    }

    private static Site[] InternalSizeSites(int width, int height) => [
        new Site("return switch cases 0, 3 and 4", "C70780070000C70638040000C3C707000D0000C70650070000C3C707000F0000C70670080000C3", 2, width, height, [2, 15, 28], [8, 21, 34]),
        new Site("jump switch cases 0, 3 and 4", "C70780070000C70638040000EB1AC707000D0000C70650070000EB0CC707000F0000C70670080000", 1, width, height, [2, 16, 30], [8, 22, 36]),
        new Site("return switch cases 1 and 2", "486304814801C8FFE0C70780090000C70658050000C3", 2, width, height, [11], [17]),
        new Site("jump switch cases 1 and 2", "486304814801C8FFE0C70780090000C70658050000EB5D", 1, width, height, [11], [17]),
        new Site("tier width tables", "800700008009000080090000000D0000000F0000", 3, width, height, [0, 4, 8, 12, 16], []),
        new Site("tier height tables", "3804000058050000580500005007000070080000", 3, width, height, [], [0, 4, 8, 12, 16])
    ];

    internal static string CreateFixed1080pVariant(string sourcePath) => CreateVariant(sourcePath, "Fixed1080p", "Fixed 1080p", Fixed1080pSites);

    internal static string CreateFixed4KVariant(string sourcePath) => CreateVariant(sourcePath, "Fixed4K", "Fixed 4K", Fixed4KSites);

    internal static (int Width, int Height) Scaled4KRenderSize(int percent)
    {
        // Rounds to the nearest step of 128 x 72, keeping 16:9. For example, 50 gives (1500 + 50)
        // / 100 = 15, so 1920 x 1080; 75 gives 23, so 2944 x 1656; 100 gives 30, so 3840 x 2160.
        if (percent is < 50 or > 100) throw new InvalidDataException("Set the 4K render scale to a value from 50% to 100%.");
        var multiplier = (percent * 30 + 50) / 100;
        return (128 * multiplier, 72 * multiplier);
    }

    internal static string CreateScaled4KVariant(string sourcePath, int percent)
    {
        // At 100 percent only the tier selection site is needed, so the result is the Fixed 4K
        // file.
        if (percent == 100) return CreateFixed4KVariant(sourcePath);
        var (width, height) = Scaled4KRenderSize(percent);
        // Other scales also rewrite the internal size sites with the scaled size. The suffix stays
        // Fixed4K, so both modes share one output file name.
        var sites = Fixed4KSites.Concat(InternalSizeSites(width, height)).ToArray();
        return CreateVariant(sourcePath, "Fixed4K", "Fixed 4K output", sites);
    }

    private static string CreateVariant(string sourcePath, string suffix, string mode, Site[] sites)
    {
        var original = new FileInfo(sourcePath);
        // For example, eboot.bin becomes eboot-Fixed4K.bin in the same folder, which replaces any
        // earlier variant of that mode.
        var variantName = Path.GetFileNameWithoutExtension(original.Name) + "-" + suffix + original.Extension;
        var variantPath = Path.Combine(original.DirectoryName!, variantName);
        using (var source = original.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var offsets = FindSites(source, mode, sites);
            // A random temporary name opened with CreateNew keeps a half-written copy from ever
            // holding the variant's name.
            var temporaryPath = variantPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                source.Position = 0;
                using (var target = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    source.CopyTo(target);
                    foreach (var site in offsets)
                        foreach (var offset in site.Value)
                        {
                            target.Position = offset;
                            target.Write(site.Key.Replacement, 0, site.Key.Replacement.Length);
                        }
                    target.Flush(true);
                }

                File.SetLastWriteTimeUtc(temporaryPath, original.LastWriteTimeUtc);
                // File.Replace swaps out an existing variant; File.Move is used when there is none
                // yet.
                if (File.Exists(variantPath)) File.Replace(temporaryPath, variantPath, null);
                else File.Move(temporaryPath, variantPath);
                return variantName;
            }
            finally
            {
                // After a successful move the temporary path no longer exists and File.Delete does
                // nothing; after a failure it removes the partial copy.
                File.Delete(temporaryPath);
            }
        }
    }

    private static Dictionary<Site, List<long>> FindSites(FileStream source, string mode, Site[] sites)
    {
        var offsets = sites.ToDictionary(site => site, site => new List<long>(site.Count));
        // Each read takes 256 KiB plus this overlap, so a signature that starts near the end of a
        // chunk is still complete in the buffer.
        var overlap = sites.Max(site => site.Signature.Length) - 1;
        var buffer = new byte[256 * 1024 + overlap];
        long bufferStart = 0;
        while (bufferStart < source.Length)
        {
            int readTotal = 0;
            while (readTotal < buffer.Length)
            {
                int read = source.Read(buffer, readTotal, buffer.Length - readTotal);
                if (read == 0) break;
                readTotal += read;
            }

            foreach (var site in sites)
            {
                // Only start positions in the first 256 KiB are tried, so a match in the overlap
                // is counted once, in the next chunk. At the end of the file this limit also keeps
                // the whole signature within the bytes read.
                var limit = Math.Min(256 * 1024, readTotal - site.Signature.Length + 1);
                for (var match = 0; match < limit;)
                {
                    match = Array.IndexOf(buffer, site.Signature[0], match, limit - match);
                    if (match < 0) break;
                    if (site.Matches(buffer, match))
                    {
                        offsets[site].Add(bufferStart + match);
                        // Stops as soon as a site appears too often, without scanning the rest of
                        // the file.
                        if (offsets[site].Count > site.Count) throw Unsupported(mode, site, "more");
                    }
                    match++;
                }
            }

            bufferStart += 256 * 1024;
            // Rewinds by the overlap, because the previous read already went past it.
            source.Position = bufferStart;
        }

        // Too few matches can only be reported after the whole file has been scanned.
        foreach (var site in sites)
            if (offsets[site].Count != site.Count)
                throw Unsupported(mode, site, offsets[site].Count.ToString(CultureInfo.InvariantCulture));
        return offsets;
    }

    private static InvalidDataException Unsupported(string mode, Site site, string found) => new(string.Format(CultureInfo.InvariantCulture,
        "This executable does not support {0} internal resolution. Expected {1} {2} match(es), found {3}. Select Dynamic (game) to use the game's dynamic resolution.",
        mode, site.Count, site.Name, found));
}
