using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace AstroHybrid.App.Services
{
    /// <summary>
    /// Vulkan shader preparation before the emulator window opens. The runtime
    /// compiles the shaders named in the bundled list into its New-format shader
    /// cache and journal, then reports on its console that it is done.
    /// </summary>
    public static class ShaderPrep
    {
        public enum Result
        {
            /// <summary>Shaders prepared, nothing more to wait for.</summary>
            Done,
            /// <summary>No bundled shader list exists; the guest compiles on demand.</summary>
            NoList,
            /// <summary>The runtime stopped before reporting completion.</summary>
            Failed,
            /// <summary>The player stopped before shader preparation finished.</summary>
            Cancelled,
        }

        /// <summary>
        /// The marker lives inside _PipelineCache, so clearing that cache also forces preparation
        /// to run again.
        /// </summary>
        private const string MarkerFile = "astrohybrid-prepared.txt";

        /// <summary>
        /// The runtime prints its effective startup environment here so updates
        /// can record which launcher switches actually changed. Enabling it
        /// suppresses the normal splash, so it must never be a shipped default.
        /// </summary>
        public const string PrintEnvironmentVariable = "ASTROHYBRID_PRINT_ENV";

        public static string ListPath(string runHybrid)
        {
            return Path.Combine(runHybrid, "PipelineLists", "PPSA21567.kyplst");
        }

        /// <summary>
        /// Hybrid Illusions pipeline list for the PPSA21567 guest->host shim layer
        /// (Tools/hybrid/build_hybrid_illusions_list.py). Consumed by libc_host ->
        /// kyty_gpu.dll through the launch environment contract
        /// KYTY_PIPELINE_LIST_CROSS (repeatable, colon-separated entries).
        /// </summary>
        public const string HybridListFile = "PPSA21567.hybrid.kyplst";

        public static string HybridListPath(string runHybrid)
        {
            return Path.Combine(runHybrid, "PipelineLists", HybridListFile);
        }

        /// <summary>
        /// Environment entries (repeatable KYTY_PIPELINE_LIST / KYTY_PIPELINE_LIST_CROSS
        /// values, colon-separated like any PATH) in replay order.
        ///
        /// KYTY_PIPELINE_LIST_CROSS entries stay included during this transition: a
        /// current kyty_gpu.dll ignores them because host-produced rows are routed
        /// automatically by the runtime's own shim classifier, and they become
        /// meaningful against any DLL that still routes by hand.
        /// </summary>
        public static IReadOnlyList<string> ListSettings(string runHybrid)
        {
            var entries = new List<string>();
            if (File.Exists(ListPath(runHybrid)))
            {
                // The main list is signalled by the literal "1", while the hybrid list is passed
                // as a path relative to the game folder. The main list always comes first.
                entries.Add("1");
            }

            if (File.Exists(HybridListPath(runHybrid)))
            {
                entries.Add(Path.Combine("PipelineLists", HybridListFile));
            }

            // The result is empty when neither list exists, and Needed then returns false.
            return entries;
        }

        /// <summary>
        /// Preparation is keyed by its inputs (renderer, list, switches, drivers),
        /// not by a one-time marker, so an update that changes any of them re-runs.
        /// </summary>
        private static string MarkerPath(string runHybrid)
        {
            return Path.Combine(runHybrid, "_PipelineCache", MarkerFile);
        }

        /// <summary>
        /// The executable this build starts, mirroring runtime/launch/astrobot_launch.cpp:
        /// ASTROHYBRID_EXE overrides, otherwise the first existing of the three names.
        /// </summary>
        public static string? ExecutablePath(
            string runHybrid,
            IReadOnlyDictionary<string, string> variables)
        {
            string? name = EffectiveValue(variables, "ASTROHYBRID_EXE");
            if (!string.IsNullOrEmpty(name))
            {
                string explicitPath = Path.Combine(runHybrid, name);
                // A name that is set must exist. Otherwise this returns null and does not fall
                // back to the defaults.
                return File.Exists(explicitPath) ? explicitPath : null;
            }

            // Order matters: the first existing name wins, so the SoftAssert variant shadows the
            // others.
            string[] defaults = { "AstroBot-NonRT-SoftAssert.exe", "AstroBot-NonRT.exe", "AstroBot.exe" };
            return defaults
                .Select(n => Path.Combine(runHybrid, n))
                .FirstOrDefault(File.Exists);
        }

        private static string? EffectiveValue(
            IReadOnlyDictionary<string, string> variables, string name)
        {
            // A launcher variable overrides the process environment whenever its key is present,
            // whatever its value.
            return variables.TryGetValue(name, out string? local) ? local : Environment.GetEnvironmentVariable(name);
        }

        /// <summary>
        /// True when preparation is wanted and not already done for the current
        /// renderer/list/switch set.
        /// </summary>
        public static bool Needed(
            string runHybrid,
            IReadOnlyDictionary<string, string> variables,
            IReadOnlyDictionary<string, string>? launchEnvironment = null)
        {
            try
            {
                // Only the exact value "0" disables preparation, and any one of the three is
                // enough.
                if (EffectiveValue(variables, "ASTROHYBRID_SHADER_PREP") == "0"
                    || EffectiveValue(variables, "ASTROHYBRID_SHADER_LIST") == "0"
                    || EffectiveValue(variables, "ASTROHYBRID_SHADER_CACHE") == "0")
                {
                    return false;
                }

                // Nothing can be prepared without a list and an executable to run it.
                if (ListSettings(runHybrid).Count == 0 || ExecutablePath(runHybrid, variables) is null)
                {
                    return false;
                }

                string marker = MarkerPath(runHybrid);
                // Any difference in the stored key, including a changed driver or switch, means
                // preparation runs again.
                return !File.Exists(marker)
                    || File.ReadAllText(marker).Trim() != Key(runHybrid, variables, launchEnvironment);
            }
            catch
            {
                // A failed check skips preparation rather than blocking the launch.
                return false;
            }
        }

        public static void MarkDone(
            string runHybrid,
            IReadOnlyDictionary<string, string> variables,
            IReadOnlyDictionary<string, string>? launchEnvironment = null)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(runHybrid, "_PipelineCache"));
                // The key is written without a newline; Needed trims anyway.
                File.WriteAllText(MarkerPath(runHybrid), Key(runHybrid, variables, launchEnvironment));
            }
            catch
            {
                // The cache is an optimization; a missing marker only repeats the prep.
            }
        }

        private static string Key(
            string runHybrid,
            IReadOnlyDictionary<string, string> variables,
            IReadOnlyDictionary<string, string>? launchEnvironment)
        {
            // A 1048576-byte file stamps as "1048576:" followed by its UTC write ticks. An absent
            // file stamps as "none".
            string Stamp(FileInfo f) => f.Exists ? $"{f.Length}:{f.LastWriteTimeUtc.Ticks}" : "none";

            string dll = Stamp(new FileInfo(Path.Combine(runHybrid, "kyty_gpu.dll")));
            string list = Stamp(new FileInfo(ListPath(runHybrid)));
            string preset = Stamp(new FileInfo(Path.Combine(runHybrid, "u59-preset.json")));
            string? exe = ExecutablePath(runHybrid, variables);
            // The file name is part of the key, so switching executable variants re-runs
            // preparation even at equal size.
            string variant = exe is null ? "none" : Path.GetFileName(exe) + " " + Stamp(new FileInfo(exe));
            // "auto" when ANYPS5_GPU is unset in both the variables and the process environment.
            string gpu = EffectiveValue(variables, "ANYPS5_GPU") ?? "auto";
            var hybridList = new FileInfo(HybridListPath(runHybrid));
            // This segment appears only when the hybrid list exists, so adding or removing that
            // list changes the key.
            string hybrid = hybridList.Exists ? " | hybrid list " + Stamp(hybridList) : "";
            // The real launch environment is preferred. Without it, the process environment
            // overlaid with the variables stands in.
            string switches = SwitchDigest(launchEnvironment ?? FallbackEnvironment(variables));
            return $"renderer {dll} | list {list}{hybrid} | preset {preset} | variant {variant} | gpu {gpu} | switches {switches} | drivers {Drivers()}";
        }

        /// <summary>
        /// The process environment overlaid with the launcher's variables, used
        /// when the actual launch environment is not known.
        /// </summary>
        private static Dictionary<string, string> FallbackEnvironment(
            IReadOnlyDictionary<string, string> variables)
        {
            // Names are case-insensitive, and the launcher's variables override same-named process
            // entries.
            var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
            {
                if (entry.Key is string name && entry.Value is string value)
                {
                    environment[name] = value;
                }
            }
            foreach (var pair in variables)
            {
                environment[pair.Key] = pair.Value;
            }
            return environment;
        }

        public static string SwitchDigest(IReadOnlyDictionary<string, string> environment)
        {
            // Bps uses KYTY_gpu_window_* (and similar) — match any KYTY_* name.
            var switches = new StringBuilder();
            // Sorting by upper-cased name makes the digest independent of dictionary order and
            // name case.
            foreach (var pair in environment
                .Where(entry => entry.Key.StartsWith("KYTY_", StringComparison.OrdinalIgnoreCase)
                                && !RuntimeOnlySwitches.Contains(entry.Key))
                .OrderBy(entry => entry.Key.ToUpperInvariant(), StringComparer.Ordinal))
            {
                // Values keep their case, so changing only a value's case changes the digest.
                switches.Append(pair.Key.ToUpperInvariant()).Append('=').Append(pair.Value).Append('\n');
            }
            using var hash = SHA256.Create();
            // Only the first 8 hash bytes are kept, giving 16 hex characters.
            return string.Concat(hash.ComputeHash(Encoding.UTF8.GetBytes(switches.ToString()))
                .Take(8).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// ASTROHYBRID_PRINT_ENV lines ("NAME=value") into a map.
        /// </summary>
        public static Dictionary<string, string> ParseEnvironment(IEnumerable<string> lines)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines)
            {
                int split = line.IndexOf('=');
                // Lines without '=' or starting with '=' are skipped. A value may itself contain
                // '=' because only the first one splits. A later duplicate name overwrites an
                // earlier one.
                if (split > 0)
                {
                    map[line.Substring(0, split)] = line.Substring(split + 1);
                }
            }
            // The print flag itself is dropped so that turning it on never alters the switch
            // digest.
            map.Remove(PrintEnvironmentVariable);
            return map;
        }

        private static string Drivers()
        {
            try
            {
                var versions = new List<string>();
                using var searcher = new ManagementObjectSearcher("SELECT Name, DriverVersion, PNPDeviceID FROM Win32_VideoController");
                foreach (ManagementObject gpu in searcher.Get())
                {
                    string pnp = gpu["PNPDeviceID"]?.ToString() ?? "";
                    // Only adapters whose PNP id begins with PCI are counted.
                    if (pnp.StartsWith("PCI", StringComparison.OrdinalIgnoreCase))
                    {
                        versions.Add($"{gpu["Name"]} {gpu["DriverVersion"]}");
                    }
                }
                // Sorting keeps the key stable when adapters enumerate in a different order.
                versions.Sort(StringComparer.Ordinal);
                return versions.Count == 0 ? "unknown" : string.Join(", ", versions);
            }
            catch
            {
                // A failed query yields "unknown". A later successful query then changes the key
                // and prepares once more.
                return "unknown";
            }
        }

        /// <summary>
        /// User-facing step text for a runtime console line, or null for lines the
        /// progress window does not show directly.
        /// </summary>
        public static string? Step(string line)
        {
            // Ordinal prefix matching means the runtime's console text must keep these exact
            // prefixes.
            if (line.StartsWith("Pipeline list:", StringComparison.Ordinal) && line.Contains("shaders match"))
            {
                return "Loading shader list...";
            }
            if (line.StartsWith("Prepare shaders: building", StringComparison.Ordinal))
            {
                return "Compiling shaders and pipelines...";
            }
            if (line.StartsWith("Pipeline journal: replay done", StringComparison.Ordinal))
            {
                return "Saving shader cache...";
            }
            return null;
        }

        public static bool IsDone(string line)
        {
            return line.StartsWith("Prepare shaders: done", StringComparison.Ordinal);
        }

        public static bool IsNoList(string line)
        {
            return line.StartsWith("Prepare shaders: no usable pipeline list", StringComparison.Ordinal);
        }

        /// <summary>
        /// Switches read per run or per boot that never influence rendered shader
        /// output, so changing them must not repeat preparation.
        /// </summary>
        private static readonly HashSet<string> RuntimeOnlySwitches = new(StringComparer.OrdinalIgnoreCase)
        {
            "KYTY_GPU_WIDTH", "KYTY_GPU_HEIGHT", "KYTY_GPU_FULLSCREEN", "KYTY_GPU_PRESENT_MODE",
            "KYTY_GPU_HOST_MODULE", "KYTY_CP_PRIORITY", "KYTY_SUBMIT_WAIT_BEFORE_SIGNAL",
            "KYTY_HANG_WATCHDOG", "KYTY_PIPELINE_LIST", "KYTY_PIPELINE_LIST_CROSS",
            // Hybrid Illusions preparation gate: consumed per boot by libc_host,
            // never part of any shader identity
            "KYTY_PIPELINE_LIST_PREPARE",
        };
    }
}
