/*
 * Plain data holder that describes a game folder and the outcome of checking it, with no behavior
 * of its own. The constructor sets the four string identifiers to empty strings, while
 * ValidationError, Warning and LastValidated start as null.
 */
using System;

namespace AstroHybrid.App.Models
{
    public class GameInfo
    {
        public string Path { get; set; }
        public string EbootPath { get; set; }
        public string TitleId { get; set; }
        public string Version { get; set; }
        public long EbootSize { get; set; }
        public bool IsValid { get; set; }
        public string ValidationError { get; set; }
        public string Warning { get; set; }
        public DateTime? LastValidated { get; set; }

        public GameInfo()
        {
            TitleId = string.Empty;
            Version = string.Empty;
            Path = string.Empty;
            EbootPath = string.Empty;
        }
    }
}
