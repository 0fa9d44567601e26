using System;
using System.Collections.Generic;
using System.Linq;

namespace AstroHybrid.App.Models
{
    public enum CheatId
    {
        InfiniteHealth,
        CoinMultiplier,
    }

    /// <summary>
    /// One cheat: the values the combo offers, parallel to their labels, and the value that means
    /// off. The launch hands an active cheat to the game as Variable.
    /// </summary>
    public sealed class CheatDefinition
    {
        public CheatDefinition(CheatId id, string label, string help, string variable, int offValue, int[] values, string[] valueLabels)
        {
            Id = id;
            Label = label;
            Help = help;
            Variable = variable;
            OffValue = offValue;
            Values = values;
            ValueLabels = valueLabels;
        }

        public CheatId Id { get; }
        public string Label { get; }
        public string Help { get; }
        public string Variable { get; }
        public int OffValue { get; }
        public int[] Values { get; }
        public string[] ValueLabels { get; }
    }

    /// <summary>
    /// The cheats write into the game's own code, so each is offered only on the build it was
    /// verified on.
    /// </summary>
    public static class CheatCatalog
    {
        public const string VerifiedTitleId = "PPSA21567";
        public const string VerifiedVersion = "01.019.000";

        public static readonly IReadOnlyList<CheatDefinition> All = new[]
        {
            new CheatDefinition(CheatId.InfiniteHealth, "Infinite health",
                "Astro never loses his last hit point.", "ASTROHYBRID_CHEAT_INFINITE_HEALTH",
                0, new[] { 0, 1 }, new[] { "Off", "On" }),
            new CheatDefinition(CheatId.CoinMultiplier, "Coin multiplier",
                "Every coin picked up counts this many times.", "ASTROHYBRID_CHEAT_COIN_MULTIPLIER",
                1, new[] { 1, 2, 5, 10 }, new[] { "Off (1x)", "2x", "5x", "10x" }),
        };

        public static readonly IReadOnlyList<CheatId> DisplayOrder = All.Select(cheat => cheat.Id).ToArray();

        public static CheatDefinition Get(CheatId id) => All.First(cheat => cheat.Id == id);

        public static string[] Labels(CheatId id) => Get(id).ValueLabels;

        public static int OffValue(CheatId id) => Get(id).OffValue;

        /// <summary>A value the catalog does not name shows as the off entry.</summary>
        public static int IndexOf(CheatId id, int value)
        {
            var cheat = Get(id);
            int index = Array.IndexOf(cheat.Values, value);
            return index >= 0 ? index : Array.IndexOf(cheat.Values, cheat.OffValue);
        }

        /// <summary>An index outside the list gives the off value.</summary>
        public static int ValueAt(CheatId id, int index)
        {
            var cheat = Get(id);
            return index >= 0 && index < cheat.Values.Length ? cheat.Values[index] : cheat.OffValue;
        }

        public static string Label(CheatId id, int value) => Labels(id)[IndexOf(id, value)];

        public static bool IsSupported(CheatId id, string titleId, string version)
        {
            return All.Any(cheat => cheat.Id == id)
                && string.Equals(titleId?.Trim(), VerifiedTitleId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(version?.Trim(), VerifiedVersion, StringComparison.Ordinal);
        }
    }
}
