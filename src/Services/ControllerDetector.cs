using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AstroHybrid.App.Services
{
    /// <summary>The connected game controllers, none where WMI is not available.</summary>
    public class ControllerDetector
    {
        public List<ControllerInfo> DetectControllers()
        {
            var controllers = new List<ControllerInfo>();
            // HID pads are known by their ids, since their name ("HID-compliant game controller")
            // is translated; Xbox pads on their own driver by the name "Xbox 360 Controller for
            // Windows", "Xbox Controller" and the like.
            foreach (var device in HardwareDetector.Query("SELECT DeviceID, Name, HardwareID, CompatibleID FROM Win32_PnPEntity WHERE DeviceID LIKE 'HID%' OR Name LIKE '%Xbox%Controller%'"))
                if (IsGameController(device["HardwareID"] as string[], device["CompatibleID"] as string[])
                    || Regex.IsMatch(device["Name"]?.ToString() ?? "", "Xbox.*Controller", RegexOptions.IgnoreCase))
                    controllers.Add(new ControllerInfo { Type = TypeOf(device["DeviceID"]?.ToString() ?? "") });
            return controllers;
        }

        /// <summary>A HID game pad or joystick: HID_DEVICE_SYSTEM_GAME among its hardware or compatible ids.</summary>
        internal static bool IsGameController(string[] hardwareIds, string[] compatibleIds)
        {
            return (hardwareIds ?? new string[0]).Concat(compatibleIds ?? new string[0])
                .Contains("HID_DEVICE_SYSTEM_GAME", StringComparer.OrdinalIgnoreCase);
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
