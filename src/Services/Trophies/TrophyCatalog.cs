/*
 * Joins trophy definitions with the player's unlock and stat records into display rows, tallies
 * those rows into counts and percentages, and answers filtered, searched and sorted views. Build
 * walks package.Trophies once. It looks each id up in progress.Unlocks and, for progressive
 * non-platinum trophies, reads its stat from progress.Stats, then passes the rows to the
 * constructor. The constructor fills the TrophySummary in a single pass. TrophyRow derives all of
 * its display text from its definition, masking the name, detail and progress of a hidden trophy
 * until it is unlocked. Query only reads Rows and returns a new list each time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AstroHybrid.App.Services.Trophies
{
    // One trophy joined with the player's own record: grade, hidden reveal,
    // unlock time and progress.
    public sealed class TrophyRow
    {
        public const string HiddenName = "Hidden Trophy";
        public const string HiddenDetail = "Earn this trophy to reveal it.";

        public TrophyRow(TrophyDefinition definition, bool unlocked, DateTime? unlockedAt, ulong? progressValue, ulong? progressTarget)
        {
            Definition = definition;
            Unlocked = unlocked;
            UnlockedAt = unlockedAt;
            ProgressValue = progressValue;
            ProgressTarget = progressTarget;
        }

        public TrophyDefinition Definition { get; }
        public int Id => Definition.Id;
        public TrophyGrade Grade => Definition.Grade;
        public bool Unlocked { get; }
        public DateTime? UnlockedAt { get; }
        public ulong? ProgressValue { get; }
        public ulong? ProgressTarget { get; }

        /// <summary>
        /// True only for a hidden definition that is not yet unlocked. It drives the mask on name,
        /// detail and progress, and the order used by the Name sort.
        /// </summary>
        public bool Masked => Definition.Hidden && !Unlocked;
        /// <summary>
        /// An empty name falls back to the id, so id 12 with no name shows "Trophy 12".
        /// </summary>
        public string DisplayName => Masked ? HiddenName : (Definition.Name.Length > 0 ? Definition.Name : "Trophy " + Definition.Id.ToString(CultureInfo.InvariantCulture));
        public string DisplayDetail => Masked ? HiddenDetail : Definition.Detail;
        public string GradeLabel => TrophyCatalog.GradeLabel(Grade);

        /// <summary>
        /// Progress is shown only when the row is unmasked and has a positive target, so
        /// ProgressFraction never divides by zero.
        /// </summary>
        public bool HasProgress => !Masked && ProgressTarget.HasValue && ProgressTarget.Value > 0;
        /// <summary>
        /// A missing value counts as 0, and the result is capped at 1: a value of 30 against a
        /// target of 20 gives 1.0.
        /// </summary>
        public double ProgressFraction => HasProgress ? Math.Min(1.0, (double)(ProgressValue ?? 0) / ProgressTarget.Value) : 0;
        public string ProgressText => HasProgress
            ? (ProgressValue ?? 0).ToString(CultureInfo.CurrentCulture) + " / " + ProgressTarget.Value.ToString(CultureInfo.CurrentCulture)
            : "";
        /// <summary>
        /// Gives "Locked", "Unlocked" followed by the local time in short general format, or a bare
        /// "Unlocked" when no time was recorded.
        /// </summary>
        public string StatusText => !Unlocked ? "Locked" : (UnlockedAt.HasValue ? "Unlocked " + UnlockedAt.Value.ToString("g", CultureInfo.CurrentCulture) : "Unlocked");
    }

    // Counts for the ledger: overall, by grade, and the grade-weighted
    // percentage console trophy lists show.
    public sealed class TrophySummary
    {
        public int Total { get; internal set; }
        public int Unlocked { get; internal set; }
        /// <summary>
        /// Indexed by (int)TrophyGrade, so every grade a row carries must lie in 0..4 or the
        /// constructor's increments throw.
        /// </summary>
        public int[] GradeTotals { get; } = new int[5];
        public int[] GradeUnlocked { get; } = new int[5];

        /// <summary>
        /// Integer division truncates: 7 unlocked out of 9 gives 77, not 78.
        /// </summary>
        public int CountPercent => Total == 0 ? 0 : Unlocked * 100 / Total;

        // Gold counts six, silver two, bronze one; the platinum is left out of
        // the weighting.
        public int WeightedPercent
        {
            get
            {
                // Example: totals of 1 gold, 2 silver and 3 bronze give 6+4+3 = 13 points; 1 gold
                // and 1 bronze unlocked give 7, so 700/13 = 53.
                int Points(int[] grades) => grades[(int)TrophyGrade.Gold] * 6 + grades[(int)TrophyGrade.Silver] * 2 + grades[(int)TrophyGrade.Bronze];
                var total = Points(GradeTotals);
                return total == 0 ? 0 : Points(GradeUnlocked) * 100 / total;
            }
        }

        public string GradeText(TrophyGrade grade) => GradeUnlocked[(int)grade].ToString(CultureInfo.CurrentCulture) + " / " + GradeTotals[(int)grade].ToString(CultureInfo.CurrentCulture);
    }

    // The catalog joins the package's definition list with the progress ledger.
    // It is plain data and does not touch WPF, so the sort/filter rules are
    // testable on their own.
    public sealed class TrophyCatalog
    {
        public TrophyCatalog(IReadOnlyList<TrophyRow> rows)
        {
            Rows = rows;
            // Total and Unlocked are counted here, and the per-grade tallies are added in the loop
            // below.
            Summary = new TrophySummary { Total = rows.Count, Unlocked = rows.Count(r => r.Unlocked) };
            foreach (var row in rows)
            {
                Summary.GradeTotals[(int)row.Grade]++;
                if (row.Unlocked)
                {
                    Summary.GradeUnlocked[(int)row.Grade]++;
                }
            }
        }

        public IReadOnlyList<TrophyRow> Rows { get; }
        public TrophySummary Summary { get; }

        public static TrophyCatalog Build(TrophyPackage package, TrophyProgress progress)
        {
            var rows = new List<TrophyRow>();
            foreach (var definition in package.Trophies)
            {
                // The success of the lookup is the unlocked flag; unlockedAt means something only
                // when it succeeds.
                var unlocked = progress.Unlocks.TryGetValue(definition.Id, out var unlockedAt);
                ulong? progressValue = null;
                // A platinum shows no progress count of its own.
                ulong? target = definition.Progressive && definition.Grade != TrophyGrade.Platinum
                    ? definition.Target
                    : (ulong?)null;
                if (target.HasValue)
                {
                    // A null StatId is looked up as ulong.MaxValue, and when no stat is found
                    // current is 0.
                    ulong current = progress.Stats.TryGetValue(definition.StatId ?? ulong.MaxValue, out var value) ? value : 0;
                    // An unlocked trophy always reads as complete; otherwise current is clamped to
                    // target, so 150 against 100 shows 100.
                    progressValue = unlocked ? target : Math.Min(current, target.Value);
                }
                // Only unlocked rows get a converted time; locked rows carry null.
                rows.Add(new TrophyRow(definition, unlocked, unlocked ? TrophyProgress.TickToLocalTime(unlockedAt) : (DateTime?)null, progressValue, target));
            }
            return new TrophyCatalog(rows);
        }

        public static string GradeLabel(TrophyGrade grade)
        {
            switch (grade)
            {
                case TrophyGrade.Platinum: return "Platinum";
                case TrophyGrade.Gold: return "Gold";
                case TrophyGrade.Silver: return "Silver";
                case TrophyGrade.Bronze: return "Bronze";
                // Unknown and any other unlisted grade get an empty label.
                default: return "";
            }
        }

        // Filtering and sorting never mutate the catalog; every view is a
        // fresh query.
        public IReadOnlyList<TrophyRow> Query(TrophyFilter filter, string search, TrophySort sort)
        {
            var query = Rows.Where(row => Matches(row, filter));
            // A null or whitespace-only search applies no text filter.
            var needle = (search ?? "").Trim();
            if (needle.Length > 0)
            {
                // Search looks at display text, so a masked trophy matches only its mask wording
                // and never its hidden name.
                query = query.Where(row => row.DisplayName.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || row.DisplayDetail.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0);
            }
            switch (sort)
            {
                case TrophySort.RecentlyUnlocked:
                    // Unlocked rows come first, newest first. An unlocked row with no time falls
                    // after the timed ones through DateTime.MinValue, and the id breaks ties.
                    query = query.OrderByDescending(r => r.Unlocked).ThenByDescending(r => r.UnlockedAt ?? DateTime.MinValue).ThenBy(r => r.Id);
                    break;
                // False sorts before true, so visible rows come first and masked rows follow, with
                // the id as the last tie-break.
                case TrophySort.Name:
                    // Masked hidden trophies sort together by their mask, never
                    // by the secret name underneath.
                    query = query.OrderBy(r => r.Masked).ThenBy(r => r.DisplayName, StringComparer.CurrentCultureIgnoreCase).ThenBy(r => r.Id);
                    break;
                case TrophySort.Grade:
                    // Unknown is ranked as 9, after every other grade.
                    query = query.OrderBy(r => r.Grade == TrophyGrade.Unknown ? 9 : (int)r.Grade).ThenBy(r => r.Id);
                    break;
                // Any other sort value orders by id.
                default:
                    query = query.OrderBy(r => r.Id);
                    break;
            }
            // ToList runs the deferred query once, so the returned list does not re-filter when it
            // is read.
            return query.ToList();
        }

        /// <summary>
        /// Any filter value not listed below lets every row through.
        /// </summary>
        private static bool Matches(TrophyRow row, TrophyFilter filter)
        {
            switch (filter)
            {
                case TrophyFilter.Unlocked: return row.Unlocked;
                case TrophyFilter.Locked: return !row.Unlocked;
                case TrophyFilter.Hidden: return row.Definition.Hidden;
                case TrophyFilter.Platinum: return row.Grade == TrophyGrade.Platinum;
                case TrophyFilter.Gold: return row.Grade == TrophyGrade.Gold;
                case TrophyFilter.Silver: return row.Grade == TrophyGrade.Silver;
                case TrophyFilter.Bronze: return row.Grade == TrophyGrade.Bronze;
                default: return true;
            }
        }
    }
}
