using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace AstroHybrid.App.Services
{
    /// <summary>The connected game controllers, none where WMI is not available.</summary>
    public class ControllerDetector
    {
        public List<ControllerInfo> DetectControllers()
        {
            var controllers = new List<ControllerInfo>();
            // HID pads show as "HID-compliant game controller"; Xbox pads on their own driver as
            // "Xbox 360 Controller for Windows", "Xbox Controller" and the like.
            foreach (var device in HardwareDetector.Query("SELECT DeviceID FROM Win32_PnPEntity WHERE Name LIKE '%game controller%' OR Name LIKE '%Xbox%Controller%'"))
                controllers.Add(new ControllerInfo { Type = TypeOf(device["DeviceID"]?.ToString() ?? "") });
            return controllers;
        }

        /// <summary>
        /// The kind from the USB vendor id, in the words of ControllerSettingsViewModel.ControllerLabels.
        /// USB ids read "VID_054C", Bluetooth ones "VID&amp;0002054C": the last four digits are the maker.
        /// </summary>
        private static string TypeOf(string deviceId)
        {
            string vendor = Regex.Match(deviceId, @"VID[_&]([0-9A-F]+)", RegexOptions.IgnoreCase).Groups[1].Value.ToUpperInvariant();
            if (vendor.Length > 4) vendor = vendor.Substring(vendor.Length - 4);
            return vendor switch
            {
                "054C" => "PlayStation (DualSense, DualShock 4)",
                "045E" => "Xbox",
                "057E" => "Switch Pro (and compatible pads)",
                _ => "Other / generic",
            };
        }
    }

    public class ControllerInfo
    {
        /// <summary>One of ControllerSettingsViewModel.ControllerLabels' controller kinds.</summary>
        public string Type { get; set; }
    }
}
