/*
 * Turns the notification settings into runtime environment variables, times and shapes the
 * on-screen notice, builds preview cards, and synthesizes the unlock chime as WAV bytes. Each
 * setting passes through a Normalize method that replaces invalid input with the default rather
 * than clamping it, and Environment writes the normalized values. TrophyNoticeTimeline.At is a
 * pure function of elapsed and total milliseconds, so a caller can sample it at any rate, and
 * TotalMs converts the duration setting into that total. TrophyPreview takes icons from the loaded
 * package through IconBytes, and TrophyChime.Wav wraps the samples from Synthesize in a RIFF
 * header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AstroHybrid.App.Services.Trophies
{
    // User-facing trophy presentation settings, handed to the runtime as
    // environment variables.
    public static class TrophyNotificationOptions
    {
        public const bool DefaultEnabled = true;
        public const string DefaultPosition = "top_right";
        public const int DefaultDuration = 5;
        public const int DefaultSize = 100;
        public const bool DefaultSound = true;
        public const int DefaultVolume = 70;

        public const int MinDuration = 3;
        public const int MaxDuration = 10;
        public const int VolumeStep = 5;

        /// <summary>
        /// Parallel to PositionLabels: index i in one array names the same position as index i in
        /// the other.
        /// </summary>
        public static readonly string[] PositionKeys =
        {
            "top_right", "top_left", "top_center", "bottom_right", "bottom_left", "bottom_center",
        };

        public static readonly string[] PositionLabels =
        {
            "Top Right", "Top Left", "Top Center", "Bottom Right", "Bottom Left", "Bottom Center",
        };

        /// <summary>
        /// Parallel to SizeLabels in the same way.
        /// </summary>
        public static readonly int[] Sizes = { 75, 100, 125, 150 };
        public static readonly string[] SizeLabels = { "75%", "100%", "125%", "150%" };
        /// <summary>
        /// Runs from 3 to 10 inclusive, which is Max - Min + 1 = 8 values.
        /// </summary>
        public static readonly int[] Durations = Enumerable.Range(MinDuration, MaxDuration - MinDuration + 1).ToArray();
        public static readonly string[] DurationLabels = Durations.Select(d => d.ToString(CultureInfo.InvariantCulture) + " seconds").ToArray();
        /// <summary>
        /// The index matches the choice passed to TrophyPreview.Cards: 0 to 3 pick one grade, 4
        /// picks a random grade, and 5 shows all four.
        /// </summary>
        public static readonly string[] PreviewLabels = { "Bronze", "Silver", "Gold", "Platinum", "Random", "All Four" };

        public static string NormalizePosition(string value)
        {
            // Null or unknown keys fall back to top_right; Array.IndexOf compares
            // case-sensitively.
            return value != null && Array.IndexOf(PositionKeys, value) >= 0 ? value : DefaultPosition;
        }

        public static int NormalizeDuration(int value)
        {
            // Invalid values are replaced, not clamped, so 12 becomes 5 rather than 10.
            return value >= MinDuration && value <= MaxDuration ? value : DefaultDuration;
        }

        public static int NormalizeSize(int value)
        {
            // Only listed sizes pass, so 110 becomes 100.
            return Sizes.Contains(value) ? value : DefaultSize;
        }

        public static int NormalizeVolume(int value)
        {
            // The value must lie in 0..100 and be a multiple of 5: 45 stays 45, while 47 becomes
            // 70.
            return value >= 0 && value <= 100 && value % VolumeStep == 0 ? value : DefaultVolume;
        }

        /// <summary>
        /// Booleans become 1 or 0 and numbers use invariant digits, so the runtime always sees the
        /// same format.
        /// </summary>
        public static Dictionary<string, string> Environment(bool enabled, string position, int duration, int size, bool sound, int volume)
        {
            return new Dictionary<string, string>
            {
                { "ASTROHYBRID_TROPHY_NOTIFICATIONS", enabled ? "1" : "0" },
                { "ASTROHYBRID_TROPHY_POSITION", NormalizePosition(position) },
                { "ASTROHYBRID_TROPHY_DURATION", NormalizeDuration(duration).ToString(CultureInfo.InvariantCulture) },
                { "ASTROHYBRID_TROPHY_SIZE", NormalizeSize(size).ToString(CultureInfo.InvariantCulture) },
                { "ASTROHYBRID_TROPHY_SOUND", sound ? "1" : "0" },
                { "ASTROHYBRID_TROPHY_VOLUME", NormalizeVolume(volume).ToString(CultureInfo.InvariantCulture) },
            };
        }
    }

    // The phases of one on-screen trophy notice.
    public enum TrophyNoticePhase
    {
        Enter,
        Hold,
        Exit,
        Done,
    }

    // One sampled moment of the timeline: both values run 0..1.
    public sealed class TrophyNoticeFrame
    {
        public TrophyNoticePhase Phase { get; set; }
        public double Visibility { get; set; }
        public double Glow { get; set; }
    }

    // The toast timeline, isolated from WPF so timing is testable at any
    // sample: a short entry and exit and a glow pulse at the start.
    public static class TrophyNoticeTimeline
    {
        public const int EnterMs = 420;
        public const int ExitMs = 420;
        public const int GlowMs = 1100;

        public static int TotalMs(int durationSeconds)
        {
            // Unlike NormalizeDuration this clamps, so 12 gives 10000 ms and 1 gives 3000 ms.
            return Math.Max(TrophyNotificationOptions.MinDuration, Math.Min(TrophyNotificationOptions.MaxDuration, durationSeconds)) * 1000;
        }

        // At elapsedMs into a totalMs presentation (entry and exit inclusive).
        public static TrophyNoticeFrame At(long elapsedMs, long totalMs)
        {
            // These defaults stand for Done, which is reached once elapsed passes exitStart +
            // ExitMs.
            var frame = new TrophyNoticeFrame { Phase = TrophyNoticePhase.Done, Visibility = 0, Glow = 0 };
            elapsedMs = Math.Max(0, elapsedMs);
            // The exit never starts before the entry ends, so a short total loses its hold. A
            // total of 5000 gives an exitStart of 4580; a total of 600 gives 420.
            var exitStart = Math.Max(EnterMs, totalMs - ExitMs);
            if (elapsedMs < EnterMs)
            {
                frame.Phase = TrophyNoticePhase.Enter;
                // Halfway through the entry (210 ms), visibility is 1 - 0.5^3 = 0.875.
                frame.Visibility = EaseOut(elapsedMs / (double)EnterMs);
            }
            else if (elapsedMs < exitStart)
            {
                frame.Phase = TrophyNoticePhase.Hold;
                frame.Visibility = 1;
            }
            else if (elapsedMs < exitStart + ExitMs)
            {
                frame.Phase = TrophyNoticePhase.Exit;
                // t runs from 0 to 1 across the exit, and visibility falls as 1 - t^3, slowly at
                // first: t = 0.5 gives 0.875.
                var t = (elapsedMs - exitStart) / (double)ExitMs;
                frame.Visibility = 1 - t * t * t;
            }
            // Glow runs only during Enter and Hold and only before 1100 ms. It rises with the
            // entry to 1 at 420 ms, then eases down, reaching 0.125 at 760 ms and 0 by 1100.
            if (frame.Phase != TrophyNoticePhase.Exit && frame.Phase != TrophyNoticePhase.Done && elapsedMs < GlowMs)
            {
                frame.Glow = elapsedMs < EnterMs ? EaseOut(elapsedMs / (double)EnterMs) : 1 - EaseOut((elapsedMs - EnterMs) / (double)(GlowMs - EnterMs));
            }
            return frame;
        }

        // Cubic ease-out.
        private static double EaseOut(double t)
        {
            // t is clamped first, so inputs outside 0..1 stay at the ends of the curve.
            var u = 1 - Math.Max(0, Math.Min(1, t));
            return 1 - u * u * u;
        }
    }

    // Settings-page preview cards: Bronze through Platinum, a random grade,
    // or all four at once. Icons are read from the player's own package.
    public sealed class TrophyPreviewCard
    {
        public TrophyGrade Grade { get; set; }
        public string Name { get; set; } = "";
        public byte[] Icon { get; set; }
    }

    public static class TrophyPreview
    {
        private static readonly TrophyGrade[] Order = { TrophyGrade.Bronze, TrophyGrade.Silver, TrophyGrade.Gold, TrophyGrade.Platinum };

        public static List<TrophyPreviewCard> Cards(int choice, TrophyPackage package, Random random)
        {
            // 0 to 3 select one grade from Order, 4 selects one random grade, and any other value,
            // including a negative one, shows all four.
            var grades = choice >= 0 && choice < Order.Length ? new[] { Order[choice] } : (choice == Order.Length ? new[] { Order[random.Next(Order.Length)] } : Order);
            return grades.Select(grade => new TrophyPreviewCard
            {
                Grade = grade,
                Name = TrophyCatalog.GradeLabel(grade) + " Trophy (Preview)",
                Icon = SampleIcon(package, grade, random),
            }).ToList();
        }

        private static byte[] SampleIcon(TrophyPackage package, TrophyGrade grade, Random random)
        {
            if (package == null)
            {
                return null;
            }
            var candidates = package.Trophies.Where(t => t.Grade == grade).ToList();
            // The icon comes from a random trophy of the same grade; it is null when there is no
            // package or no trophy of that grade.
            return candidates.Count == 0 ? null : package.IconBytes(candidates[random.Next(candidates.Count)].Id);
        }
    }

    // Synthesizes a four-note chime as 16-bit mono WAV at Rate, built in
    // memory.
    public static class TrophyChime
    {
        public const int Rate = 48000;

        public static float[] Synthesize()
        {
            float[] freq = { 783.99f, 987.77f, 1174.66f, 1567.98f };
            // Each note starts 0.085 s after the previous one, which is 4080 samples at 48 kHz,
            // inside a buffer of about 1.6 s.
            int spacing = (int)(0.085f * Rate);
            int length = (int)(1.605f * Rate);
            var output = new float[length];
            for (int n = 0; n < freq.Length; n++)
            {
                int start = n * spacing;
                // The last note is louder than the first three.
                float level = n == freq.Length - 1 ? 0.30f : 0.22f;
                // Each note rings until the buffer ends, so later notes get fewer samples and sum
                // on top of the earlier ones.
                for (int i = 0; start + i < output.Length; i++)
                {
                    float t = i / (float)Rate;
                    // A 4 ms linear attack avoids a click at each onset, and the exponential decay
                    // shapes the tail.
                    float attack = Math.Min(t / 0.004f, 1f);
                    float decay = (float)Math.Exp(-t * 3.2f);
                    float f = freq[n];
                    // A fundamental plus a second partial and a slightly shifted third, with each
                    // overtone decaying faster than the fundamental.
                    double tone = Math.Sin(2 * Math.PI * f * t)
                        + 0.32 * Math.Sin(2 * Math.PI * f * 2 * t) * Math.Exp(-t * 4.0)
                        + 0.12 * Math.Sin(2 * Math.PI * f * 3.01 * t) * Math.Exp(-t * 7.0);
                    output[start + i] += (float)(level * attack * decay * tone);
                }
            }
            // The final 50 ms (2400 samples) are faded linearly, so the very last sample becomes
            // 0.
            int fadeSamples = (int)(0.05f * Rate);
            for (int i = 0; i < fadeSamples && i < output.Length; i++)
            {
                output[output.Length - 1 - i] *= i / (float)fadeSamples;
            }
            // Overlapping notes can sum past ±1, so every sample is clamped before the 16-bit
            // conversion in Wav.
            for (int i = 0; i < output.Length; i++)
            {
                output[i] = Math.Max(-1f, Math.Min(1f, output[i]));
            }
            return output;
        }

        // 0..100; the WAV is rebuilt on demand so a level change needs no
        // cached file to invalidate.
        public static byte[] Wav(int volumePercent)
        {
            // The volume is clamped to 0..100 and turned into a gain, so 70 gives 0.7.
            var scale = Math.Max(0, Math.Min(100, volumePercent)) / 100f;
            var samples = Synthesize();
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // Mono 16-bit samples take two bytes each.
                int dataLength = samples.Length * 2;
                writer.Write(new byte[] { 0x52, 0x49, 0x46, 0x46 });
                // The size field counts everything after it: 36 bytes of header plus the sample
                // data.
                writer.Write(36 + dataLength);
                writer.Write(new byte[] { 0x57, 0x41, 0x56, 0x45, 0x66, 0x6d, 0x74, 0x20 });
                // A 16-byte format block: PCM (1), one channel, the sample rate, Rate*2 bytes per
                // second, 2-byte blocks, 16 bits per sample.
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(Rate);
                writer.Write(Rate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(new byte[] { 0x64, 0x61, 0x74, 0x61 });
                // The data size is written just before the samples themselves.
                writer.Write(dataLength);
                foreach (var sample in samples)
                {
                    // A full-scale sample at volume 100 becomes 32767; BinaryWriter writes
                    // little-endian, as WAV expects.
                    writer.Write((short)Math.Round(sample * scale * 32767));
                }
                return stream.ToArray();
            }
        }
    }
}
