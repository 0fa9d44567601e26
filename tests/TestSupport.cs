using AstroHybrid.App.Services;

// Tests write stand-in executables and start processes: run one at a time, so no process is
// forked while another test still holds a freshly written executable open (Linux refuses to
// start a file open for writing).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AstroHybrid.Tests;

/// <summary>A fresh temporary folder, removed again on Dispose.</summary>
internal sealed class TempRoot : IDisposable
{
    public TempRoot()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "astrohybrid-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public string Combine(params string[] parts) => System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray());

    /// <summary>Writes a file, creating its folders, and returns its path.</summary>
    public string Write(string relative, string content)
    {
        string file = Combine(relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
        File.WriteAllText(file, content);
        return file;
    }

    public void Dispose()
    {
        // Links are removed as links, so nothing behind them is touched.
        try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>The stand-ins of stubs/, installed under the names the launcher runs.</summary>
internal static class Stubs
{
    public static string Folder
    {
        get
        {
            for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
                if (Directory.Exists(System.IO.Path.Combine(directory.FullName, "stubs")) && Directory.Exists(System.IO.Path.Combine(directory.FullName, "src")))
                    return System.IO.Path.Combine(directory.FullName, "stubs");
            throw new DirectoryNotFoundException("stubs/ not found above " + AppContext.BaseDirectory);
        }
    }

    /// <summary>Copies a stand-in to destination with its run bit and returns destination.</summary>
    public static string Install(string stub, string destination)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination));
        File.Copy(System.IO.Path.Combine(Folder, stub), destination, true);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(destination, File.GetUnixFileMode(destination) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        return destination;
    }
}

/// <summary>Launcher roots laid out like a release, and the files of a small game dump.</summary>
internal static class Release
{
    /// <summary>The runtime files a release ships in Build/RunHybrid and the stand-ins under their names.</summary>
    public static string Lay(TempRoot root)
    {
        foreach (var file in InstallationManager.RequiredFiles.Where(f => f != "AstroBot.exe"))
            root.Write(System.IO.Path.Combine("Build", "RunHybrid", file), "shipped runtime file");
        Stubs.Install("anyps5", root.Combine("Tools", "AnyPS5", "anyps5.exe"));
        Stubs.Install("astrobot", root.Combine("Tools", "AnyPS5", "astrobot"));
        Stubs.Install("ps5pkgx", PackageReader.ToolPath(root.Path));
        return root.Combine("Build", "RunHybrid");
    }

    public const string Param = """{"titleId":"PPSA21567","contentVersion":"01.019.000","localizedParameters":{"defaultLanguage":"en-US","en-US":{"titleName":"ASTRO BOT"}}}""";

    /// <summary>A dump's files by relative path ('/' separated): eboot.bin, sce_sys, sce_module, data.</summary>
    public static Dictionary<string, string> GameFiles(string param = Param) => new()
    {
        ["eboot.bin"] = "eboot of the test game",
        ["sce_sys/param.json"] = param,
        ["sce_module/libgame.prx"] = "module",
        ["data/level1.bin"] = "level data",
    };

    /// <summary>Writes the files as a dump folder and returns it.</summary>
    public static string Dump(TempRoot root, string folder, Dictionary<string, string> files = null)
    {
        foreach (var file in files ?? GameFiles()) root.Write(System.IO.Path.Combine(folder, file.Key), file.Value);
        return root.Combine(folder);
    }
}
