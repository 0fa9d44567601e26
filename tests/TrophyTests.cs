/*
 * Builds a trophy package in memory, writes it into a dump's sce_sys/trophy2 folder beside
 * progress files under Build/RunHybrid/_trophy, and checks what TrophyLoader.Load returns. Ucp
 * lays out the header, entry table and data, Json turns single-quoted JSON into entry bytes, and
 * WritePackage puts the package where the loader looks. One test checks rows, progress capping,
 * masking, summary and query on a sound package; the other breaks the entry count and expects a
 * message with neither package nor catalog.
 */
using System.Buffers.Binary;
using System.Text;
using AstroHybrid.App.Services.Trophies;

namespace AstroHybrid.Tests;

/// <summary>The trophy page's load, through TrophyLoader on a package and progress files made here.</summary>
public class TrophyTests
{
    /// <summary>
    /// A UCP package as UcpReader reads it: a 64-byte big-endian header (magic, version 1, the end
    /// of the data at 8, the entry count at 16, the table start less 32 at 20), then 64-byte
    /// entries (32-byte name, offset, size), then the data.
    /// </summary>
    private static byte[] Ucp(params (string Name, byte[] Data)[] entries)
    {
        // The header stores the table start less 32, so writing 64 at offset 20 puts the table at
        // 96. Example: three entries give tableStart 96 and dataStart 96 + 3 * 64 = 288.
        int tableStart = 64 + 32, dataStart = tableStart + entries.Length * 64;
        var package = new byte[dataStart + entries.Sum(e => e.Data.Length)];
        BinaryPrimitives.WriteUInt32BigEndian(package, UcpReader.Magic);
        BinaryPrimitives.WriteUInt32BigEndian(package.AsSpan(4), 1);
        // Data runs to the last byte, so the end of the data is the whole package length.
        BinaryPrimitives.WriteUInt64BigEndian(package.AsSpan(8), (ulong)package.Length);
        BinaryPrimitives.WriteUInt32BigEndian(package.AsSpan(16), (uint)entries.Length);
        BinaryPrimitives.WriteUInt32BigEndian(package.AsSpan(20), 64);
        int offset = dataStart;
        for (int i = 0; i < entries.Length; i++)
        {
            var entry = package.AsSpan(tableStart + i * 64);
            // Only the name's own bytes are written; the rest of its 32-byte slot stays zero from
            // the new array.
            Encoding.ASCII.GetBytes(entries[i].Name).CopyTo(entry);
            // Within an entry the offset sits at 32 and the size at 40, each 8 bytes.
            BinaryPrimitives.WriteUInt64BigEndian(entry.Slice(32), (ulong)offset);
            BinaryPrimitives.WriteUInt64BigEndian(entry.Slice(40), (ulong)entries[i].Data.Length);
            entries[i].Data.CopyTo(package, offset);
            offset += entries[i].Data.Length;
        }
        return package;
    }

    /// <summary>
    /// Swapping every single quote for a double one keeps the inline JSON free of escapes, so the
    /// texts here can hold no apostrophe.
    /// </summary>
    private static (string, byte[]) Json(string name, string json) => (name, Encoding.UTF8.GetBytes(json.Replace('\'', '"')));

    private static string WritePackage(TempRoot root, byte[] package)
    {
        string dump = root.Combine("dump");
        Directory.CreateDirectory(Path.Combine(dump, "sce_sys", "trophy2"));
        File.WriteAllBytes(Path.Combine(dump, "sce_sys", "trophy2", "trophy00.ucp"), package);
        return dump;
    }

