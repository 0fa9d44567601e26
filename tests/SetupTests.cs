/*
 * Tests game setup end to end in a TempRoot laid out by Release.Lay. GameSetup.RunAsync accepts a
 * dump folder, a dump whose data is app0.zar, a .zar archive or a .pkg. It links the game into the
 * run folder through app0 aliases or an app0 image, writes the eboot hash into both executables,
 * saves GameFeatures and logs under Logs. InstallationManager then reads that state back, repairs,
 * rebuilds and uninstalls it, and GameValidator judges a source before setup. The helpers build
 * the sources: a zip for .pkg and a hand-built ZArchive for .zar.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using AstroHybrid.App.Models;
using AstroHybrid.App.Services;
using AstroHybrid.App.ViewModels;

namespace AstroHybrid.Tests;

public class SetupTests
{
    [Fact]
    public async Task SetupFromDumpFolder_LinksTheDump_AndUninstallLeavesItWhole()
    {
        using var root = new TempRoot();
        // runHybrid is the folder setup writes into; dump holds the files Release.GameFiles lists.
        string runHybrid = Release.Lay(root);
        string dump = Release.Dump(root, "dump");
        var percents = new List<int>();

        // The progress callback records each percent so their order can be checked below.
        var features = await new GameSetup(root.Path).RunAsync(dump, new InlineProgress<(int Percent, string Message)>(p => percents.Add(p.Percent)));

        var aliases = GameSetup.ReadApp0Aliases(runHybrid);
        // Each alias maps app0's data, sce_module and sce_sys to the same-named folder inside the
        // dump.
        Assert.Equal(new[] { "data", "sce_module", "sce_sys" }, aliases.Keys.Order());
        Assert.All(aliases, alias => Assert.Equal(Path.Combine(dump, alias.Key), alias.Value));
        string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(dump, "eboot.bin")))).ToLowerInvariant();
        // Both executables must carry the same two lines: the lowercase hex SHA-256 of the dump's
        // eboot.bin, then 1 or 0 for whether NeedsIntelConversion holds on this machine.
        string marks = "# eboot-sha256: " + hash + "\n# intel-conversion: " + (GameSetup.NeedsIntelConversion() ? "1" : "0") + "\n";
        Assert.Contains(marks, File.ReadAllText(Path.Combine(runHybrid, "AstroBot.exe")));
        Assert.Contains(marks, File.ReadAllText(Path.Combine(runHybrid, "AstroBot-NonRT.exe")));
        var saved = GameFeatures.Load(runHybrid);
        Assert.Equal(("PPSA21567", "01.019.000", features.IntelConversion), (saved.TitleId, saved.Version, saved.IntelConversion));
        // Percents must never go down and must end at 100.
        Assert.Equal(percents.Order(), percents);
        Assert.Equal(100, percents.Last());
        Assert.Contains("wrote", File.ReadAllText(root.Combine("Logs", "setup-relinker.log")));

        var manager = new InstallationManager(root.Path);
        var state = await manager.GetInstallationStateAsync();
        Assert.True(state.IsInstalled);
        Assert.Equal(("PPSA21567", "01.019.000"), (state.GameTitleId, state.GameVersion));

        await manager.UninstallAsync();
        // Uninstall must leave every dump file's text unchanged, remove app0, the AstroBot
        // executables and the saved features, and keep kyty_gpu.dll.
        Assert.All(Release.GameFiles(), file => Assert.Equal(file.Value, File.ReadAllText(Path.Combine(dump, file.Key))));
        Assert.False(Directory.Exists(Path.Combine(runHybrid, "app0")));
        Assert.Empty(Directory.GetFiles(runHybrid, "AstroBot*"));
        Assert.Null(GameFeatures.Load(runHybrid));
        Assert.True(File.Exists(Path.Combine(runHybrid, "kyty_gpu.dll")));
    }

    [Theory]
    [InlineData(".zar", "its footer does not match")]
    [InlineData(".pkg", "Package or image validation failed: cannot read")]
    public async Task SetupFromArchiveOrPackage_TakesTheSetupFilesOut_AndValidatorJudgesTheSource(string extension, string damaged)
    {
        using var root = new TempRoot();
        string runHybrid = Release.Lay(root);
        // GameValidator runs the package reader beside the application.
        Stubs.Install("ps5pkgx", PackageReader.ToolPath());
        string source = root.Combine("game" + extension);
        WriteSource(source, Release.GameFiles());

        // The intact source must validate and report the title id and version read from its own
        // files.
        var info = await new GameValidator(0).ValidateGameDumpAsync(source);
        Assert.True(info.IsValid, info.ValidationError);
        Assert.Equal(("PPSA21567", "01.019.000"), (info.TitleId, info.Version));

        await new GameSetup(root.Path).RunAsync(source, null);
        // From an archive or package, setup takes out only eboot.bin, the module and param.json
        // into Build/ZarSource. data/level1.bin stays inside the source, which app0 then reads as
        // its image.
        string zarSource = root.Combine("Build", "ZarSource");
        Assert.Equal(new[] { "eboot.bin", "sce_module/libgame.prx", "sce_sys/param.json" },
            Directory.GetFiles(zarSource, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(zarSource, f).Replace('\\', '/')).Order());
        Assert.Equal(source, GameSetup.ReadApp0Image(runHybrid));
        Assert.Equal(Path.Combine(zarSource, "sce_sys"), GameSetup.ReadApp0Aliases(runHybrid)["sce_sys"]);
        var state = await new InstallationManager(root.Path).GetInstallationStateAsync();
        Assert.True(state.IsInstalled);
        Assert.Equal("PPSA21567", state.GameTitleId);
        // A null description means the link holds; after the move it names the missing source
        // path.
        Assert.Null(GameSetup.DescribeBrokenGameLink(runHybrid));

        File.Move(source, source + ".moved");
        Assert.Contains(source, GameSetup.DescribeBrokenGameLink(runHybrid));
        byte[] bytes = File.ReadAllBytes(source + ".moved");
        // The source is written back at half its length, so it exists again but is truncated, and
        // the validator must report that extension's damage message.
        File.WriteAllBytes(source, bytes[..(bytes.Length / 2)]);
        info = await new GameValidator(0).ValidateGameDumpAsync(source);
        Assert.False(info.IsValid);
        Assert.Contains(damaged, info.ValidationError);
    }

    [Fact]
    public async Task SetupFromADumpWhoseDataIsApp0Zar_ReadsTheDataFromThatArchive()
    {
        using var root = new TempRoot();
        string runHybrid = Release.Lay(root);
        var files = Release.GameFiles();
        // With the data folder replaced by app0.zar, setup must point the app0 image at that
        // archive inside the dump.
        files.Remove("data/level1.bin");
        files["app0.zar"] = "game data archive";
        string dump = Release.Dump(root, "dump", files);

        await new GameSetup(root.Path).RunAsync(dump, null);

        Assert.Equal(Path.Combine(dump, "app0.zar"), GameSetup.ReadApp0Image(runHybrid));
        Assert.True((await new InstallationManager(root.Path).GetInstallationStateAsync()).IsInstalled);
    }

    [Fact]
    public async Task RepairAndRebuild_ConvertAgain_AndAMovedDumpIsNamed()
    {
        using var root = new TempRoot();
        string runHybrid = Release.Lay(root);
        string dump = Release.Dump(root, "dump");
        // Repair and rebuild find the dump through the saved settings, since neither takes a path.
        SaveDumpPath(root, dump);
        var manager = new InstallationManager(root.Path);
        string exe = Path.Combine(runHybrid, "AstroBot.exe");

        // Repair converts again and records the title id in the saved settings.
        Assert.True(await manager.RepairAsync());
        Assert.Contains("# eboot-sha256: ", File.ReadAllText(exe));
        Assert.Equal("PPSA21567", new SettingsManager(root.Path).Load().GameTitleId);
        // A stale executable and a pipeline cache let the test check that rebuild rewrites the one
        // and deletes the other.
        File.WriteAllText(exe, "stale");
        Directory.CreateDirectory(Path.Combine(runHybrid, "_PipelineCache"));
        await manager.RebuildAsync();
        Assert.Contains("# eboot-sha256: ", File.ReadAllText(exe));
        Assert.False(Directory.Exists(Path.Combine(runHybrid, "_PipelineCache")));

        string moved = root.Combine("moved");
        Directory.Move(dump, moved);
        // Moving the dump breaks the link: the description names the old path, and the game no
        // longer counts as installed.
        Assert.Contains(dump, GameSetup.DescribeBrokenGameLink(runHybrid));
        Assert.False((await manager.GetInstallationStateAsync()).IsInstalled);
        // A rebuild that cannot find the dump leaves the installed game as it was.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.RebuildAsync());
        Assert.Contains("# eboot-sha256: ", File.ReadAllText(exe));
        // Saving the new path and repairing restores the link and the installed state.
        SaveDumpPath(root, moved);
        await manager.RepairAsync();
        Assert.Null(GameSetup.DescribeBrokenGameLink(runHybrid));
        Assert.True((await manager.GetInstallationStateAsync()).IsInstalled);
    }

    [Fact]
    public async Task Setup_RefusesWhatItCannotUse_AndNamesTheLogWhenTheConversionFails()
    {
        using var root = new TempRoot();
        string runHybrid = Release.Lay(root);
        string dump = Release.Dump(root, "dump");
        var setup = new GameSetup(root.Path);

        // A missing source path is refused, and the message includes that path.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => setup.RunAsync(root.Combine("nowhere"), null));
        Assert.Contains(root.Combine("nowhere"), error.Message);

        string runtimeFile = Path.Combine(runHybrid, "libs\\libkernel.prx");
        // A missing runtime file stops setup before app0 is created, and the message names the
        // file relative to the run folder.
        File.Delete(runtimeFile);
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => setup.RunAsync(dump, null));
        Assert.Contains("libs\\libkernel.prx", error.Message);
        Assert.False(Directory.Exists(Path.Combine(runHybrid, "app0")));
        // The file is put back so that the next failure comes from the tool alone.
        File.WriteAllText(runtimeFile, "shipped runtime file");

        // The tool cannot write the executables without the runtime template beside it.
        File.Delete(root.Combine("Tools", "AnyPS5", "astrobot"));
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => setup.RunAsync(dump, null));
        // The failure message names the relinker log, which holds the tool's own error. setup.log
        // repeats the message, and no features are saved.
        Assert.Contains(root.Combine("Logs", "setup-relinker.log"), error.Message);
        Assert.Contains("error: file not found", File.ReadAllText(root.Combine("Logs", "setup-relinker.log")));
        Assert.Contains(error.Message, File.ReadAllText(root.Combine("Logs", "setup.log")));
        Assert.Null(GameFeatures.Load(runHybrid));

        // With make_run_hybrid.py present under Tools/hybrid, repair takes the install for a
        // development one and refuses it.
        root.Write(Path.Combine("Tools", "hybrid", "make_run_hybrid.py"), "");
        SaveDumpPath(root, dump);
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => new InstallationManager(root.Path).RepairAsync());
        Assert.Contains("development install", error.Message);
    }

    [Fact]
    public async Task SetupWizard_InstallsAndSavesTheValidatedSource_WhenThePathIsChangedMeanwhile()
    {
        using var root = new TempRoot();
        Release.Lay(root);
        string dump = Release.Dump(root, "dump");
        var wizard = new SetupWizardViewModel(root.Path, null) { GameDumpPath = dump };
        wizard.GameInfo = new GameInfo { Path = dump, IsValid = true, TitleId = "PPSA21567", Version = "01.019.000" };

        wizard.InstallCommand.Execute(null);
        // The path changes while the install runs; the saved path must still be the dump that
        // GameInfo validated.
        wizard.GameDumpPath = root.Combine("elsewhere");
        while (wizard.IsInstalling) await Task.Delay(50);

        Assert.False(wizard.ShowError, wizard.ValidationError);
        var saved = new SettingsManager(root.Path).Load();
        Assert.Equal((dump, "01.019.000", true), (saved.GameDumpPath, saved.GameVersion, saved.FirstRunComplete));
    }

    [Fact]
    public async Task DevelopmentBuild_FindsItsPrerequisitesUnderTheLauncherRoot()
    {
        using var root = new TempRoot();
        // The prerequisites sit under the launcher root's Build, build and source folders, so the
        // only error left is the missing build script.
        foreach (string library in new[] { "libc.prx", "libkernel.prx", "libScePad.prx", "libAstroHybridHost.prx" })
            root.Write(Path.Combine("Build", "anyps5", "core", "libs", "libs", library), "library");
        root.Write(Path.Combine("build", "kyty-gpu", "kyty_gpu.dll"), "gpu");
        root.Write(Path.Combine("source", "kyty", "src", "hybrid", "kytyGpuNids.inc"), "nids");
        var build = new BuildManager(root.Path);
        var errors = new List<string>();
        build.ErrorOccurred += errors.Add;

        // The build fails and raises ErrorOccurred exactly once, with the script's full path.
        Assert.False(await build.BuildRunHybridAsync(root.Combine("dump")));
        Assert.Equal(new[] { "Build script not found: " + root.Combine("Tools", "hybrid", "make_run_hybrid.py") }, errors);
    }

    /// <summary>
    /// OtherRegion has another title id but a localized title name the validator accepts; OtherGame
    /// differs in both title id and name, so it is refused.
    /// </summary>
    public const string OtherRegion = """{"titleId":"PPSA99999","localizedParameters":{"ja-JP":{"titleName":"アストロボット"},"en-US":{"titleName":"ASTRO BOT™"}}}""";
    public const string OtherGame = """{"titleId":"PPSA11111","localizedParameters":{"en-US":{"titleName":"ASTRO BOT Rescue Mission"}}}""";

    [Theory]
    [InlineData("{not json", true)]
    [InlineData("[1]", true)]
    [InlineData("""{"contentVersion":"01.019.000"}""", true)]
    [InlineData(OtherRegion, true)]
    [InlineData(OtherGame, false)]
    public async Task Validator_ToleratesTextThatIsNoParamFile_AndKnowsOtherRegionsByTitleName(string param, bool valid)
    {
        using var root = new TempRoot();
        var files = Release.GameFiles(param);
        string zar = root.Combine("game.zar");
        WriteSource(zar, files);

        // Each param is checked both in a dump folder and inside a .zar, so both readers must
        // reach the same verdict.
        foreach (string source in new[] { Release.Dump(root, "dump", files), zar })
        {
            var info = await new GameValidator(0).ValidateGameDumpAsync(source);
            Assert.True(valid == info.IsValid, source + ": " + info.ValidationError);
            if (!valid) Assert.Contains("does not appear to be Astro Bot", info.ValidationError);
        }
    }

    /// <summary>
    /// Stores the dump path in saved settings, which is how repair and rebuild find the dump in
    /// these tests.
    /// </summary>
    private static void SaveDumpPath(TempRoot root, string dump)
    {
        var settings = new SettingsManager(root.Path);
        var saved = settings.Load();
        saved.GameDumpPath = dump;
        settings.Save(saved);
    }

    /// <summary>A package for the reader stand-in (a zip) or a ZArchive, by the extension.</summary>
    private static void WriteSource(string path, Dictionary<string, string> files)
    {
        // Any extension other than .zar gets a zip whose entries are named by the dictionary keys,
        // slashes included.
        if (path.EndsWith(".zar")) { WriteZArchive(path, files); return; }
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        zip.Comment = "UP9000-PPSA21567_00-ASTROBOT00000000";
        foreach (var file in files)
            using (var writer = new StreamWriter(zip.CreateEntry(file.Key).Open())) writer.Write(file.Value);
    }

    /// <summary>
    /// A ZArchive ZArchiveReader accepts: the file data padded to whole 64 KiB blocks, each stored
    /// as is (a stored size of 0x10000), then the offset, name and node tables and the footer.
    /// </summary>
    private static void WriteZArchive(string path, Dictionary<string, string> files)
    {
        // data holds file contents back to back, names holds length-prefixed names, and nodes
        // holds four 32-bit fields per entry.
        var data = new MemoryStream();
        var names = new MemoryStream();
        // Node 0 is the root folder; its child start and count are filled in when it is dequeued.
        var nodes = new List<uint[]> { new uint[] { 0x7FFFFFFF, 0, 0, 0 } };
        // Breadth first, so the children of each folder sit side by side in the node table.
        var folders = new Queue<(string Prefix, int Index)>();
        folders.Enqueue(("", 0));
        while (folders.Count > 0)
        {
            var (prefix, index) = folders.Dequeue();
            // Children are the distinct first path segments under the prefix; for example, prefix
            // "sce_sys/" over "sce_sys/param.json" yields "param.json", and the empty prefix
            // matches every key.
            var children = files.Keys.Where(k => k.StartsWith(prefix)).Select(k => k.Substring(prefix.Length).Split('/')[0]).Distinct().ToList();
            // Children are appended next, so the folder's first child index is the current node
            // count.
            nodes[index][1] = (uint)nodes.Count;
            nodes[index][2] = (uint)children.Count;
            foreach (string child in children)
            {
                uint nameOffset = (uint)names.Length;
                byte[] nameBytes = Encoding.UTF8.GetBytes(child);
                // Each name is one length byte followed by its UTF-8 bytes, so a name can be at
                // most 255 bytes.
                names.WriteByte((byte)nameBytes.Length);
                names.Write(nameBytes);
                // A key equal to prefix + child is a file; any other child is a folder with deeper
                // keys.
                if (files.TryGetValue(prefix + child, out string text))
                {
                    byte[] content = Encoding.UTF8.GetBytes(text);
                    // A file node holds its name offset with the top bit set, then its offset in
                    // data and its length.
                    nodes.Add(new[] { 0x80000000 | nameOffset, (uint)data.Length, (uint)content.Length, 0u });
                    data.Write(content);
                }
                else
                {
                    // The folder's index is taken before the node is added, so it points at the
                    // node appended on the next line.
                    folders.Enqueue((prefix + child + "/", nodes.Count));
                    nodes.Add(new[] { nameOffset, 0u, 0u, 0u });
                }
            }
        }
        // Rounds up to whole 64 KiB: 100 bytes become 65536, 65536 stays 65536, and 0 stays 0.
        data.SetLength((data.Length + 0xFFFF) / 0x10000 * 0x10000);

        var output = new MemoryStream();
        output.Write(data.ToArray());
        long offsets = output.Length;
        // There is one offset record per 16 blocks: an 8-byte start offset, then sixteen 2-byte
        // 0xFFFF entries, one per block, so a single block still gets a full record.
        for (long block = 0; block < data.Length / 0x10000; block += 16)
        {
            WriteBigEndian(output, (ulong)(block * 0x10000), 8);
            for (int slot = 0; slot < 16; slot++) WriteBigEndian(output, 0xFFFF, 2);
        }
        long nameTable = output.Length;
        output.Write(names.ToArray());
        long nodeTable = output.Length;
        foreach (uint field in nodes.SelectMany(node => node)) WriteBigEndian(output, field, 4);
        long end = output.Length;
        // The footer begins with four offset and size pairs, for data, the offset records, the
        // names and the nodes, each written as 8 bytes.
        foreach (long field in new[] { 0, offsets, offsets, nameTable - offsets, nameTable, nodeTable - nameTable, nodeTable, end - nodeTable })
            WriteBigEndian(output, (ulong)field, 8);
        output.Write(new byte[64]);
        // The total size is end plus the 0x90-byte footer: 64 bytes of pairs, 64 zero bytes, this
        // 8-byte size and the two 4-byte values, 144 in all.
        WriteBigEndian(output, (ulong)(end + 0x90), 8);
        WriteBigEndian(output, 0x61BF3A01, 4);
        WriteBigEndian(output, 0x169F52D6, 4);
        File.WriteAllBytes(path, output.ToArray());
    }

    private static void WriteBigEndian(Stream stream, ulong value, int bytes)
    {
        // Writes the low count of bytes, most significant first: 0x1234 with 2 bytes gives 0x12
        // then 0x34, and any higher bytes are dropped.
        for (int i = bytes - 1; i >= 0; i--) stream.WriteByte((byte)(value >> (8 * i)));
    }
}
