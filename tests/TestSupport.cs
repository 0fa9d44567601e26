using AstroHybrid.App.Services;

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