    [Fact]
    public void LoadJoinsPackageAndProgressIntoRowsSummaryAndQuery()
    {
        using var root = new TempRoot();
        string dump = WritePackage(root, Ucp(
            Json("tropconf.json", "{'trophies':[" +
                "{'id':0,'grade':'P'}," +
                "{'id':1,'grade':'G','unlockCondition':{'progressive':true,'udsStatId':7,'targetValue':'10'}}," +
                "{'id':2,'grade':'S','hidden':true,'unlockCondition':{'progressive':true,'udsStatId':8,'targetValue':5}}," +
                "{'id':3,'grade':'B'}," +
                "{'id':4,'grade':'B','hidden':true}," +
                "{'id':5,'grade':'G','unlockCondition':{'progressive':true,'udsStatId':9,'targetValue':4}}," +
                "{'id':6,'grade':'S'}]}"),
            Json("tropmeta_en-US.json", "{'metadata':{'titleMetadata':{'name':'Test Game'},'trophyMetadata':[" +
                "{'id':0,'name':'Zenith','detail':'Earn all trophies with every BOT'}," +
                "{'id':1,'name':'Bot Rescuer','detail':'Rescue 10'}," +
                "{'id':2,'name':'Secret Bot Boss','detail':'Beat the bot boss'}," +
                "{'id':3,'name':'Warm Up','detail':'Start'}," +
                "{'id':4,'name':'Hidden Gem','detail':'Find it'}," +
                "{'id':5,'name':'Collector','detail':'Collect 4'}," +
                "{'id':6,'name':'Robot Parade','detail':'Watch'}]}}"),
            ("trop0003.png", new byte[] { 1, 2, 3 })));
        var unlockedAt = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        // Ticks count 100 ns, so dividing by 10 gives microseconds; each progress line pairs a
        // trophy id with such a number.
        long tick = unlockedAt.Ticks / 10;
        string user = TrophyProgress.DefaultUserId.ToString();
        // Mixed \n and \r\n endings check that both are read; trophies 3, 4 and 5 come out
        // unlocked.
        root.Write($"Build/RunHybrid/_trophy/{user}_0.txt", $"3 {tick}\n4 {tick + 1}\r\n5 {tick + 2}\n");
        // Stat 7 (trophy 1, target given as the string '10') is 15, stat 8 (trophy 2) is 3, stat 9
        // (trophy 5, already unlocked) is only 2.
        root.Write($"Build/RunHybrid/_trophy/{user}_0.stats.txt", "7 15\n8 3\n9 2\n");

        var result = TrophyLoader.Load(root.Path, dump, 1, TrophyArchive.ReadEntry);

        Assert.Null(result.Message);
        Assert.Equal(Path.Combine(dump, "sce_sys", "trophy2", "trophy00.ucp"), result.PackageSource);
        Assert.Equal("Test Game", result.Package.Title);
        Assert.Equal(new byte[] { 1, 2, 3 }, result.Package.IconBytes(3));
        Assert.Null(result.Package.IconBytes(1));
        var rows = result.Catalog.Rows;
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6 }, rows.Select(r => r.Id));
        Assert.Equal(unlockedAt.ToLocalTime(), rows[3].UnlockedAt);

        // Capping: 15 of 10 shows 10 while locked; an unlocked trophy shows its whole target.
        Assert.Equal(("10 / 10", 1.0), (rows[1].ProgressText, rows[1].ProgressFraction));
        // Stat 9 is 2, yet the row shows 4 / 4 because trophy 5 is unlocked.
        Assert.Equal(("4 / 4", false), (rows[5].ProgressText, rows[5].Masked));

        // Masking: a locked hidden trophy shows neither its texts nor its progress; an earned one shows all.
        Assert.True(rows[2].Masked);
        Assert.Equal((TrophyRow.HiddenName, TrophyRow.HiddenDetail), (rows[2].DisplayName, rows[2].DisplayDetail));
        Assert.False(rows[2].HasProgress);
        Assert.Equal(("Hidden Gem", false), (rows[4].DisplayName, rows[4].Masked));

        // 3 of 7 unlocked; weighted: gold 6, silver 2, bronze 1, platinum left out -> 8 of 18 points.
        var summary = result.Catalog.Summary;
        // 3 / 7 is 42.9 and 8 / 18 is 44.4; both percentages come out cut down to whole numbers.
        Assert.Equal((7, 3, 42, 44), (summary.Total, summary.Unlocked, summary.CountPercent, summary.WeightedPercent));
        Assert.Equal("2 / 2", summary.GradeText(TrophyGrade.Bronze));
        Assert.Equal("0 / 1", summary.GradeText(TrophyGrade.Platinum));

        // Locked, matching "bot" in name or detail (never the masked row's secret texts), by name.
        var query = result.Catalog.Query(TrophyFilter.Locked, " bot ", TrophySort.Name);
        // Locked rows are 0, 1, 2 and 6; row 0 matches on its detail, 1 and 6 on their names, row
        // 2 is masked. By name: Bot Rescuer, Robot Parade, Zenith.
        Assert.Equal(new[] { 1, 6, 0 }, query.Select(r => r.Id));
    }

    [Fact]
    public void DamagedPackageGivesMessageAndNoCatalog()
    {
        using var root = new TempRoot();
        var package = Ucp(Json("tropconf.json", "{'trophies':[]}"));
        // An entry count the table cannot hold.
        BinaryPrimitives.WriteUInt32BigEndian(package.AsSpan(16), 40);
        string dump = WritePackage(root, package);

        var result = TrophyLoader.Load(root.Path, dump, 1, TrophyArchive.ReadEntry);

        Assert.Null(result.Package);
        Assert.Null(result.Catalog);
        Assert.Contains("could not be read (The trophy package table is out of bounds.)", result.Message);
    }
}
