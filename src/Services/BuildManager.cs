/*
 * Drives a build pipeline under a root directory. It finds a working Python interpreter, checks
 * that required library files, a GPU DLL and an include file exist, and runs a build script as a
 * child process. It then confirms the expected output files and writes an installation manifest
 * listing everything under the output folder. Progress goes out two ways: through the optional
 * IProgress<SetupStep> callback and through the ProgressChanged and ProgressPercentChanged events.
 * Failures are reported through ErrorOccurred and a false return rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using AstroHybrid.App.Models;

namespace AstroHybrid.App.Services;

public class BuildManager
{
    /// <summary>
    /// Base for every path this class checks, runs in or writes to.
    /// </summary>
    private readonly string _rootDirectory;
    /// <summary>
    /// Cached interpreter command, filled on the first read of PythonPath.
    /// </summary>
    private string? _pythonPath;

    /// <summary>
    /// Carries stage messages, every non-empty line the build script writes (stderr lines prefixed
    /// "[ERR]") and missing-file notices; script lines arrive from process reader callbacks, so
    /// handlers may run on a background thread.
    /// </summary>
    public event Action<string>? ProgressChanged;
    public event Action<int>? ProgressPercentChanged;
    public event Action<string>? ErrorOccurred;

    public BuildManager(string rootDirectory)
    {
        _rootDirectory = rootDirectory;
    }

    /// <summary>
    /// FindPython never returns null, so the probe runs at most once per instance and later reads
    /// reuse the cached result.
    /// </summary>
    private string PythonPath => _pythonPath ??= FindPython();

    private string FindPython()
    {
        // Tried in order; the first two are bare commands that the OS resolves through PATH, the
        // rest are absolute install locations.
        string[] candidates = { "python", "python3", "C:\\Python311\\python.exe", "C:\\Python310\\python.exe",
            "C:\\Python39\\python.exe", "C:\\Program Files\\Python311\\python.exe", "C:\\Program Files\\Python310\\python.exe" };
        foreach (var c in candidates)
        {
            try
            {
                // A candidate that cannot be started throws, and the empty catch below moves on to
                // the next one.
                var psi = new ProcessStartInfo(c, "--version") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
                using var p = Process.Start(psi);
                if (p != null)
                {
                    p.WaitForExit(2000);
                    // A candidate that has not exited within 2 s makes ExitCode throw, which the
                    // catch also treats as unusable.
                    if (p.ExitCode == 0) return c;
                }
            }
            catch { }
        }
        // If nothing answered, the bare command is still returned, so the prerequisite check's own
        // --version run fails and reports the problem.
        return "python";
    }

    /// <summary>
    /// Runs the stages in a fixed order, reporting 5, 20, 85, 95 and 100 percent; the first failing
    /// stage raises ErrorOccurred and returns false, and any exception is turned into the same
    /// result; gameDumpPath is used only when writing the manifest.
    /// </summary>
    public async Task<bool> BuildRunHybridAsync(string gameDumpPath, IProgress<SetupStep>? progress = null)
    {
        try
        {
            progress?.Report(new SetupStep { Name = "Checking prerequisites", Description = "Verifying build dependencies...", ProgressPercent = 5 });
            ReportProgress("Checking prerequisites...", 5);

            if (!await CheckPrerequisitesAsync())
            {
                ErrorOccurred?.Invoke("Missing prerequisites. Please install Python and ensure AnyPS5 is built.");
                return false;
            }

            progress?.Report(new SetupStep { Name = "Building RunHybrid", Description = "Creating hybrid runtime with Kyty GPU stack...", ProgressPercent = 20 });
            ReportProgress("Building RunHybrid...", 20);

            var scriptPath = Path.Combine(_rootDirectory, "Tools", "hybrid", "make_run_hybrid.py");
            if (!File.Exists(scriptPath))
            {
                ErrorOccurred?.Invoke($"Build script not found: {scriptPath}");
                return false;
            }

            // Set only in the child process environment, not in this process.
            var env = new Dictionary<string, string> { ["ASTROHYBRID_KYTY_GPU"] = "pgo" };
            // "-I" runs Python in isolated mode, so PYTHON* environment variables and the user
            // site-packages do not affect the script; success means exit code 0.
            var success = await RunProcessAsync(PythonPath, $"-I \"{scriptPath}\"", _rootDirectory, env, progress);

            if (!success)
            {
                ErrorOccurred?.Invoke("Failed to build RunHybrid. Check the logs for details.");
                return false;
            }

            progress?.Report(new SetupStep { Name = "Verifying installation", Description = "Checking generated files...", ProgressPercent = 85 });
            ReportProgress("Verifying installation...", 85);

            if (!VerifyRunHybridOutput())
            {
                ErrorOccurred?.Invoke("RunHybrid build completed but required files are missing.");
                return false;
            }

            progress?.Report(new SetupStep { Name = "Generating manifest", Description = "Creating installation manifest...", ProgressPercent = 95 });
            ReportProgress("Generating manifest...", 95);

            // Reached only after output verification passes, so a manifest is never written for an
            // incomplete build.
            await GenerateInstallationManifestAsync(gameDumpPath);

            progress?.Report(new SetupStep { Name = "Complete", Description = "Installation successful!", ProgressPercent = 100, IsComplete = true });
            ReportProgress("Installation complete!", 100);
            return true;
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke($"Build error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns false instead of throwing; all checks must pass: the interpreter runs, all four .prx
    /// files exist, at least one of the two kyty_gpu.dll builds exists, and the NID include file
    /// exists.
    /// </summary>
    private async Task<bool> CheckPrerequisitesAsync()
    {
        try
        {
            var psi = new ProcessStartInfo(PythonPath, "--version") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            using var proc = Process.Start(psi);
            if (proc == null) return false;
            // If the interpreter has not exited within 2 s, reading ExitCode throws and the catch
            // reports a missing prerequisite.
            await WaitForExitAsync(proc, 2000);
            if (proc.ExitCode != 0) return false;
        }
        catch { return false; }

        var anypsLibs = Path.Combine(_rootDirectory, "Build", "anyps5", "core", "libs", "libs");
        var requiredPrx = new[]
        {
            "libc.prx", "libkernel.prx", "libScePad.prx", "libAstroHybridHost.prx"
        };
        foreach (var f in requiredPrx)
        {
            if (!File.Exists(Path.Combine(anypsLibs, f))) return false;
        }

        // Either build directory satisfies the check; the loop stops at the first DLL found.
        var kytyDlls = new[] { Path.Combine(_rootDirectory, "build", "kyty-gpu-pgo", "kyty_gpu.dll"), Path.Combine(_rootDirectory, "build", "kyty-gpu", "kyty_gpu.dll") };
        bool hasDll = false;
        foreach (var d in kytyDlls) { if (File.Exists(d)) { hasDll = true; break; } }
        if (!hasDll) return false;

        var nidsFile = Path.Combine(_rootDirectory, "source", "kyty", "src", "hybrid", "kytyGpuNids.inc");
        if (!File.Exists(nidsFile)) return false;

        return true;
    }

    /// <summary>
    /// Starts the process, forwards each output line as it arrives, polls every 500 ms until exit
    /// and returns true only for exit code 0.
    /// </summary>
    private async Task<bool> RunProcessAsync(string fileName, string arguments, string workingDirectory, Dictionary<string, string>? envVars, IProgress<SetupStep>? progress)
    {
        var psi = new ProcessStartInfo(fileName, arguments)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        if (envVars != null)
        {
            foreach (var kv in envVars)
                psi.EnvironmentVariables[kv.Key] = kv.Value;
        }

        using var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        var outputLines = new List<string>();

        process.OutputDataReceived += (s, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                // Locked because stdout and stderr handlers can run at the same time on different
                // threads.
                lock (outputLines) outputLines.Add(e.Data);
                ProgressChanged?.Invoke(e.Data);
            }
        };
        process.ErrorDataReceived += (s, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                lock (outputLines) outputLines.Add($"[ERR] {e.Data}");
                ProgressChanged?.Invoke($"[ERR] {e.Data}");
            }
        };

        process.Start();
        // The asynchronous line readers can only begin after Start, and both streams must be
        // drained so the child never blocks on a full pipe.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        while (!process.HasExited)
            await Task.Delay(500);

        await WaitForExitAsync(process);
        return process.ExitCode == 0;
    }

    /// <summary>
    /// Checks the RequiredFiles list under Build/RunHybrid, then the app0 directory; the first
    /// missing item is named through ProgressChanged and stops the check.
    /// </summary>
    private bool VerifyRunHybridOutput()
    {
        var runDir = Path.Combine(_rootDirectory, "Build", "RunHybrid");
        foreach (var f in InstallationManager.RequiredFiles)
        {
            if (!File.Exists(Path.Combine(runDir, f)))
            {
                ProgressChanged?.Invoke($"Missing required file: {f}");
                return false;
            }
        }

        if (!Directory.Exists(Path.Combine(runDir, "app0")))
        {
            ProgressChanged?.Invoke("app0 junction not found");
            return false;
        }

        return true;
    }

    private Task GenerateInstallationManifestAsync(string gameDumpPath)
    {
        var manifest = InstallationManager.CreateManifest(_rootDirectory, gameDumpPath, "01.019.000", "PPSA21567", null);
        manifest.Files = GetInstalledFiles();
        InstallationManager.SaveManifest(_rootDirectory, manifest);
        return Task.CompletedTask;
    }

    private string[] GetInstalledFiles()
    {
        var runDir = Path.Combine(_rootDirectory, "Build", "RunHybrid");
        var files = new List<string>();
        if (Directory.Exists(runDir))
        {
            foreach (var f in Directory.GetFiles(runDir, "*.*", SearchOption.AllDirectories))
            {
                // Strips the directory plus one separator, e.g. "C:\r\Build\RunHybrid\app0\a.bin"
                // becomes "app0\a.bin".
                var rel = f.Substring(runDir.Length + 1);
                files.Add(rel);
            }
        }
        return files.ToArray();
    }

    private void ReportProgress(string message, int percent)
    {
        ProgressChanged?.Invoke(message);
        ProgressPercentChanged?.Invoke(percent);
    }

    /// <summary>
    /// Returns true once the process has exited and false if timeoutMs elapses first; zero or
    /// negative waits with no limit. The Exited handler is attached before HasExited is checked, so
    /// an exit between the two steps is not missed; RunContinuationsAsynchronously keeps the
    /// awaiting code from running inline on the event thread.
    /// </summary>
    private static async Task<bool> WaitForExitAsync(Process process, int timeoutMs = -1)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        process.EnableRaisingEvents = true;
        process.Exited += (s, e) => tcs.TrySetResult(true);
        if (process.HasExited) return true;
        if (timeoutMs <= 0) { await tcs.Task; return true; }
        var task = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
        return task == tcs.Task;
    }
}
