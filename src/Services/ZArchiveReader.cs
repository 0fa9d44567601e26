/*
 * Opens an archive whose index sits behind a fixed-size big-endian footer at the end of the file.
 * Open validates the footer and section bounds, loads the name table, node table and offset
 * records, and walks the directory tree breadth-first into a path-to-entry dictionary. File
 * contents are packed into 64 KiB blocks that are stored either raw or Zstandard-compressed;
 * offset records locate them. ReadEntry, ValidateEntries and ExtractEntry all resolve entries
 * through Entries and funnel into ReadToStream, which serialises access to the single shared
 * FileStream. Format, range and decoding problems are reported as InvalidDataException.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using ZstdSharp;

namespace AstroHybrid.App.Services;

public sealed class ZArchiveReader : IDisposable
{
    /// <summary>
    /// throwOnInvalid is true, so malformed name bytes raise DecoderFallbackException, which Open
    /// wraps.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Footer is 0x90 = 144 bytes; blocks are 0x10000 = 65536 bytes; an offset record is an 8-byte
    /// base plus 16 two-byte sizes = 40; a node is four big-endian uint32 values = 16.
    /// </summary>
    private const int FooterSize = 0x90, BlockSize = 0x10000, OffsetRecordSize = 40, NodeSize = 16;
    /// <summary>
    /// These caps bound the memory allocated from sizes read out of the file, and keep each table
    /// length within int range for the casts in Open.
    /// </summary>
    private const int MaxNameTableBytes = 128 * 1024 * 1024;
    private const int MaxOffsetTableBytes = 128 * 1024 * 1024;
    private const int MaxReadEntryBytes = 64 * 1024 * 1024;
    private const int MaxNodeCount = 2_000_000;
    /// <summary>
    /// Only the root node may carry this name offset; ReadName rejects it for every other node.
    /// </summary>
    private const uint InvalidNameOffset = 0x7FFFFFFF;
    private readonly FileStream _stream;
    /// <summary>
    /// Guards _stream, whose Position is shared by all reads, so concurrent extractions cannot
    /// interleave seeks.
    /// </summary>
    private readonly object _sync = new object();
    private readonly byte[] _names;
    private readonly List<Node> _nodes;
    private readonly List<OffsetRecord> _records;
    private readonly ulong _compressedOffset;
    private readonly ulong _compressedSize;
    private bool _disposed;

    /// <summary>
    /// Keys use '/' separators, directory keys end in '/', the root itself has no entry, and
    /// lookups ignore case.
    /// </summary>
    public IReadOnlyDictionary<string, ArchiveEntry> Entries { get; }
    private ZArchiveReader(FileStream stream, byte[] names, List<Node> nodes, List<OffsetRecord> records, ulong compressedOffset, ulong compressedSize, IReadOnlyDictionary<string, ArchiveEntry> entries)
    { _stream = stream; _names = names; _nodes = nodes; _records = records; _compressedOffset = compressedOffset; _compressedSize = compressedSize; Entries = entries; }

    public static ZArchiveReader Open(string path)
    {
        // The share flags let other processes read, write or delete the file while this reader
        // holds it.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        try
        {
            if (stream.Length <= FooterSize) throw new InvalidDataException("This is not a readable ZArchive: the file is too short.");
            // The footer holds six (offset, size) pairs of 8-byte values at bytes 0 to 95, then
            // the total size at 128, the version at 136 and the magic at 140.
            var footer = ReadExactly(stream, stream.Length - FooterSize, FooterSize);
            var totalSize = Be64(footer, 128); var version = Be32(footer, 136); var magic = Be32(footer, 140);
            // The recorded total size must equal the actual file length, so truncated or extended
            // files are rejected.
            if (magic != 0x169F52D6 || version != 0x61BF3A01 || totalSize != (ulong)stream.Length) throw new InvalidDataException("This is not a readable ZArchive: its footer does not match.");
            var fileSize = (ulong)stream.Length;
            var compressedOffset = Be64(footer, 0); var compressedSize = Be64(footer, 8);
            var offsetOffset = Be64(footer, 16); var offsetSize = Be64(footer, 24);
            var nameOffset = Be64(footer, 32); var nameSize = Be64(footer, 40);
            var fileTableOffset = Be64(footer, 48); var fileTableSize = Be64(footer, 56);
            ValidateSection(compressedOffset, compressedSize, fileSize, "compressed data");
            ValidateSection(offsetOffset, offsetSize, fileSize, "offset table");
            ValidateSection(nameOffset, nameSize, fileSize, "name table");
            ValidateSection(fileTableOffset, fileTableSize, fileSize, "file table");
            ValidateSection(Be64(footer, 64), Be64(footer, 72), fileSize, "metadata directory");
            ValidateSection(Be64(footer, 80), Be64(footer, 88), fileSize, "metadata");
            // The table must hold at least one whole 40-byte record, e.g. 80 bytes gives two
            // records and 90 bytes is rejected.
            if (offsetSize == 0 || offsetSize % OffsetRecordSize != 0 || offsetSize > MaxOffsetTableBytes) throw new InvalidDataException("The ZArchive offset table is malformed or too large.");
            if (nameSize > MaxNameTableBytes) throw new InvalidDataException("The ZArchive name table is unreasonably large.");
            // At least one node is required because node 0 is the root directory.
            if (fileTableSize == 0 || fileTableSize % NodeSize != 0 || fileTableSize / NodeSize > MaxNodeCount) throw new InvalidDataException("The ZArchive file table is malformed or too large.");
            var offsetCount = offsetSize / OffsetRecordSize;
            if (offsetCount > int.MaxValue) throw new InvalidDataException("The ZArchive offset table is too large.");
            var names = ReadExactly(stream, (long)nameOffset, (int)nameSize);
            var fileTable = ReadExactly(stream, (long)fileTableOffset, (int)fileTableSize);
            var nodes = new List<Node>((int)(fileTableSize / NodeSize));
            for (int i = 0; i < fileTable.Length; i += NodeSize) nodes.Add(new Node { NameAndType = Be32(fileTable, i), First = Be32(fileTable, i + 4), Second = Be32(fileTable, i + 8), Third = Be32(fileTable, i + 12) });
            // The root must be a directory with no name; a named or file root is rejected.
            if (nodes[0].IsFile || nodes[0].NameOffset != InvalidNameOffset) throw new InvalidDataException("The ZArchive root directory is malformed.");
            var records = ReadOffsetRecords(stream, offsetOffset, (int)offsetCount); var entries = BuildEntries(names, nodes);
            return new ZArchiveReader(stream, names, nodes, records, compressedOffset, compressedSize, entries);
        }
        catch (InvalidDataException) { stream.Dispose(); throw; }
        catch (Exception ex) when (ex is IOException || ex is OverflowException || ex is ArgumentException || ex is DecoderFallbackException) { stream.Dispose(); throw new InvalidDataException("The ZArchive index is damaged or unsupported.", ex); }
    }

    /// <summary>
    /// Reads a whole file into memory; the 64 MiB cap also keeps the size within int range for the
    /// array.
    /// </summary>
    public byte[] ReadEntry(ArchiveEntry entry, CancellationToken cancellationToken)
    {
        var file = ResolveFile(entry);
        if (file.Size > MaxReadEntryBytes) throw new InvalidDataException("This archive entry is too large to read into memory.");
        var result = new byte[(int)file.Size];
        // The MemoryStream wraps the exact-size array and cannot grow, so the entry must supply
        // exactly Size bytes.
        using (var stream = new MemoryStream(result, true)) ReadToStream(file, stream, null, null, 0, 0, cancellationToken);
        return result;
    }

    /// <summary>
    /// All entries are resolved before any data is read, so an unknown or directory entry fails at
    /// once; the data is decompressed into Stream.Null, so the only effect is that a damaged block
    /// throws.
    /// </summary>
    public void ValidateEntries(IEnumerable<ArchiveEntry> entries, IProgress<ArchiveProgress> progress, CancellationToken cancellationToken)
    {
        if (entries == null) throw new ArgumentNullException("entries");
        var selected = new List<ArchiveEntry>(); long total = 0;
        foreach (var item in entries) selected.Add(ResolveFile(item));
        foreach (var file in selected) total = checked(total + ToLong(file.Size, "entry size"));
        // An empty selection reports 100 percent at once, because ReadToStream reports nothing
        // when the total is zero.
        long done = 0; if (progress != null) progress.Report(new ArchiveProgress(total == 0 ? 100 : 0, "Preparing required archive files...", 0, total));
        // done is the progress base passed to each entry, so the reported percentages run across
        // the whole set.
        foreach (var file in selected) { long entryStart = done; ReadToStream(file, Stream.Null, progress, file.Path, done, total, cancellationToken); done = checked(done + ToLong(file.Size, "entry size")); if (done != entryStart + ToLong(file.Size, "entry size")) throw new InvalidDataException("The archive entry length changed while reading."); }
        if (progress != null) progress.Report(new ArchiveProgress(100, "Required archive files have been checked.", total, total));
    }

    /// <summary>
    /// Extracts one file below outputRoot, creating folders as needed, after checking that its path
    /// cannot escape that root.
    /// </summary>
    public void ExtractEntry(ArchiveEntry entry, string outputRoot, IProgress<ArchiveProgress> progress, CancellationToken cancellationToken)
    {
        var file = ResolveFile(entry); var fullRoot = Path.GetFullPath(outputRoot); Directory.CreateDirectory(fullRoot);
        var rootWithSeparator = fullRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var relative = file.Path.Replace('/', Path.DirectorySeparatorChar);
        // Rejects rooted paths and any empty, "." or ".." segment; for example "a//b" is rejected
        // for its empty segment.
        if (Path.IsPathRooted(relative) || Array.Exists(relative.Split(Path.DirectorySeparatorChar), p => p == "." || p == ".." || p.Length == 0)) throw new InvalidDataException("The archive contains an unsafe extraction path: " + file.Path);
        var target = Path.GetFullPath(Path.Combine(fullRoot, relative));
        // The resolved target must lie strictly inside the root; the comparison ignores case.
        if (!target.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) || target.Length <= rootWithSeparator.Length) throw new InvalidDataException("The archive extraction path leaves its output directory.");
        var parent = Path.GetDirectoryName(target); if (string.IsNullOrEmpty(parent)) throw new InvalidDataException("The archive extraction path is invalid.");
        Directory.CreateDirectory(parent); long total = ToLong(file.Size, "entry size");
        try
        {
            using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None)) ReadToStream(file, output, progress, file.Path, 0, total, cancellationToken);
            if (progress != null) progress.Report(new ArchiveProgress(100, "Extracted " + file.Path, total, total));
        }
        catch { try { File.Delete(target); } catch { } throw; }
    }

    /// <summary>
    /// Copies an entry block by block: e.g. offset 70000, size 100000 reads block 1 from byte 4464
    /// (61072 bytes), then block 2 from byte 0 (38928 bytes). Progress is capped at 99 percent so
    /// callers report the final 100.
    /// </summary>
    private void ReadToStream(ArchiveEntry entry, Stream destination, IProgress<ArchiveProgress> progress, string label, long progressBase, long progressTotal, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            ThrowIfDisposed(); ulong remaining = entry.Size, fileOffset = entry.FileOffset;
            var buffer = new byte[BlockSize]; var stored = new byte[BlockSize]; long done = 0;
            using (var decompressor = new Decompressor())
            {
                while (remaining > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested(); ulong blockIndex = fileOffset / BlockSize;
                    int inside = (int)(fileOffset % BlockSize);
                    // ReadBlock returns one of the two per-call buffers, so each block must be
                    // written out before the next one is read.
                    var block = ReadBlock(blockIndex, buffer, stored, decompressor);
                    int count = (int)Math.Min(remaining, (ulong)(BlockSize - inside));
                    destination.Write(block, inside, count);
                    fileOffset = CheckedAdd(fileOffset, (ulong)count, "file offset"); remaining -= (ulong)count; done = checked(done + count);
                    if (progress != null && progressTotal > 0) { long totalDone = checked(progressBase + done); int percent = (int)Math.Min(99L, totalDone * 100 / progressTotal); progress.Report(new ArchiveProgress(percent, "Checking " + label, totalDone, progressTotal)); }
                }
            }
        }
    }

    /// <summary>
    /// Each offset record covers 16 consecutive blocks, and each size field holds the stored length
    /// minus one. For block 35, the data is in record 2 at slot 3, and its start is base + (s0+1) +
    /// (s1+1) + (s2+1), relative to the compressed section. A stored length of exactly 65536 means
    /// raw data; anything shorter is decompressed and must expand to exactly 65536 bytes.
    /// </summary>
    private byte[] ReadBlock(ulong blockIndex, byte[] buffer, byte[] storedBuffer, Decompressor decompressor)
    {
        ulong recordIndex = blockIndex / 16; int within = (int)(blockIndex % 16);
        if (recordIndex >= (ulong)_records.Count) throw new InvalidDataException("An archive entry points beyond the offset table."); var record = _records[(int)recordIndex];
        ulong compressedStart = record.BaseOffset; for (int i = 0; i < within; i++) compressedStart = CheckedAdd(compressedStart, (ulong)record.Sizes[i] + 1, "compressed offset");
        ulong stored = (ulong)record.Sizes[within] + 1; if (compressedStart > _compressedSize || stored > _compressedSize - compressedStart) throw new InvalidDataException("An archive block points beyond the compressed data section.");
        long physical = ToLong(CheckedAdd(_compressedOffset, compressedStart, "compressed offset"), "compressed offset");
        if (stored == BlockSize) { ReadExactly(_stream, physical, buffer, BlockSize); return buffer; }
        ReadExactly(_stream, physical, storedBuffer, (int)stored);
        try { int output = decompressor.Unwrap(new ReadOnlySpan<byte>(storedBuffer, 0, (int)stored), buffer); if (output != BlockSize) throw new InvalidDataException("A ZArchive block has an invalid decompressed size."); return buffer; }
        catch (Exception ex) when (ex is ZstdSharp.ZstdException || ex is ArgumentException || ex is OverflowException) { throw new InvalidDataException("A required ZArchive data block is damaged.", ex); }
    }

    /// <summary>
    /// Backslashes are normalised to '/', the lookup ignores case, and the reader's own entry is
    /// returned, so offsets always come from the parsed index rather than from the caller's object.
    /// </summary>
    private ArchiveEntry ResolveFile(ArchiveEntry entry)
    { if (entry == null) throw new ArgumentNullException("entry"); string path = entry.Path.Replace('\\', '/'); ArchiveEntry value; if (!Entries.TryGetValue(path, out value) || value.IsDirectory) throw new InvalidDataException("The archive entry does not exist or is not a file: " + entry.Path); return value; }
    /// <summary>
    /// Walks breadth-first from node 0, where each directory's First is the index of its first
    /// child and Second is the child count. The seen flags enqueue each directory node at most
    /// once, which stops cycles, and any duplicate path is rejected.
    /// </summary>
    private static IReadOnlyDictionary<string, ArchiveEntry> BuildEntries(byte[] names, List<Node> nodes)
    {
        var map = new Dictionary<string, ArchiveEntry>(StringComparer.OrdinalIgnoreCase); var queue = new Queue<KeyValuePair<int, string>>(); var seen = new bool[nodes.Count];
        seen[0] = true; queue.Enqueue(new KeyValuePair<int, string>(0, ""));
        while (queue.Count > 0)
        {
            var current = queue.Dequeue(); var directory = nodes[current.Key]; if (directory.IsFile) throw new InvalidDataException("A file node was used as a directory.");
            // Children must lie inside the table and after the root, e.g. with 10 nodes first=4
            // and count=6 covers nodes 4 to 9, while count=7 is rejected.
            ulong first = directory.First, count = directory.Second; if (first < 1 || first > (ulong)nodes.Count || count > (ulong)(nodes.Count - (long)first)) throw new InvalidDataException("A ZArchive directory points outside the file table.");
            for (uint i = (uint)first; i < first + count; i++)
            {
                var node = nodes[(int)i]; string name = ReadName(names, node.NameOffset); string path = current.Value + name; ulong size = 0;
                // Ensures FileOffset + size cannot overflow, so later offset arithmetic stays
                // within range.
                if (node.IsFile) { size = node.FileSize; if (node.FileOffset > ulong.MaxValue - size) throw new InvalidDataException("A ZArchive file range overflows."); }
                else { path += "/"; if (seen[(int)i]) throw new InvalidDataException("The ZArchive directory graph contains a cycle or duplicate node."); seen[(int)i] = true; queue.Enqueue(new KeyValuePair<int, string>((int)i, path)); }
                if (map.ContainsKey(path)) throw new InvalidDataException("The ZArchive contains a duplicate path: " + path);
                map.Add(path, new ArchiveEntry(path, !node.IsFile, size) { FileOffset = node.FileOffset });
            }
        }
        return map;
    }
    /// <summary>
    /// The top bit of NameAndType marks a file and the low 31 bits give the name offset. For files,
    /// Third supplies bits 32-47: its low half extends the offset and its high half extends the
    /// size, e.g. Third=0x00020001 adds 1&lt;&lt;32 to the offset and 2&lt;&lt;32 to the size.
    /// </summary>
    private sealed class Node { public uint NameAndType, First, Second, Third; public bool IsFile { get { return (NameAndType & 0x80000000u) != 0; } } public uint NameOffset { get { return NameAndType & 0x7fffffffu; } } public ulong FileOffset { get { return First + (((ulong)(Third & 0xffff)) << 32); } } public ulong FileSize { get { return Second + (((ulong)(Third & 0xffff0000u)) << 16); } } }
    private sealed class OffsetRecord { public ulong BaseOffset; public ushort[] Sizes = new ushort[16]; }
    /// <summary>
    /// The length is one byte with 7 bits, plus a second byte for bits 7-14 when the high bit is
    /// set, e.g. 0x85 0x01 gives 5 | (1 &lt;&lt; 7) = 133. The UTF-8 name must be non-empty, fit
    /// within the table and contain no NUL or separator characters.
    /// </summary>
    private static string ReadName(byte[] table, uint offset)
    {
        if (offset == InvalidNameOffset || offset >= table.Length) throw new InvalidDataException("A ZArchive node has an invalid name offset.");
        int cursor = (int)offset; int length = table[cursor++] & 0x7f; if ((table[cursor - 1] & 0x80) != 0) { if (cursor >= table.Length) throw new InvalidDataException("A ZArchive name header is truncated."); length |= (table[cursor++]) << 7; }
        if (length == 0 || cursor > table.Length - length) throw new InvalidDataException("A ZArchive name is empty or truncated.");
        var name = StrictUtf8.GetString(table, cursor, length); if (name.IndexOf('\0') >= 0 || name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0) throw new InvalidDataException("A ZArchive node name contains an invalid path character.");
        return name;
    }
    private static List<OffsetRecord> ReadOffsetRecords(FileStream stream, ulong offset, int count)
    {
        // The initial capacity is capped at 4096 so a large count does not allocate all at once;
        // count*40 is checked for overflow.
        var result = new List<OffsetRecord>(Math.Min(count, 4096)); var raw = ReadExactly(stream, ToLong(offset, "offset table"), checked(count * OffsetRecordSize));
        for (int i = 0; i < count; i++) { int at = i * OffsetRecordSize; var record = new OffsetRecord { BaseOffset = Be64(raw, at) }; for (int part = 0; part < 16; part++) record.Sizes[part] = Be16(raw, at + 8 + part * 2); result.Add(record); }
        return result;
    }
    private static byte[] ReadExactly(FileStream stream, long offset, int count) { var buffer = new byte[count]; ReadExactly(stream, offset, buffer, count); return buffer; }
    private static void ReadExactly(FileStream stream, long offset, byte[] bytes, int count)
    {
        stream.Position = offset; int read = 0;
        // Loops because Read may return fewer bytes than asked; zero means end of file before the
        // section is complete.
        while (read < count) { int n = stream.Read(bytes, read, count - read); if (n == 0) throw new InvalidDataException("The ZArchive ended unexpectedly."); read += n; }
    }
    private static void ValidateSection(ulong offset, ulong size, ulong fileSize, string name)
    { if (offset > fileSize || size > fileSize - offset) throw new InvalidDataException("The ZArchive " + name + " section lies outside the file."); }
    private static long ToLong(ulong value, string description) { if (value > (ulong)long.MaxValue) throw new InvalidDataException("The ZArchive " + description + " is too large."); return (long)value; }
    private static ulong CheckedAdd(ulong left, ulong right, string description) { if (left > ulong.MaxValue - right) throw new InvalidDataException("The ZArchive " + description + " overflows."); return left + right; }
    /// <summary>
    /// Big-endian helpers: Be32 and Be64 build from two halves, high part first.
    /// </summary>
    private static ushort Be16(byte[] b, int o) { return (ushort)((b[o] << 8) | b[o + 1]); }
    private static uint Be32(byte[] b, int o) { return ((uint)Be16(b, o) << 16) | Be16(b, o + 2); }
    private static ulong Be64(byte[] b, int o) { return ((ulong)Be32(b, o) << 32) | Be32(b, o + 4); }
    private void ThrowIfDisposed() { if (_disposed) throw new ObjectDisposedException("ZArchiveReader"); }
    /// <summary>
    /// Dispose is idempotent; afterwards reads throw ObjectDisposedException, while Entries stays
    /// readable.
    /// </summary>
    public void Dispose() { if (_disposed) return; _disposed = true; _stream.Dispose(); }
}
