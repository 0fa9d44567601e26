using System;

namespace AstroHybrid.App.Services
{
    /// <summary>
    /// Rumble is stored as a relative percentage, [0, 200]:
    /// 0% = off, 100% = normal, 200% = extra strong.
    /// </summary>
    public static class RumbleSetting
    {
        public const int MaxPercent = 200;
        public const int Unset = -1;

        /// <summary>The rumble settings the page used to offer, Off first.</summary>
        public static readonly int[] LegacyPercents = new[] { 0, 40, 70, 100, 150 };

        public static int ClampPercent(int percent) =>
            percent < 0 ? 0 : (percent > MaxPercent ? MaxPercent : percent);

        /// <summary>
        /// Percent of an old setting index; an index out of range is clamped to the table.
        /// </summary>
        public static int FromLegacyIndex(int index)
        {
            if (index < 0) index = 0;
            if (index >= LegacyPercents.Length) index = LegacyPercents.Length - 1;
            return LegacyPercents[index];
        }

        /// <summary>
        /// A negative stored percent (Unset) means none was saved, so the old index decides. For
        /// example, -1 with index 2 gives 70.
        /// </summary>
        public static int EffectivePercent(int storedPercent, int legacyIndex)
        {
            if (storedPercent < 0) return FromLegacyIndex(legacyIndex);
            return ClampPercent(storedPercent);
        }

        /// <summary>
        /// Closest of the legacy settings; a percent above zero never lands on Off.
        /// </summary>
        public static int ToLegacyIndex(int percent)
        {
            percent = ClampPercent(percent);
            int best = 0;
            for (int i = 1; i < LegacyPercents.Length; i++)
            {
                // Strict less-than keeps the lower entry on a tie: 85 is 15 from both 70 and 100,
                // so it maps to index 2.
                if (Math.Abs(LegacyPercents[i] - percent) < Math.Abs(LegacyPercents[best] - percent))
                    best = i;
            }
            // Relies on index 1 being the smallest non-zero entry. 20 ties 0 and 40, and 10 is
            // nearest 0, but both end at index 1.
            if (percent > 0 && LegacyPercents[best] == 0) best = 1;
            return best;
        }

        /// <summary>
        /// With boost on, 96 scaled by the rumble percent; otherwise 0.
        /// </summary>
        public static int SwitchFloor(int percent, bool boost) =>
            boost ? 96 * ClampPercent(percent) / 100 : 0;
    }
}
