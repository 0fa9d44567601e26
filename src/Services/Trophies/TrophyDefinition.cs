/*
 * Holds one trophy's parsed data behind internal setters. GroupId defaults to -1 and the texts to
 * empty; Progressive, Target and StatId together decide whether the catalog shows progress.
 */
namespace AstroHybrid.App.Services.Trophies
{
    public sealed class TrophyDefinition
    {
        public int Id { get; internal set; }
        public int GroupId { get; internal set; } = -1;
        public string Name { get; internal set; } = "";
        public string Detail { get; internal set; } = "";
        public TrophyGrade Grade { get; internal set; }
        public bool Hidden { get; internal set; }
        public int? PlatinumId { get; internal set; }
        public ulong? StatId { get; internal set; }
        public ulong? Target { get; internal set; }
        public bool Progressive { get; internal set; }
    }
}
