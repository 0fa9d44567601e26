/*
 * Holds one snapshot of an installed game: where it lives, the dump, title id and version it came
 * from, when it was installed, its manifest and size, and whether it is installed and valid.
 */
using System;
using AstroHybrid.App.Models;

namespace AstroHybrid.App.Services
{
    public class InstallationState
    {
        public string InstallPath { get; set; }
        public string GameDumpPath { get; set; }
        public string GameVersion { get; set; }
        public string GameTitleId { get; set; }
        public DateTime? InstalledAt { get; set; }
        public InstallationManifest Manifest { get; set; }
        public bool IsInstalled { get; set; }
        public bool IsValid { get; set; }
        public long InstallSizeBytes { get; set; }
        public string ValidationError { get; set; }
    }
}
