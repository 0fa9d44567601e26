using System;
using System.IO;
using System.Text.Json;
using AstroHybrid.App.Models;

namespace AstroHybrid.App.Services
{
    /// <summary>
    /// Reads and writes Build/astrohybrid-settings.json under the launcher root. A missing or
    /// unreadable file loads the defaults; a save replaces the whole file.
    /// </summary>
    public class SettingsManager
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = true };
        private readonly string _settingsPath;

        public SettingsManager(string rootDirectory)
        {
            _settingsPath = Path.Combine(rootDirectory, "Build", "astrohybrid-settings.json");
        }

        public AppSettings Load()
        {
            AppSettings settings = null;
            try
            {
                if (File.Exists(_settingsPath))
                    settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_settingsPath), Options);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
            }
            settings ??= new AppSettings();
            settings.NormalizeRumble();
            settings.NormalizeTrophyNotifications();
            return settings;
        }

        public void Save(AppSettings settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath));
            // Written beside the file first, so a failed write never leaves half a file behind.
            string temporary = _settingsPath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings, Options));
            File.Move(temporary, _settingsPath, true);
        }
    }
}
