/*
 * Rewrites controller button prompts in the game's texture files so that they show the bound
 * keyboard key or mouse button, and stores each redrawn texture next to its original in a single
 * table file. For each asset, WriteTable reads the file and looks up its binding, then hands the
 * second 64 KiB half to Draw. Draw unswizzles the blocks and decodes them to a 256x256 RGBA image.
 * It then finds up to three opaque badges, erases their glyphs by inpainting, draws the label text
 * or a mouse icon in the glyph's colour, re-encodes only the changed blocks and swizzles the
 * result back. Textures with a sibling first get that sibling's round button, cleaned of its
 * glyph, pasted over each badge.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AstroHybrid.App.Services
{
    /// <summary>
    /// Redraws the game's controller button textures with the names of the keyboard keys and
    /// mouse buttons bound in their place.
    /// </summary>
    internal static class KeyboardPrompts
    {
        /// <summary>
        /// Name of the table file that WriteTable creates inside the folder it is given.
        /// </summary>
        public const string FileName = "prompts.bin";

        /// <summary>
        /// Binding is the binding name looked up. Sibling names a texture whose round button is
        /// pasted over this one's badges.
        /// </summary>
        private static readonly (string File, string Binding, string? Sibling)[] Assets =
        {
            ("ui_buuton_ps5_cross.gnfp", "Cross", null), ("nx_ui_btn_shapes_cross.gnfp", "Cross", null),
            ("nx_ui_btn_shapes_cross_2.gnfp", "Cross", null), ("ui_buuton_1.gnfp", "Cross", null),
            ("ui_buuton_2.gnfp", "Cross", null), ("ui_buuton_3.gnfp", "Cross", null),
            ("ui_buuton_4.gnfp", "Cross", null),
            ("ui_buuton_ps5_circle.gnfp", "Circle", null), ("nx_ui_btn_shapes_circle.gnfp", "Circle", null),
            ("nx_ui_btn_shapes_circle_2.gnfp", "Circle", null),
            ("ui_buuton_ps5_square.gnfp", "Square", null), ("nx_ui_btn_shapes_square.gnfp", "Square", null),
            ("ui_buuton_ps5_triangle.gnfp", "Triangle", null), ("nx_ui_btn_shapes_tri.gnfp", "Triangle", null),
            ("ui_buuton_ps5_l2.gnfp", "L2", "ui_buuton_ps5_cross.gnfp"),
            ("nx_ui_btn_basic_07.gnfp", "L2", "ui_buuton_ps5_cross.gnfp"),
            ("ui_buuton_ps5_r2.gnfp", "R2", "ui_buuton_ps5_cross.gnfp"),
            ("ui_buuton_1_r2.gnfp", "R2", "ui_buuton_1.gnfp"),
            ("ui_buuton_2_r2.gnfp", "R2", "ui_buuton_2.gnfp"),
            ("ui_buuton_3_r2.gnfp", "R2", "ui_buuton_3.gnfp"),
            ("ui_buuton_4_r2.gnfp", "R2", "ui_buuton_4.gnfp"),
            ("nx_ui_btn_basic_06.gnfp", "R2", "ui_buuton_ps5_cross.gnfp"),
            ("nx_ui_btn_basic_06_3.gnfp", "R2", "ui_buuton_ps5_cross.gnfp"),
            ("nx_ui_btn_basic_08.gnfp", "R1", "ui_buuton_ps5_cross.gnfp"),
            ("nx_ui_btn_basic_09.gnfp", "L1", "ui_buuton_ps5_cross.gnfp"),
        };

        /// <summary>
        /// Prefix joined to each asset name before it is passed to readGameFile.
        /// </summary>
        private const string Folder = "data/prein/ui/gfx/";
        /// <summary>
        /// Byte offset of the texture payload inside a game file. A file must be exactly Header +
        /// Payload (0x20000) bytes to be used.
        /// </summary>
        private const int Header = 0x10000;
        /// <summary>
        /// Size of one texture: 64x64 blocks of 16 bytes, which decode to Side x Side texels.
        /// </summary>
        private const int Payload = 0x10000;
        /// <summary>
        /// Width and height of the decoded image in texels. Blocks cover 4x4 texels, so there are
        /// Side / 4 = 64 blocks per row.
        /// </summary>
        private const int Side = 256;

        /// <summary>
        /// First uint of the table file, followed by Version, the entry count and the payload size.
        /// </summary>
        private const uint Magic = 0x50424841;
        private const uint Version = 1;

        /// <summary>Writes the relabelled textures to the table file and returns how many it wrote.</summary>
        public static int WriteTable(string runHybrid, System.Func<string, byte[]?> readGameFile,
            IReadOnlyDictionary<string, string[]> bindings, System.Action<string>? log = null)
        {
            // File.Create below truncates any existing table, so each run replaces it completely.
            string file = Path.Combine(runHybrid, FileName);
            // Caches the files that passed the size check, since several assets share one sibling.
            // A missing or wrong-size file is not cached and is read again each time it is asked
            // for.
            var sources = new Dictionary<string, byte[]?>();
            // Returns the whole file only when it is exactly 0x20000 bytes long. Any other length,
            // or null, yields null.
            byte[]? Source(string name)
                => sources.TryGetValue(name, out byte[]? cached) ? cached
                   : readGameFile(Folder + name) is { Length: 0x20000 } data ? sources[name] = data : null;

            // Each entry pairs the untouched payload with its redrawn copy, in the same order as
            // Assets.
            var entries = new List<(byte[] original, byte[] redrawn)>();
            // Several files map to the same binding, and each one is looked up and redrawn on its
            // own.
            foreach ((string name, string binding, string? sibling) in Assets)
            {
                byte[]? textureFile = Source(name);
                // The first non-null key bound to the button is the one drawn. A binding that is
                // absent, or whose keys are all null, skips the asset.
                string? boundKey = bindings.TryGetValue(binding, out var keys)
                    ? keys.FirstOrDefault(key => key != null) : null;
                if (textureFile == null || boundKey == null) continue;

                // A texture that names a sibling is skipped when the sibling is unreadable, rather
                // than being drawn without the round button.
                byte[]? siblingData = sibling == null ? null : Source(sibling);
                if (sibling != null && siblingData == null) continue;

                var original = new byte[Payload];
                // The payload follows the header, so this takes bytes 0x10000 to 0x1FFFF, the
                // second half of the file. Each entry keeps the untouched texture next to the
                // redrawn one.
                System.Buffer.BlockCopy(textureFile, Header, original, 0, Payload);
                // Label shortens key names, so "Keypad 5" loses its seven-character prefix and
                // becomes "Num5", and "Return" becomes "Enter".
                entries.Add((original, Draw(original, Label(boundKey), siblingData)));
            }

            // With no entries, any earlier table is deleted, so a stale table is not left behind.
            if (entries.Count == 0)
            {
                if (File.Exists(file)) File.Delete(file);
                log?.Invoke("button prompts: the game's button textures were not found; keeping them as they are");
                return 0;
            }

            // BinaryWriter writes each uint little-endian, so the header is 16 bytes. The file is
            // 16 + count * 0x20000 bytes long: three entries give 393232.
            using var output = new BinaryWriter(File.Create(file));
            output.Write(Magic);
            output.Write(Version);
            output.Write((uint)entries.Count);
            output.Write((uint)Payload);
            // Each entry is written as the original 64 KiB followed by the redrawn 64 KiB, with no
            // separator.
            foreach ((byte[] original, byte[] redrawn) in entries)
            {
                output.Write(original);
                output.Write(redrawn);
            }
            return entries.Count;
        }

        /// <summary>The text drawn for a bound key.</summary>
        public static string Label(string key) => key switch
        {
            "Mouse:Left" => "mouse:left",
            "Mouse:Right" => "mouse:right",
            // Middle and the side buttons get the bare mouse.
            "Mouse:Middle" or "Mouse:X1" or "Mouse:X2" => "mouse:",
            "Return" => "Enter",
            "Escape" => "Esc",
            "Left Ctrl" => "Ctrl",
            "Left Shift" => "Shift",
            "Left Alt" => "Alt",
            "Backspace" => "Bksp",
            "CapsLock" => "Caps",
            "PageUp" => "PgUp",
            "PageDown" => "PgDn",
            "Insert" => "Ins",
            "Delete" => "Del",
            _ when key.StartsWith("Keypad ", System.StringComparison.Ordinal) => "Num" + key.Substring(7),
            _ => key,
        };

        /// <summary>One 64 KiB payload, the prompt drawn in, the rest of the glyph left whole.</summary>
        public static byte[] Draw(byte[] payload, string label, byte[]? roundTemplateFile)
        {
            // Blocks are reordered into row-major order before decoding, and this linear copy is
            // also the buffer that re-encoding writes into.
            byte[] linear = Deswizzle(payload);
            // before is kept unmodified so that EncodeChanged can tell which 4x4 blocks were
            // touched.
            byte[] before = Decode(linear);
            byte[] image = (byte[])before.Clone();

            // roundTemplateFile is a whole 0x20000-byte game file, not a payload, so its payload
            // is cut out at Header in the same way.
            if (roundTemplateFile != null)
            {
                // The sibling's round button, its glyph erased, goes over each badge and the
                // label is drawn on that.
                var templatePayload = new byte[Payload];
                System.Buffer.BlockCopy(roundTemplateFile, Header, templatePayload, 0, Payload);
                // The template comes from the sibling's first badge after its glyph has been
                // erased, and its Fg is that erased glyph's colour.
                Template template = RoundTemplate(Decode(Deswizzle(templatePayload)));
                // MakeRound returns the square each pasted button covers, and the label is centred
                // in that square.
                foreach (Box box in MakeRound(image, template))
                    WriteLabel(image, box, label, template.Fg);
            }
            else
            {
                // EraseBadges has already repainted the badge interiors in image. Each returned
                // colour is the median colour of the glyph that was removed.
                List<(Box Box, byte[] Color)> badges = EraseBadges(image);
                // When no badge is found, the payload is returned unchanged, so the entry's
                // redrawn half equals its original.
                if (badges.Count == 0) return (byte[])payload.Clone();

                // One ink for every badge: the brightest of their glyph colours.
                byte[] fg = badges
                    .Select(badge => badge.Color)
                    .OrderByDescending(c => c[0] + c[1] + c[2])
                    .First();

                // The ink is chosen by the sum of RGB, so (200,200,200), summing to 600, wins over
                // (255,0,0), summing to 255.
                foreach ((Box box, byte[] _) in badges)
                    WriteLabel(image, box, label, fg);
            }
            // Only blocks whose texels differ from before are re-encoded, so every other block
            // keeps its exact original bytes.
            EncodeChanged(linear, before, image);
            return Swizzle(linear);
        }

        /// <summary>
        /// Where the 64 KiB swizzle puts block (<paramref name="x"/>, <paramref name="y"/>).
        /// </summary>
        private static int Thin64K(int x, int y)
        {
            // Interleaves the bits of the block coordinates into a byte offset. y bits 0-1 go to
            // offset bits 4-5 and x bits 0-1 to bits 6-7, then y2, x2, y3, x3, y4, x4, y5 and x5
            // alternate over bits 8-15. The masks never overlap, so XOR acts as OR, and the low
            // four bits are always zero, giving 16-byte aligned blocks. For example, (1,0) gives
            // 64, (0,1) gives 16 and (4,0) gives 512. The largest offset is 0xFFF0.
            return ((x << 6) & 0xC0) ^ ((x << 7) & 0x200) ^ ((x << 8) & 0x800)
                ^ ((x << 9) & 0x2000) ^ ((x << 10) & 0x8000)
                ^ ((y << 4) & 0x30) ^ ((y << 6) & 0x100) ^ ((y << 7) & 0x400)
                ^ ((y << 8) & 0x1000) ^ ((y << 9) & 0x4000);
        }

        /// <summary>
        /// Expects exactly 64x64 coordinates of 16-byte blocks. The output places block (x,y) at (y
        /// * 64 + x) * 16.
        /// </summary>
        public static byte[] Deswizzle(byte[] tiled)
        {
            var linear = new byte[Payload];
            // Thin64K maps each of the 4096 block positions to a distinct offset, so every byte of
            // the payload is copied exactly once.
            for (int blockY = 0; blockY < 64; blockY++)
                for (int blockX = 0; blockX < 64; blockX++)
                    System.Buffer.BlockCopy(
                        tiled, Thin64K(blockX, blockY), linear, (blockY * 64 + blockX) * 16, 16);
            return linear;
        }

        /// <summary>
        /// Exact inverse of Deswizzle, using the same offsets with source and target swapped.
        /// </summary>
        public static byte[] Swizzle(byte[] linear)
        {
            var tiled = new byte[Payload];
            for (int blockY = 0; blockY < 64; blockY++)
                for (int blockX = 0; blockX < 64; blockX++)
                    System.Buffer.BlockCopy(
                        linear, (blockY * 64 + blockX) * 16, tiled, Thin64K(blockX, blockY), 16);
            return tiled;
        }

        /// <summary>
        /// Expands each 16-byte block into 4x4 RGBA texels of a Side x Side image, four bytes per
        /// texel.
        /// </summary>
        public static byte[] Decode(byte[] linear)
        {
            var rgba = new byte[Side * Side * 4];
            var block = new byte[64];
            for (int index = 0; index < Side / 4 * (Side / 4); index++)
            {
                // Bc7.DecodeBlock fills block with 16 texels of four bytes each, in row order
                // inside the 4x4 tile.
                Bc7.DecodeBlock(linear, index * 16, block);
                // Block 65 has origin (4,4): column 65 % 64 = 1 and row 65 / 64 = 1, each times 4.
                int originX = (index % 64) * 4, originY = (index / 64) * 4;
                for (int p = 0; p < 16; p++)
                    System.Buffer.BlockCopy(
                        block, p * 4, rgba, ((originY + p / 4) * Side + originX + p % 4) * 4, 4);
            }
            return rgba;
        }

        /// <summary>
        /// Writes back, into linear, only those blocks in which any channel of any of the 16 texels
        /// differs between before and after.
        /// </summary>
        private static void EncodeChanged(byte[] linear, byte[] before, byte[] after)
        {
            var block = new byte[64];
            for (int index = 0; index < Side / 4 * (Side / 4); index++)
            {
                // Uses the same block-to-texel mapping as Decode, so block index and texel
                // positions line up.
                int originX = (index % 64) * 4, originY = (index / 64) * 4;
                bool changed = false;
                for (int p = 0; p < 16; p++)
                {
                    int at = ((originY + p / 4) * Side + originX + p % 4) * 4;
                    System.Buffer.BlockCopy(after, at, block, p * 4, 4);
                    changed |= after[at] != before[at] || after[at + 1] != before[at + 1]
                        || after[at + 2] != before[at + 2] || after[at + 3] != before[at + 3];
                }
                // An unchanged block is left as it was, because encoding it again could alter
                // texels that were never edited.
                if (changed) Bc7.EncodeBlockMode6(block, linear, index * 16);
            }
        }

        /// <summary>
        /// Labels the 4-connected regions of true texels with 1, 2, 3 and so on, leaves false
        /// texels as 0, and reports the highest label through count.
        /// </summary>
        private static int[] Components(bool[] mask, int w, int h, out int count)
        {
            var labels = new int[w * h];
            int current = 0;
            var stack = new Stack<int>();
            // A texel is labelled when it is pushed, so no texel enters the stack twice.
            void Visit(int nx, int ny)
            {
                if (nx < 0 || ny < 0 || nx >= w || ny >= h) return;
                int at = ny * w + nx;
                if (mask[at] && labels[at] == 0) { labels[at] = current; stack.Push(at); }
            }
            for (int start = 0; start < w * h; start++)
            {
                // Each texel that is set but not yet labelled starts a new region. The scan is
                // row-major, so labels follow the order of each region's first texel.
                if (!mask[start] || labels[start] != 0) continue;
                labels[start] = ++current;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int at = stack.Pop(), x = at % w, y = at / w;
                    Visit(x + 1, y); Visit(x - 1, y); Visit(x, y + 1); Visit(x, y - 1);
                }
            }
            count = current;
            return labels;
        }

        /// <summary>
        /// Bounds are inclusive on both ends, so a box with X0 = X1 is one texel wide.
        /// </summary>
        private struct Box
        {
            public int X0, Y0, X1, Y1;
            public Box(int x0, int y0, int x1, int y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }
            public int W => X1 - X0 + 1;
            public int H => Y1 - Y0 + 1;
        }

        /// <summary>
        /// Gathers area and inclusive bounds for each label, drops regions smaller than minArea,
        /// and sorts what is left by area, largest first.
        /// </summary>
        private static List<(int Area, Box Box, int Label)> Boxes(int[] labels, int count, int w, int minArea)
        {
            var area = new int[count + 1];
            // The minimums start at int.MaxValue so that the first texel of each label sets them.
            // The maximums can start at 0 because coordinates are never negative.
            var minX = Enumerable.Repeat(int.MaxValue, count + 1).ToArray();
            var minY = Enumerable.Repeat(int.MaxValue, count + 1).ToArray();
            var maxX = new int[count + 1];
            var maxY = new int[count + 1];
            for (int at = 0; at < labels.Length; at++)
            {
                int label = labels[at];
                if (label == 0) continue;
                int x = at % w, y = at / w;
                area[label]++;
                minX[label] = System.Math.Min(minX[label], x); minY[label] = System.Math.Min(minY[label], y);
                maxX[label] = System.Math.Max(maxX[label], x); maxY[label] = System.Math.Max(maxY[label], y);
            }
            var boxes = new List<(int Area, Box Box, int Label)>();
            for (int label = 1; label <= count; label++)
                if (area[label] >= minArea)
                    boxes.Add((area[label], new Box(minX[label], minY[label], maxX[label], maxY[label]), label));
            // Ties are broken by larger X0, then larger Y0, so the order is the same from one run
            // to the next.
            return boxes.OrderByDescending(b => b.Area).ThenByDescending(b => b.Box.X0).ThenByDescending(b => b.Box.Y0).ToList();
        }

        /// <summary>
        /// Finds up to three badges: regions of opaque texels, with alpha above 200, covering at
        /// least 80 texels, taken from largest to smallest.
        /// </summary>
        private static List<Box> Badges(byte[] rgba)
        {
            var ink = new bool[Side * Side];
            for (int at = 0; at < ink.Length; at++) ink[at] = rgba[at * 4 + 3] > 200;
            int count;
            int[] labels = Components(ink, Side, Side, out count);

            var badges = new List<Box>();
            foreach ((int _, Box box, int _) in Boxes(labels, count, Side, 80))
            {
                double cx = (box.X0 + box.X1) / 2.0, cy = (box.Y0 + box.Y1) / 2.0;
                // A region whose box centre lies inside an already accepted badge, such as a ring
                // inside a badge, is not counted as a new badge.
                if (badges.Any(s => s.X0 <= cx && cx <= s.X1 && s.Y0 <= cy && cy <= s.Y1)) continue;
                badges.Add(box);
                if (badges.Count == 3) break;
            }
            return badges;
        }

        /// <returns>The distance from the box's centre, 1 at its edge.</returns>
        /// <param name="w">The box's width.</param>
        /// <param name="h">Its height.</param>
        private static double Radius(int x, int y, int w, int h)
        {
            // The semi-axes are at least 1, which keeps one- and two-texel boxes from dividing by
            // zero or by half.
            double a = System.Math.Max((w - 1) / 2.0, 1), b = System.Math.Max((h - 1) / 2.0, 1);
            // In a 21x21 box the centre is 10, so texel (20,10) gives 1 and texel (10,10) gives 0.
            double dx = (x - (w - 1) / 2.0) / a, dy = (y - (h - 1) / 2.0) / b;
            return System.Math.Sqrt(dx * dx + dy * dy);
        }


        /// <summary>
        /// Expects at least one value. With an even count it averages the two middle values and
        /// truncates the result to a byte.
        /// </summary>
        private static byte Median(List<byte> values)
        {
            // Sorts the caller's list in place.
            values.Sort();
            int n = values.Count;
            return n % 2 == 1 ? values[n / 2] : (byte)((values[n / 2 - 1] + values[n / 2]) / 2.0);
        }

        /// <summary>
        /// For each badge, paints over its glyph with colours inpainted from around it, and returns
        /// the badge box with the glyph colour it found. Badges where no glyph is found are left
        /// untouched and not returned.
        /// </summary>
        private static List<(Box box, byte[] color)> EraseBadges(byte[] rgba)
        {
            var done = new List<(Box, byte[])>();
            foreach (Box box in Badges(rgba))
            {
                int w = box.W, h = box.H;
                var ink = new bool[w * h];
                // filled marks the opaque texels inside 0.88 of the badge's radius. These are the
                // only texels that are inpainted and then written back, so the rim is kept.
                var filled = new bool[w * h];
                var samples = new double[w * h, 3];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int at = y * w + x, source = ((box.Y0 + y) * Side + box.X0 + x) * 4;
                        ink[at] = rgba[source + 3] > 200;
                        filled[at] = ink[at] && Radius(x, y, w, h) < 0.88;
                        for (int ch = 0; ch < 3; ch++) samples[at, ch] = rgba[source + ch];
                    }

                // Texels outside filled stay fixed and act as the boundary the inpaint grows from.
                double[,] repaired = Inpaint(samples, filled, w, h);
                // Texels the inpaint moved far from their own colour are the glyph.
                bool[] changed = new bool[w * h];
                for (int at = 0; at < w * h; at++)
                    changed[at] = filled[at] && (System.Math.Abs(samples[at, 0] - repaired[at, 0])
                        + System.Math.Abs(samples[at, 1] - repaired[at, 1])
                        + System.Math.Abs(samples[at, 2] - repaired[at, 2])) > 100;

                // Regions of changed texels smaller than 6 are dropped as noise before the glyph
                // is judged big enough.
                bool[] keep = Keep(changed, w, h, 6);
                if (keep.Count(k => k) < 8)
                {
                    // Too little changed: take the opaque core of the badge instead.
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                            changed[y * w + x] = ink[y * w + x] && Radius(x, y, w, h) < 0.7;
                    keep = Keep(changed, w, h, 4);
                    // When even the core holds fewer than 4 kept texels, the badge is neither
                    // erased nor returned, so it receives no label.
                    if (keep.Count(k => k) < 4) continue;
                }

                // The glyph colour is the per-channel median over the kept texels. The count of
                // those texels is at least 4 here, so Median always has values.
                var color = new byte[3];
                for (int ch = 0; ch < 3; ch++)
                {
                    var values = new List<byte>();
                    for (int i = 0; i < w * h; i++) if (keep[i]) values.Add((byte)samples[i, ch]);
                    color[ch] = Median(values);
                }

                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int at = y * w + x, rgbaAt = ((box.Y0 + y) * Side + box.X0 + x) * 4;
                        // Only filled texels are overwritten, with the repaired colour clamped to
                        // 0..255 and made fully opaque.
                        if (!filled[at]) continue;
                        for (int ch = 0; ch < 3; ch++)
                            rgba[rgbaAt + ch] = (byte)System.Math.Max(0, System.Math.Min(255, repaired[at, ch]));
                        rgba[rgbaAt + 3] = 255;
                    }
                done.Add((box, color));
            }
            return done;
        }

        /// <summary>The texels of the components with at least <paramref name="minArea"/> texels.</summary>
        private static bool[] Keep(bool[] ink, int w, int h, int minArea)
        {
            int count;
            // Labels the regions of ink and keeps the texels of those with at least minArea
            // texels, using the same filter as Boxes.
            int[] labeled = Components(ink, w, h, out count);
            var keepLabel = new bool[count + 1];
            foreach ((int _, Box _, int label) in Boxes(labeled, count, w, minArea))
                keepLabel[label] = true;
            // Label 0, for background texels, is never set in keepLabel, so background texels stay
            // false.
            return labeled.Select(l => keepLabel[l]).ToArray();
        }

        /// <summary>
        /// Fill every masked texel from its surroundings: the median of the unmasked texels first,
        /// then repeated averaging of its four neighbours.
        /// </summary>
        private static double[,] Inpaint(double[,] rgb, bool[] mask, int w, int h)
        {
            // Works on a copy, so the caller's samples can still be compared against the result.
            var work = (double[,])rgb.Clone();
            for (int channel = 0; channel < 3; channel++)
            {
                var outside = new List<byte>();
                for (int at = 0; at < w * h; at++) if (!mask[at]) outside.Add((byte)rgb[at, channel]);
                // A channel with no unmasked texels keeps its original values as the starting
                // point.
                if (outside.Count == 0) continue;
                // Starting from the median of the unmasked texels brings the 200 averaging passes
                // close to the final colour sooner.
                byte fallback = Median(outside);
                for (int at = 0; at < w * h; at++) if (mask[at]) work[at, channel] = fallback;
            }

            var next = new double[w * h, 3];
            // Each pass computes every masked texel from the previous pass's values, then copies
            // them all back at once, so the order of visits does not change the result.
            for (int pass = 0; pass < 200; pass++)
            {
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int at = y * w + x;
                        if (!mask[at]) continue;
                        // Neighbours wrap around the box edges through the modulo, so a texel on
                        // the top row also reads from the bottom row.
                        int up = ((y + h - 1) % h) * w + x, down = ((y + 1) % h) * w + x;
                        int left = y * w + (x + w - 1) % w, right = y * w + (x + 1) % w;
                        for (int ch = 0; ch < 3; ch++)
                            next[at, ch] = (work[up, ch] + work[down, ch] + work[left, ch] + work[right, ch]) * 0.25;
                    }
                for (int at = 0; at < w * h; at++) if (mask[at]) for (int ch = 0; ch < 3; ch++) work[at, ch] = next[at, ch];
            }
            return work;
        }

        /// A decoded round button to paste from: its glyph-free colours, and the colour of
        /// the glyph that was erased from it.
        private sealed class Template
        {
            /// <summary>
            /// Width and Height are those of Crop, which is the badge plus a margin on each side.
            /// </summary>
            public int Width, Height;
            /// <summary>
            /// Solid is the source badge's width. MakeRound scales the template by the target badge
            /// size divided by Solid.
            /// </summary>
            public int Solid;
            /// <summary>
            /// RGBA texels of the crop, row-major, Width * Height * 4 bytes.
            /// </summary>
            public byte[] Crop = System.Array.Empty<byte>();
            /// <summary>
            /// White until RoundTemplate replaces it with the colour of the glyph it erased.
            /// </summary>
            public byte[] Fg = { 255, 255, 255 };
        }

        /// <summary>
        /// Lazy loads the font once, on first use, by TextMask.
        /// </summary>
        private static readonly System.Lazy<System.Drawing.FontFamily> Font =
            new System.Lazy<System.Drawing.FontFamily>(LoadFont);

        /// <summary>
        /// Loads the embedded font into a private collection, or returns the generic sans-serif
        /// family if the resource is not there.
        /// </summary>
        private static System.Drawing.FontFamily LoadFont()
        {
            using var stream = typeof(KeyboardPrompts).Assembly
                .GetManifestResourceStream("AstroHybrid.App.Resources.selawkb.ttf");
            if (stream == null) return System.Drawing.FontFamily.GenericSansSerif;
            var data = new byte[stream.Length];
            stream.Read(data, 0, data.Length);
            var pointer = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(data.Length);
            System.Runtime.InteropServices.Marshal.Copy(data, 0, pointer, data.Length);
            // The collection is held in a static field so that it stays referenced for as long as
            // the family it returns is in use.
            _fonts = new System.Drawing.Text.PrivateFontCollection();
            _fonts.AddMemoryFont(pointer, data.Length);
            return _fonts.Families[0];
        }

        private static System.Drawing.Text.PrivateFontCollection? _fonts;

        /// <summary>
        /// Takes the first badge returned by EraseBadges, which is the largest one to receive a
        /// colour. The crop is taken from the already repainted image, so it has no glyph.
        /// </summary>
        private static Template RoundTemplate(byte[] rgba)
        {
            (Box box, byte[] fg) = EraseBadges(rgba)[0];
            // A badge 100 texels wide at X0 = 50 gets a margin of 14, so the crop starts at x =
            // 36. The edges are clamped to the 256x256 image.
            int margin = (int)System.Math.Round(box.W * 0.14);
            int x0 = System.Math.Max(0, box.X0 - margin), y0 = System.Math.Max(0, box.Y0 - margin);
            int x1 = System.Math.Min(255, box.X1 + margin), y1 = System.Math.Min(255, box.Y1 + margin);
            var template = new Template { Width = x1 - x0 + 1, Height = y1 - y0 + 1, Solid = box.W, Fg = fg };
            template.Crop = new byte[template.Width * template.Height * 4];
            for (int y = 0; y < template.Height; y++)
                System.Buffer.BlockCopy(rgba, ((y0 + y) * Side + x0) * 4, template.Crop, y * template.Width * 4, template.Width * 4);
            return template;
        }

        /// Clear each badge and paste the template over it, scaled to the badge; returns the
        /// square each pasted button fills.
        private static List<Box> MakeRound(byte[] rgba, Template template)
        {
            var done = new List<Box>();
            foreach (Box box in Badges(rgba))
            {
                // Clears a rectangle to transparent black, padded by 16% of the badge's larger
                // side, so the old badge and its outline do not show around the pasted button.
                int pad = (int)System.Math.Round(System.Math.Max(box.W, box.H) * 0.16);
                for (int y = System.Math.Max(0, box.Y0 - pad); y <= System.Math.Min(255, box.Y1 + pad); y++)
                    System.Array.Clear(rgba, (y * Side + System.Math.Max(0, box.X0 - pad)) * 4,
                        (System.Math.Min(255, box.X1 + pad) - System.Math.Max(0, box.X0 - pad) + 1) * 4);

                // The template's Solid width is mapped to the badge's smaller side. For Solid 100
                // with a 128-wide crop, a 60x64 badge gives a scale of 0.6 and a pasted width of
                // 77.
                int size = System.Math.Min(box.W, box.H);
                double scale = size / (double)template.Solid;
                int sw = System.Math.Max(2, (int)System.Math.Round(template.Width * scale));
                int sh = System.Math.Max(2, (int)System.Math.Round(template.Height * scale));
                byte[] sized = Resize(template.Crop, template.Width, template.Height, sw, sh);

                double cx = (box.X0 + box.X1) / 2.0, cy = (box.Y0 + box.Y1) / 2.0;
                // The scaled crop is centred on the badge centre, and texels that land outside the
                // image are skipped below.
                int left = (int)System.Math.Round(cx - sw / 2.0), top = (int)System.Math.Round(cy - sh / 2.0);
                for (int dy = 0; dy < sh; dy++)
                    for (int dx = 0; dx < sw; dx++)
                    {
                        int x = left + dx, y = top + dy;
                        if (x < 0 || y < 0 || x >= Side || y >= Side) continue;
                        int source = (dy * sw + dx) * 4, p = (y * Side + x) * 4;
                        // Blends by the template's alpha over whatever is in place. Inside the
                        // cleared rectangle that is zero, so colour comes in scaled by alpha.
                        double alpha = sized[source + 3] / 255.0;
                        for (int ch = 0; ch < 3; ch++) rgba[p + ch] = (byte)(sized[source + ch] * alpha + rgba[p + ch] * (1 - alpha));
                        // Alpha only ever rises, so pasting never makes an opaque texel more
                        // transparent.
                        rgba[p + 3] = System.Math.Max(rgba[p + 3], sized[source + 3]);
                    }

                // The returned square has the side of the smaller badge dimension and is centred
                // on the badge, with inclusive bounds.
                double radius = size / 2.0;
                done.Add(new Box((int)System.Math.Round(cx - radius), (int)System.Math.Round(cy - radius),
                    (int)System.Math.Round(cx + radius) - 1, (int)System.Math.Round(cy + radius) - 1));
            }
            return done;
        }

        /// <summary>
        /// Put <paramref name="label"/> in <paramref name="fg"/> where the glyph sits in the box, shrunk to fit.
        /// </summary>
        private static void WriteLabel(byte[] rgba, Box box, string label, byte[] fg)
        {
            // Size the drawing from the smaller side of the box, so a wide box does not give an
            // oversized label.
            double centerX = (box.X0 + box.X1) / 2.0, centerY = (box.Y0 + box.Y1) / 2.0;
            int span = System.Math.Min(box.W, box.H);

            int width, height;
            // Mouse icons fill a square of 56% of the span, and single characters a square of 50%.
            // Longer text gets a strip 70% wide and 34% tall: with a span of 60, "Enter" gets
            // 42x20.
            if (label.StartsWith("mouse:", System.StringComparison.Ordinal))
            {
                width = height = System.Math.Max(4, (int)System.Math.Round(span * 0.56));
            }
            else if (label.Length == 1)
            {
                width = height = System.Math.Max(4, (int)System.Math.Round(span * 0.5));
            }
            else
            {
                width = System.Math.Max(4, (int)System.Math.Round(span * 0.7));
                height = System.Math.Max(4, (int)System.Math.Round(span * 0.34));
            }

            // The top-left corner is clamped so that the whole mask stays inside the 256x256 image
            // even when the box touches an edge.
            int x0 = System.Math.Max(0, System.Math.Min((int)System.Math.Round(centerX - width / 2.0), Side - width));
            int y0 = System.Math.Max(0, System.Math.Min((int)System.Math.Round(centerY - height / 2.0), Side - height));

            // "mouse:" is six characters long, so the rest of the label names the button, which is
            // empty for middle and side buttons.
            byte[] mask = label.StartsWith("mouse:", System.StringComparison.Ordinal)
                ? MouseMask(width, height, label.Substring(6)) : TextMask(width, height, label);

            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // The mask byte is coverage. The colour is mixed toward fg in proportion, and
                    // texels the mask does not cover are left untouched.
                    double alpha = mask[y * width + x] / 255.0;
                    if (alpha <= 0) continue;
                    int p = ((y0 + y) * Side + (x0 + x)) * 4;
                    for (int ch = 0; ch < 3; ch++) rgba[p + ch] = (byte)(rgba[p + ch] * (1 - alpha) + fg[ch] * alpha);
                    // Alpha is raised to the coverage, so text drawn over transparent texels
                    // becomes visible.
                    rgba[p + 3] = System.Math.Max(rgba[p + 3], mask[y * width + x]);
                }
        }

        /// <summary>
        /// Runs draw on a black bitmap, where the callers paint only in white, and returns one
        /// coverage byte per pixel with antialiasing kept.
        /// </summary>
        private static byte[] Render(int w, int h, System.Action<System.Drawing.Graphics> draw)
        {
            using var bitmap = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(bitmap))
            {
                g.Clear(System.Drawing.Color.Black);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                draw(g);
            }
            var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, w, h),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var rgba = new byte[w * h * 4];
            for (int y = 0; y < h; y++) System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, rgba, y * w * 4, w * 4);
            bitmap.UnlockBits(data);

            var mask = new byte[w * h];
            // Reads one colour channel. Because everything is white on black, any channel equals
            // the coverage.
            for (int at = 0; at < mask.Length; at++) mask[at] = rgba[at * 4 + 2];
            return mask;
        }

        /// <summary>The text at the largest size that fits the box, centred.</summary>
        private static byte[] TextMask(int w, int h, string text)
            => Render(w, h, g =>
            {
                // Tries sizes from twice the height down to 4 and draws the first whose path
                // bounds fit. For h = 20 it starts at 40. If none fits, nothing is drawn.
                for (int size = System.Math.Max(6, h * 2); size > 3; size--)
                {
                    using var path = new System.Drawing.Drawing2D.GraphicsPath();
                    path.AddString(text, Font.Value, (int)System.Drawing.FontStyle.Regular, size,
                        new System.Drawing.PointF(0, 0), System.Drawing.StringFormat.GenericTypographic);
                    System.Drawing.RectangleF b = path.GetBounds();
                    if (b.Width > w || b.Height > h) continue;
                    using var placed = new System.Drawing.Drawing2D.Matrix();
                    // Centres by the measured path bounds, not by the font's line box, so that the
                    // visible glyphs sit in the middle.
                    placed.Translate((w - b.Width) / 2f - b.X, (h - b.Height) / 2f - b.Y);
                    path.Transform(placed);
                    g.FillPath(System.Drawing.Brushes.White, path);
                    break;
                }
            });

        /// <summary>A mouse outline with the named button filled in.</summary>
        private static byte[] MouseMask(int w, int h, string button)
            => Render(w, h, g =>
            {
                // A mouse is about two-thirds as wide as it is tall.
                float height = h * 0.96f, width = System.Math.Min(w * 0.96f, height * 0.66f);
                float x = (w - width) / 2f, y = (h - height) / 2f;
                // Stroke is about one ninth of the body's smaller side, and never under one pixel.
                float stroke = System.Math.Max(1f, (float)System.Math.Round(System.Math.Min(width, height) / 9f));

                // The outline is a top half-circle, the right side, a bottom half-circle, and then
                // the left side, added by CloseFigure.
                using var body = new System.Drawing.Drawing2D.GraphicsPath();
                float arc = width / 2f;
                body.AddArc(x, y, width, width, 180, 180);
                body.AddLine(x + width, y + arc, x + width, y + height - arc);
                body.AddArc(x, y + height - width, width, width, 0, 180);
                body.CloseFigure();

                // The buttons end 42% of the way down.
                float split = y + height * 0.42f;
                float middle = x + width / 2f;
                // Only "left" and "right" fill a quarter, clipped to the body. Any other name,
                // including the empty one, draws just the outline and the dividing lines.
                if (button == "left" || button == "right")
                {
                    g.SetClip(body);
                    g.FillRectangle(System.Drawing.Brushes.White, button == "left"
                        ? new System.Drawing.RectangleF(x, y, middle - x, split - y)
                        : new System.Drawing.RectangleF(middle, y, x + width - middle, split - y));
                    g.ResetClip();
                }

                using var outline = new System.Drawing.Pen(System.Drawing.Color.White, stroke);
                g.DrawPath(outline, body);
                g.DrawLine(outline, x, split, x + width, split);
                g.DrawLine(outline, middle, y, middle, split);
            });

        /// <summary>Resample RGBA through premultiplied BGRA, so transparent texels don't bleed into the colour.</summary>
        private static byte[] Resize(byte[] rgba, int w, int h, int newW, int newH)
        {
            // GDI+ premultiplied 32-bit pixels are laid out B, G, R, A in memory, so red and blue
            // are swapped while packing and again when unpacking.
            using var source = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            var sourceData = source.LockBits(new System.Drawing.Rectangle(0, 0, w, h),
                System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            var premultiplied = new byte[w * h * 4];
            for (int at = 0; at < w * h; at++)
            {
                int alpha = rgba[at * 4 + 3];
                // Premultiplying makes a transparent texel contribute nothing to its neighbours'
                // colour during bicubic sampling.
                premultiplied[at * 4] = (byte)(rgba[at * 4 + 2] * alpha / 255);
                premultiplied[at * 4 + 1] = (byte)(rgba[at * 4 + 1] * alpha / 255);
                premultiplied[at * 4 + 2] = (byte)(rgba[at * 4] * alpha / 255);
                premultiplied[at * 4 + 3] = (byte)alpha;
            }
            for (int y = 0; y < h; y++) System.Runtime.InteropServices.Marshal.Copy(premultiplied, y * w * 4, sourceData.Scan0 + y * sourceData.Stride, w * 4);
            source.UnlockBits(sourceData);

            using var target = new System.Drawing.Bitmap(newW, newH, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = System.Drawing.Graphics.FromImage(target))
            {
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                using var attrs = new System.Drawing.Imaging.ImageAttributes();
                // Mirrored wrapping at the edges keeps bicubic sampling from pulling in empty
                // texels at the crop border.
                attrs.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                g.DrawImage(source, new System.Drawing.Rectangle(0, 0, newW, newH), 0, 0, w, h,
                    System.Drawing.GraphicsUnit.Pixel, attrs);
            }

            var data = target.LockBits(new System.Drawing.Rectangle(0, 0, newW, newH),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            var resized = new byte[newW * newH * 4];
            for (int y = 0; y < newH; y++) System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, resized, y * newW * 4, newW * 4);
            target.UnlockBits(data);

            // Divides by alpha to undo the premultiplication, clamped to 255. Texels with zero
            // alpha stay all zero.
            var result = new byte[newW * newH * 4];
            for (int at = 0; at < newW * newH; at++)
            {
                int alpha = resized[at * 4 + 3];
                result[at * 4 + 3] = (byte)alpha;
                if (alpha == 0) continue;
                result[at * 4] = (byte)System.Math.Min(255, resized[at * 4 + 2] * 255 / alpha);
                result[at * 4 + 1] = (byte)System.Math.Min(255, resized[at * 4 + 1] * 255 / alpha);
                result[at * 4 + 2] = (byte)System.Math.Min(255, resized[at * 4] * 255 / alpha);
            }
            return result;
        }
    }
}
