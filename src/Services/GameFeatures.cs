using System;
using System.IO;
using System.Text.Json;

namespace AstroHybrid.App.Services
{
    /// <summary>
    /// What setup produced, saved as Build/RunHybrid/astrohybrid-game.json: the game's version and
    /// title id, when setup ran, and whether the Intel conversion was made.
    /// </summary>
    public class GameFeatures
    {
        public const string FileName = "astrohybrid-game.json";
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = true };

        public string Version { get; set; }
        public string TitleId { get; set; }
        public DateTime? SetupAt { get; set; }
        public bool IntelConversion { get; set; }

        /// <summary>Null when the file is missing or unreadable.</summary>
        public static GameFeatures Load(string runHybrid)
        {
            try { return JsonSerializer.Deserialize<GameFeatures>(File.ReadAllText(Path.Combine(runHybrid, FileName)), Options); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException) { return null; }
        }

        public void Save(string runHybrid)
        {
            File.WriteAllText(Path.Combine(runHybrid, FileName), JsonSerializer.Serialize(this, Options));
        }
    }
}
