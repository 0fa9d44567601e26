using System;
using System.Collections.Generic;

namespace AstroHybrid.App.Services
{
    // SKELETON: replaced by the implementation of issue 5.
    public class HardwareDetector
    {
        public HardwareInfo DetectHardware() => throw new NotImplementedException();

        public static int RecommendUpscaler(HardwareInfo hardware, int size, bool xessRuntimeInstalled) => throw new NotImplementedException();
    }

    // SKELETON: replaced by the implementation of issue 5.
    public class HardwareInfo
    {
        public string CpuName { get; set; }
        public string GpuName { get; set; }
        public string GpuVendor { get; set; }
        public int RamGb { get; set; }
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public int RefreshRate { get; set; }
        public List<GpuAdapter> Gpus { get; set; } = new List<GpuAdapter>();
        public int SelectedGpuIndex { get; private set; } = -1;
        public GpuAdapter SelectedGpu => throw new NotImplementedException();
        public void SelectGpu(int index) => throw new NotImplementedException();
        public int RtxSeries => throw new NotImplementedException();
        public bool SupportsDlss => throw new NotImplementedException();
        public bool SupportsFrameGeneration => throw new NotImplementedException();
        public bool SupportsReflex => throw new NotImplementedException();
        public bool SupportsXess => throw new NotImplementedException();
        public bool XessXmx => throw new NotImplementedException();
        public int MaxFrameGenMultiplier => throw new NotImplementedException();
    }

    // SKELETON: replaced by the implementation of issue 5.
    public class GpuAdapter
    {
        public string Name { get; set; }
        public string Label => throw new NotImplementedException();
        public bool IsDiscrete { get; set; }
        public bool IsIntegrated { get; set; }
        public int RtxSeries => throw new NotImplementedException();
        public int VramMb { get; set; }
    }

    // SKELETON: replaced by the implementation of issue 5.
    public class ControllerDetector
    {
        public List<ControllerInfo> DetectControllers() => throw new NotImplementedException();
    }

    // SKELETON: replaced by the implementation of issue 5.
    public class ControllerInfo
    {
        public string Type { get; set; }
    }
}
