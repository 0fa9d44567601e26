/*
 * Reads a UCP trophy package's table of contents into named byte ranges, then slices single
 * entries out of it. IUcpSource hides whether the reads come from a file on disk or from a byte
 * array, and both implementations throw EndOfStreamException when a read runs past the end.
 * ReadEntries checks magic, version, size limits and each range against tocOffset before building
 * a name-keyed dictionary. ReadEntry then reads one of those entries under a size cap chosen by
 * the caller. All multi-byte header and table fields are big-endian.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AstroHybrid.App.Services.Trophies
{
    public interface IUcpSource
    {
        long Length { get; }
        byte[] Read(long offset, int count);
    }

    public sealed class UcpEntry
    {
        public UcpEntry(string name, long offset, long length)
        {
            Name = name;
            Offset = offset;
            Length = length;
        }

        public string Name { get; }
        public long Offset { get; }
        public long Length { get; }
    }

    // UCP is the trophy package format: a fixed 64-byte header, a TOC header
    // and 64-byte entries with 32-byte names.
    public sealed class FileUcpSource : IUcpSource
    {
        private readonly string _path;

        public FileUcpSource(string path)
        {
            _path = path;
            // The length is captured once here, so a file that shrinks later fails in Read with
            // EndOfStreamException.
            Length = new FileInfo(path).Length;
        }

        public long Length { get; }

        // A fresh handle per read, shared so others can still write or delete
        // the file.
        public byte[] Read(long offset, int count)
        {
            using (var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                var data = new byte[count];
                int read = 0;
                // Stream.Read may return fewer bytes than requested, so it loops; a zero-byte read
                // means the file ended.
                while (read < count)
                {
                    var n = stream.Read(data, read, count - read);
                    if (n <= 0)
                    {
                        throw new EndOfStreamException("The trophy package ended early.");
                    }
                    read += n;
                }
                return data;
            }
        }
    }

    public sealed class MemoryUcpSource : IUcpSource
    {
        private readonly byte[] _data;

        public MemoryUcpSource(byte[] data)
        {
            _data = data;
        }

        public long Length => _data.Length;

        public byte[] Read(long offset, int count)
        {
            // Bounds are checked before the int cast and the copy.
            if (offset < 0 || count < 0 || offset + count > _data.Length)
            {
                throw new EndOfStreamException("The trophy package ended early.");
            }
            var result = new byte[count];
            Buffer.BlockCopy(_data, (int)offset, result, 0, count);
            return result;
        }
    }

    public static class UcpReader
    {
        public const uint Magic = 0xB228C60A;
        public const long MaxPackageSize = 256L * 1024 * 1024;
        public const int MaxEntries = 4096;
        public const int MaxJsonBytes = 8 * 1024 * 1024;
        public const int MaxIconBytes = 4 * 1024 * 1024;
        private const int HeaderSize = 64;
        private const int TocHeaderSize = 32;
        private const int EntrySize = 64;
        private const int NameSize = 32;

        public static IReadOnlyDictionary<string, UcpEntry> ReadEntries(IUcpSource source)
        {
            if (source.Length < HeaderSize)
            {
                throw new InvalidDataException("The trophy package is too small.");
            }
            if (source.Length > MaxPackageSize)
            {
                throw new InvalidDataException("The trophy package is too large.");
            }
            var header = source.Read(0, HeaderSize);
            if (BigEndian(header, 0, 4) != Magic)
            {
                throw new InvalidDataException("The file is not a trophy package (UCP).");
            }
            // Only version 1 is accepted.
            if (BigEndian(header, 4, 4) != 1)
            {
                throw new InvalidDataException("The trophy package version is not supported.");
            }
            // tocOffset is the upper bound for the table and for every entry; the table itself is
            // read starting at tocSize + 32.
            ulong tocOffset = BigEndian(header, 8, 8);
            ulong entryCount = BigEndian(header, 16, 4);
            ulong tocSize = BigEndian(header, 20, 4);
            // tocOffset must lie between the end of the header and the end of the file.
            if (tocOffset < HeaderSize || tocOffset > (ulong)source.Length)
            {
                throw new InvalidDataException("The trophy package size is invalid.");
            }
            // Capping the count at 4096 keeps the table at no more than 262144 bytes.
            if (entryCount > MaxEntries)
            {
                throw new InvalidDataException("The trophy package lists too many files.");
            }
            // Checking tocSize first keeps tocOffset - tocSize from wrapping. Example: tocOffset
            // 4096, tocSize 64 and 10 entries need 32+640 = 672 bytes, which fits within 4032.
            if (tocSize > tocOffset || TocHeaderSize + entryCount * EntrySize > tocOffset - tocSize)
            {
                // No arithmetic overflow on a hostile count.
                throw new InvalidDataException("The trophy package table is out of bounds.");
            }
            var entryCountInt = (int)entryCount;
            var table = source.Read((long)tocSize + TocHeaderSize, entryCountInt * EntrySize);
            var result = new Dictionary<string, UcpEntry>(StringComparer.Ordinal);
            for (int i = 0; i < entryCountInt; i++)
            {
                int entryOffset = i * EntrySize;
                int nameLength = 0;
                // A name runs up to the first zero byte, and a full 32-byte name has no terminator
                // at all.
                while (nameLength < NameSize && table[entryOffset + nameLength] != 0)
                {
                    nameLength++;
                }
                var name = Encoding.ASCII.GetString(table, entryOffset, nameLength);
                ulong offset = BigEndian(table, entryOffset + NameSize, 8);
                ulong size = BigEndian(table, entryOffset + NameSize + 8, 8);
                // The same subtraction form keeps each entry entirely below tocOffset without
                // overflow.
                if (offset > tocOffset || size > tocOffset - offset)
                {
                    throw new InvalidDataException("A file in the trophy package is out of bounds.");
                }
                // When a name repeats, the first entry wins and later duplicates are ignored.
                if (!result.ContainsKey(name))
                {
                    result[name] = new UcpEntry(name, (long)offset, (long)size);
                }
            }
            return result;
        }

        public static byte[] ReadEntry(IUcpSource source, UcpEntry entry, int limit)
        {
            // Checked before the int cast; a rejected entry is named in the error message.
            if (entry.Length > limit)
            {
                throw new InvalidDataException(entry.Name + " is too large.");
            }
            return source.Read(entry.Offset, (int)entry.Length);
        }

        /// <summary>
        /// Builds the value most-significant byte first: the bytes 00 00 01 02 give 258.
        /// </summary>
        private static ulong BigEndian(byte[] data, int offset, int size)
        {
            ulong value = 0;
            for (int i = 0; i < size; i++)
            {
                value = (value << 8) | data[offset + i];
            }
            return value;
        }
    }
}
