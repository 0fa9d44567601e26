/*
 * Reads one named entry out of a .zar archive into memory, returning null when the entry is
 * absent, is a directory or exceeds the 256 MiB ceiling. The archive is opened for each call and
 * disposed before the method returns.
 */
using System.Threading;

namespace AstroHybrid.App.Services.Trophies
{
    public static class TrophyArchive
    {
        // The ceiling only exists so a hostile entry cannot ask for unbounded
        // memory.
        private const ulong MaximumEntryBytes = 256UL * 1024 * 1024;

        public static byte[] ReadEntry(string archivePath, string entryName)
        {
            using (var archive = ZArchiveReader.Open(archivePath))
            {
                if (!archive.Entries.TryGetValue(entryName, out var entry) || entry.IsDirectory || entry.Size > MaximumEntryBytes)
                {
                    return null;
                }
                return archive.ReadEntry(entry, CancellationToken.None);
            }
        }
    }
}
