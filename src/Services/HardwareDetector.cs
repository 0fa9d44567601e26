using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace AstroHybrid.App.Services
{
    /// <summary>
    /// Reads the processor, memory, primary screen and graphics cards. A query that is not
    /// available leaves its values unknown (0, null, no cards), and detection still returns.
    /// </summary>
    public class HardwareDetector
    {
        private const int CurrentSettings = -1;

        public HardwareInfo DetectHardware()
        {
            var info = new HardwareInfo();
            foreach (var cpu in Query("SELECT Name FROM Win32_Processor"))
            {
                // Processor names carry padding spaces.
                info.CpuName = cpu["Name"]?.ToString().Trim();
                break;
            }
            foreach (var system in Query("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                info.RamGb = (int)Math.Round(Convert.ToDouble(system["TotalPhysicalMemory"]) / (1L << 30));
            foreach (var gpu in Query("SELECT Name, AdapterRAM, PNPDeviceID FROM Win32_VideoController"))
            {
                // As in ShaderPrep, only adapters whose PNP id begins with PCI are cards.
                if (!(gpu["PNPDeviceID"]?.ToString() ?? "").StartsWith("PCI", StringComparison.OrdinalIgnoreCase)) continue;
                string name = gpu["Name"]?.ToString() ?? "";
                var adapter = new GpuAdapter { Name = name, VramMb = VramMb(name, Convert.ToInt64(gpu["AdapterRAM"])) };
                // WMI has no such flag, so the name decides: Intel graphics other than the Arc A and
                // B cards, and AMD's "... Graphics" (the processors' Radeon), are integrated.
                adapter.IsIntegrated = adapter.Vendor == "Intel"
                    ? !Regex.IsMatch(name, @"Arc\S*\s+(Pro\s+)?[AB]\d{3}", RegexOptions.IgnoreCase)
                    : adapter.Vendor == "AMD" && name.TrimEnd().EndsWith("Graphics", StringComparison.OrdinalIgnoreCase);
                adapter.IsDiscrete = adapter.Vendor != "" && !adapter.IsIntegrated;
                info.Gpus.Add(adapter);
            }
            try
            {
                var mode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
                // A null device is the primary screen.
                if (EnumDisplaySettings(null, CurrentSettings, ref mode))
                {
                    info.ScreenWidth = mode.PelsWidth;
                    info.ScreenHeight = mode.PelsHeight;
                    info.RefreshRate = mode.DisplayFrequency;
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
            }
            // Names the card in effect in automatic mode.
            info.SelectGpu(-1);
            return info;
        }

        /// <summary>
        /// The upscaler the Auto choices use: 1 DLSS, 3 XeSS, 2 FSR above 1080p output, else 0 the
        /// game's own. size is an index into AppSettings.ResolutionPresets.
        /// </summary>
        public static int RecommendUpscaler(HardwareInfo hardware, int size, bool xessRuntimeInstalled)
        {
            if (hardware.SupportsDlss) return 1;
            if (hardware.SupportsXess && xessRuntimeInstalled) return 3;
            return Models.AppSettings.ResolutionPresets[size].Height > 1080 ? 2 : 0;
        }

        /// <summary>The objects of a WMI query, none where the query fails or WMI is missing.</summary>
        internal static List<ManagementBaseObject> Query(string wql)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(wql);
                return searcher.Get().Cast<ManagementBaseObject>().ToList();
            }
            catch
            {
                return new List<ManagementBaseObject>();
            }
        }

        /// <summary>
        /// AdapterRAM is 32-bit and stops at 4 GB, so the display driver's own 64-bit size is
        /// preferred where the registry has it.
        /// </summary>
        private static int VramMb(string name, long adapterRam)
        {
            long bytes = adapterRam;
            try
            {
                using var drivers = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
                // Only the numbered keys are drivers; "Properties" refuses to open.
                foreach (string sub in drivers?.GetSubKeyNames().Where(s => s.All(char.IsDigit)) ?? Enumerable.Empty<string>())
                {
                    using var driver = drivers.OpenSubKey(sub);
                    if (driver?.GetValue("DriverDesc") as string == name && driver.GetValue("HardwareInformation.qwMemorySize") is long size)
                        bytes = size;
                }
            }
            catch
            {
            }
            return (int)(bytes / (1024 * 1024));
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNumber, ref DevMode mode);

        /// <summary>DEVMODEW, of which the screen's size and refresh rate are read.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DevMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            public short SpecVersion, DriverVersion, Size, DriverExtra;
            public int Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
            public short Color, Duplex, YResolution, TTOption, Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
            public short LogPixels;
            public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
            public int IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
        }
    }

    public class HardwareInfo
    {
        public string CpuName { get; set; }
        /// <summary>GpuName and GpuVendor name the card in effect; SelectGpu sets them.</summary>
        public string GpuName { get; set; }
        public string GpuVendor { get; set; }
        public int RamGb { get; set; }
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public int RefreshRate { get; set; }
        public List<GpuAdapter> Gpus { get; set; } = new List<GpuAdapter>();
        /// <summary>An index into Gpus, or -1 for automatic.</summary>
        public int SelectedGpuIndex { get; private set; } = -1;

        /// <summary>
        /// The card in effect: the chosen one, or in automatic mode the one the renderer takes by
        /// itself, a discrete card before integrated graphics. Null only without cards.
        /// </summary>
        public GpuAdapter SelectedGpu => SelectedGpuIndex >= 0
            ? Gpus[SelectedGpuIndex]
            : Gpus.FirstOrDefault(g => g.IsDiscrete) ?? Gpus.FirstOrDefault();

        /// <summary>An index outside -1..Gpus.Count-1 (a card saved on another PC) changes nothing.</summary>
        public void SelectGpu(int index)
        {
            if (index < -1 || index >= Gpus.Count) return;
            SelectedGpuIndex = index;
            if (SelectedGpu == null) return;
            GpuName = SelectedGpu.Name;
            GpuVendor = SelectedGpu.Vendor;
        }

        // The card facts, all of the card in effect.
        public int RtxSeries => SelectedGpu?.RtxSeries ?? 0;
        public bool SupportsDlss => RtxSeries >= 20;
        public bool SupportsFrameGeneration => RtxSeries >= 40;
        public bool SupportsReflex => RtxSeries >= 20;
        public bool SupportsXess => SelectedGpu?.Vendor == "Intel";
        /// <summary>XeSS on the XMX engines of Intel Arc, else its DP4a path.</summary>
        public bool XessXmx => SupportsXess && SelectedGpu.Name.IndexOf("Arc", StringComparison.OrdinalIgnoreCase) >= 0;
        public int MaxFrameGenMultiplier => RtxSeries >= 50 ? 4 : 2;
    }

    public class GpuAdapter
    {
        public string Name { get; set; }
        /// <summary>The text of the graphics page's card choice.</summary>
        public string Label => Name + (IsDiscrete ? " (discrete)" : IsIntegrated ? " (integrated)" : "");
        public bool IsDiscrete { get; set; }
        public bool IsIntegrated { get; set; }

        /// <summary>
        /// 20, 30, 40 or 50 from a GeForce model number in the name ("RTX 4070" is 40), 0
        /// otherwise; the workstation "RTX 4000" and "RTX A5000" are no such number.
        /// </summary>
        public int RtxSeries
        {
            get
            {
                var match = Regex.Match(Name ?? "", @"RTX\s*([2-5])0[5-9]0", RegexOptions.IgnoreCase);
                return match.Success ? (match.Groups[1].Value[0] - '0') * 10 : 0;
            }
        }

        public int VramMb { get; set; }

        /// <summary>"NVIDIA", "AMD", "Intel" from the name, "" for another maker.</summary>
        internal string Vendor
        {
            get
            {
                string name = Name ?? "";
                bool Has(string part) => name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
                return Has("NVIDIA") ? "NVIDIA" : Has("AMD") || Has("Radeon") ? "AMD" : Has("Intel") ? "Intel" : "";
            }
        }
    }
}
