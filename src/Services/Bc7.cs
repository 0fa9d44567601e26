/*
 * Decodes 16-byte BC7 blocks into 16 RGBA pixels and encodes 16 RGBA pixels as one BC7 mode 6
 * block. DecodeBlock reads the block lowest bit first through BitReader and takes the mode's field
 * widths from the Modes table. It then unpacks and widens the endpoints and blends each pixel with
 * the weight and partition tables. EncodeBlockMode6 seeds endpoints from the pixels' principal
 * axis (Endpoints). For three passes it tries every p-bit pair (Quantize), picks indices (Indices)
 * and refits the endpoints (Refine), then packs the best result with the same bit order the
 * decoder reads.
 */
using System;

namespace AstroHybrid.App.Services
{
    /// <summary>
    /// BC7 block decoding, and mode 6 block encoding, for DDS artwork. Built from
    /// scratch because System.Drawing (GDI+) has no BC7 support.
    /// </summary>
    internal static class Bc7
    {
        /// <summary>
        /// Maps an index width to its weight table in 64ths; any width other than 2 or 3 gets the
        /// 4-bit table, which is the one mode 6 uses.
        /// </summary>
        private static int[] WeightsFor(int bits)
        {
            switch (bits)
            {
                case 2: return Weights2;
                case 3: return Weights3;
                default: return Weights4;
            }
        }

        /// <summary>Decodes one 16-byte block into 16 RGBA pixels (64 consecutive bytes).</summary>
        public static void DecodeBlock(byte[] data, int offset, byte[] pixels)
        {
            var reader = new BitReader(data, offset);
            int mode;
            // The mode is the number of zero bits before the first set bit, starting at bit 0 of
            // the first byte; a first byte of 0x40 has six zeros and then a one, so it reads as
            // mode 6.
            for (mode = 0; mode < 8 && reader.Take(1) == 0; mode++) { }

            // Eight leading zeros name no mode, and the whole block decodes to zero bytes.
            if (mode == 8)
            {
                Array.Clear(pixels, 0, 64);
                return;
            }

            int subsets = Modes[mode, 0];
            int partitionBits = Modes[mode, 1];
            int rotationBits = Modes[mode, 2];
            int indexSelBits = Modes[mode, 3];
            int colorBits = Modes[mode, 4];
            int alphaBits = Modes[mode, 5];
            int endpointPBits = Modes[mode, 6];
            int sharedPBits = Modes[mode, 7];
            int ibits = Modes[mode, 8];
            int ibits2 = Modes[mode, 9];

            // A field the mode lacks has width zero, and Take(0) returns 0 without moving, so
            // partition, rotation and selection read as 0 in modes without them.
            int partition = reader.Take(partitionBits);
            int rotation = reader.Take(rotationBits);
            int selection = reader.Take(indexSelBits);

            int endpointCount = subsets * 2;
            var endpoints = new int[endpointCount, 4];
            // Colour endpoints are stored channel by channel: red for every endpoint, then green,
            // then blue. That is why the channel loop is the outer one.
            for (int channel = 0; channel < 3; channel++)
            {
                for (int e = 0; e < endpointCount; e++) endpoints[e, channel] = reader.Take(colorBits);
            }
            for (int e = 0; e < endpointCount; e++)
            {
                // In modes without alpha every endpoint gets an opaque 255. The replication step
                // below skips alpha in that case, so the 255 is kept.
                endpoints[e, 3] = alphaBits == 0 ? 255 : reader.Take(alphaBits);
            }

            int colorStored = colorBits;
            int alphaStored = alphaBits;
            // A per-endpoint p-bit becomes the new lowest bit of every channel, and of alpha when
            // present. The stored widths grow by one to match, so mode 6 goes from 7 to 8 bits.
            if (endpointPBits != 0)
            {
                for (int e = 0; e < endpointCount; e++)
                {
                    int bit = reader.Take(1);
                    for (int c = 0; c < 3; c++) endpoints[e, c] = (endpoints[e, c] << 1) | bit;
                    if (alphaBits != 0) endpoints[e, 3] = (endpoints[e, 3] << 1) | bit;
                }
                colorStored++;
                if (alphaBits != 0) alphaStored++;
            }

            if (sharedPBits != 0)
            {   // One p-bit shared by both endpoints of a subset.
                for (int s = 0; s < subsets; s++)
                {
                    int bit = reader.Take(1);
                    for (int e = 2 * s; e <= 2 * s + 1; e++)
                    {
                        for (int c = 0; c < 3; c++) endpoints[e, c] = (endpoints[e, c] << 1) | bit;
                    }
                }
                // Only mode 1 has shared p-bits, and it has no alpha, so only the colour width
                // grows.
                colorStored++;
            }

            for (int e = 0; e < endpointCount; e++)
            {   // Replicate up to a byte.
                for (int c = 0; c < 3; c++)
                    endpoints[e, c] = (endpoints[e, c] << (8 - colorStored)) | (endpoints[e, c] >> (2 * colorStored - 8));
                if (alphaBits != 0)
                    endpoints[e, 3] = (endpoints[e, 3] << (8 - alphaStored)) | (endpoints[e, 3] >> (2 * alphaStored - 8));
            }

            // Indices for each pixel: the anchor pixels take one bit less.
            var indices = new int[16];
            // These stay zero when the mode has a single index set.
            var altIndices = new int[16];
            for (int i = 0; i < 16; i++)
            {
                // Each index's width depends on IsAnchor, so where every later index starts in the
                // block follows from the partition number.
                indices[i] = reader.Take(IsAnchor(subsets, partition, i) ? ibits - 1 : ibits);
            }
            if (ibits2 != 0)
            {
                for (int i = 0; i < 16; i++)
                {
                    // The second index set only occurs in single-subset modes, so pixel 0 is its
                    // only anchor.
                    altIndices[i] = reader.Take(i == 0 ? ibits2 - 1 : ibits2);
                }
            }

            for (int i = 0; i < 16; i++)
            {
                int subset = Subset(subsets, partition, i);
                int weight;
                int alphaWeight;
                // With one index set, colour and alpha share one weight. With two, a selection of
                // 1 makes the secondary indices weight RGB and the primary ones weight alpha; mode
                // 5 has no selection bit, so it always takes the else branch.
                if (ibits2 == 0)
                {
                    weight = alphaWeight = WeightsFor(ibits)[indices[i]];
                }
                else if (selection != 0)
                {
                    weight = WeightsFor(ibits2)[altIndices[i]];
                    alphaWeight = WeightsFor(ibits)[indices[i]];
                }
                else
                {
                    weight = WeightsFor(ibits)[indices[i]];
                    alphaWeight = WeightsFor(ibits2)[altIndices[i]];
                }

                var color = new int[4];
                for (int c = 0; c < 3; c++)
                {
                    // Blends the two endpoints in 64ths with rounding. Endpoints 0 and 255 at
                    // weight 21 give (43*0 + 21*255 + 32) >> 6 = 5387 >> 6 = 84.
                    color[c] = ((64 - weight) * endpoints[2 * subset, c] + weight * endpoints[2 * subset + 1, c] + 32) >> 6;
                }
                color[3] = ((64 - alphaWeight) * endpoints[2 * subset, 3] + alphaWeight * endpoints[2 * subset + 1, 3] + 32) >> 6;

                // Rotation 1, 2 or 3 swaps alpha with channel 0, 1 or 2; rotation 0 leaves the
                // pixel as decoded.
                if (rotation != 0)
                {   // Swap the named channel with alpha.
                    int swap = color[3];
                    color[3] = color[rotation - 1];
                    color[rotation - 1] = swap;
                }

                // Pixel i fills bytes 4i to 4i+3, with the channels in endpoint order and alpha
                // last.
                for (int c = 0; c < 4; c++) pixels[i * 4 + c] = (byte)color[c];
            }
        }

        /// <summary>
        /// For two subsets, bit i of the 16-bit mask is pixel i's subset. For three, character i of
        /// the string is '0', '1' or '2'. Partition numbers come from a 4- or 6-bit field, so they
        /// stay below 64, the length of each table.
        /// </summary>
        private static int Subset(int subsets, int partition, int i)
        {
            switch (subsets)
            {
                case 1: return 0;
                case 2: return (Partition2[partition] >> i) & 1;
                default: return Partition3[partition][i] - '0';
            }
        }

        /// <summary>
        /// Pixel 0 is the anchor of subset 0 in every mode. The anchors of the other subsets come
        /// from the tables at the partition number.
        /// </summary>
        private static bool IsAnchor(int subsets, int partition, int i)
        {
            if (i == 0) return true;
            if (subsets == 2 && i == Anchor2[partition]) return true;
            return subsets == 3 && (i == Anchor3A[partition] || i == Anchor3B[partition]);
        }

        /// <summary>Encodes 16 RGBA pixels (64 consecutive bytes) as one mode 6 block at offset.</summary>
        public static void EncodeBlockMode6(byte[] pixels, byte[] output, int offset)
        {
            var px = new double[16, 4];
            for (int i = 0; i < 16; i++)
            {
                for (int c = 0; c < 4; c++) px[i, c] = pixels[i * 4 + c];
            }

            double[] e0, e1;
            // Seeds the first pass with floating-point endpoints that span the pixels along their
            // main direction of spread.
            Endpoints(px, out e0, out e1);

            double bestError = double.PositiveInfinity;
            var best0 = new int[4];
            var best1 = new int[4];
            var bestIndices = new int[16];
            int bestP0 = 0;
            int bestP1 = 0;

            // Each pass tries the current endpoints with all four p-bit pairs and keeps the lowest
            // error over all passes. It then refits the endpoints from the best indices for the
            // next pass. Because bestError carries across passes, a worse refit never replaces an
            // earlier result.
            for (int pass = 0; pass < 3; pass++)
            {
                for (int p0 = 0; p0 < 2; p0++)
                {
                    for (int p1 = 0; p1 < 2; p1++)
                    {
                        int[] q0 = Quantize(e0, p0);
                        int[] q1 = Quantize(e1, p1);
                        var c0 = new int[4];
                        var c1 = new int[4];
                        for (int c = 0; c < 4; c++)
                        {
                            // Rebuilds the 8-bit value the decoder will produce: a 7-bit q with
                            // p-bit p becomes 2q + p, so q = 100 and p = 1 give 201. Mode 6 needs
                            // no byte replication, since its stored width is 8.
                            c0[c] = (q0[c] << 1) | p0;
                            c1[c] = (q1[c] << 1) | p1;
                        }

                        var indices = new int[16];
                        double error = Indices(px, c0, c1, indices);
                        if (error < bestError)
                        {
                            bestError = error;
                            // Each candidate allocates fresh arrays, so keeping these references
                            // is not disturbed by later iterations.
                            best0 = q0;
                            best1 = q1;
                            bestP0 = p0;
                            bestP1 = p1;
                            bestIndices = indices;
                        }
                    }
                }
                // Overwrites e0 and e1 with endpoints fitted to the best indices so far.
                Refine(px, bestIndices, out e0, out e1);
            }

            // Flipping every index j to 15 - j while swapping the endpoints and p-bits gives the
            // same palette, because Weights4 is symmetric (4 and 60, 9 and 55, and so on).
            if (bestIndices[0] >= 8)
            {   // The anchor index is stored in three bits: swap the endpoints to fit.
                int[] swap = best1;
                best1 = best0;
                best0 = swap;
                int swapP = bestP1;
                bestP1 = bestP0;
                bestP0 = swapP;
                for (int i = 0; i < 16; i++) bestIndices[i] = 15 - bestIndices[i];
            }

            // Put only ORs bits in, so the 16 output bytes must be cleared first.
            Array.Clear(output, offset, 16);
            int position = 0;

            // Writes value lowest bit first at the running bit position, the same order
            // BitReader.Take reads.
            void Put(int value, int count)
            {
                for (int bit = 0; bit < count; bit++)
                {
                    if (((value >> bit) & 1) != 0)
                        output[offset + (position >> 3)] |= (byte)(1 << (position & 7));
                    position++;
                }
            }

            // 64 written in seven bits is six zeros and then a one, the mode 6 marker.
            Put(64, 7);
            // Channel by channel, endpoint 0 then endpoint 1, 7 bits each. This matches the
            // decoder's loops when there are two endpoints.
            for (int c = 0; c < 4; c++)
            {
                Put(best0[c], 7);
                Put(best1[c], 7);
            }
            Put(bestP0, 1);
            Put(bestP1, 1);
            // The anchor index takes 3 bits and the rest take 4, which closes the block at 7 + 56
            // + 2 + 3 + 60 = 128 bits.
            Put(bestIndices[0], 3);
            for (int i = 1; i < 16; i++) Put(bestIndices[i], 4);
        }

        /// <summary>Endpoints along the principal axis of the pixels, through their mean.</summary>
        private static void Endpoints(double[,] px, out double[] e0, out double[] e1)
        {
            var mean = new double[4];
            for (int i = 0; i < 16; i++)
            {
                for (int c = 0; c < 4; c++) mean[c] += px[i, c] / 16.0;
            }

            // Population covariance of the four channels over the 16 pixels.
            var covariance = new double[4, 4];
            for (int i = 0; i < 16; i++)
            {
                for (int a = 0; a < 4; a++)
                {
                    for (int b = 0; b < 4; b++)
                        covariance[a, b] += (px[i, a] - mean[a]) * (px[i, b] - mean[b]) / 16.0;
                }
            }

            // Power iteration.
            double[] axis = { 1.01, 1.0, 1.0, 1.0 };
            // Eight multiplications by the covariance move the axis toward the direction of
            // greatest spread; the start vector leans slightly toward channel 0. When the product
            // is near zero, as for a single-colour block, the axis falls back to channel 0 alone.
            for (int iteration = 0; iteration < 8; iteration++)
            {
                var next = new double[4];
                for (int a = 0; a < 4; a++)
                {
                    for (int b = 0; b < 4; b++) next[a] += covariance[a, b] * axis[b];
                }
                double length = Math.Sqrt(next[0] * next[0] + next[1] * next[1] + next[2] * next[2] + next[3] * next[3]);
                axis = length > 1e-9
                    ? new[] { next[0] / length, next[1] / length, next[2] / length, next[3] / length }
                    : new[] { 1.0, 0.0, 0.0, 0.0 };
            }

            // The extreme projections of the pixels onto the axis fix how far each endpoint lies
            // from the mean. In a single-colour block both are 0, so both endpoints equal that
            // colour.
            double min = double.PositiveInfinity;
            double max = double.NegativeInfinity;
            for (int i = 0; i < 16; i++)
            {
                double projection = 0.0;
                for (int c = 0; c < 4; c++) projection += (px[i, c] - mean[c]) * axis[c];
                min = Math.Min(min, projection);
                max = Math.Max(max, projection);
            }

            e0 = new double[4];
            e1 = new double[4];
            for (int c = 0; c < 4; c++)
            {
                e0[c] = mean[c] + axis[c] * min;
                e1[c] = mean[c] + axis[c] * max;
            }
        }

        /// <summary>Seven-bit endpoint for the given p-bit.</summary>
        private static int[] Quantize(double[] endpoint, int pbit)
        {
            var result = new int[4];
            for (int c = 0; c < 4; c++)
            {
                // Undoes 2q + p and clamps q to 0 to 127. For 201 with p-bit 1 this gives (201 -
                // 1) / 2 = 100. A halfway value such as 199 / 2 = 99.5 rounds to the even 100,
                // since Math.Round rounds halves to even by default.
                result[c] = (int)Math.Max(0.0, Math.Min(127.0, Math.Round((endpoint[c] - pbit) / 2.0)));
            }
            return result;
        }

        /// <summary>Picks the nearest palette entry for each pixel; returns the squared error.</summary>
        private static double Indices(double[,] px, int[] c0, int[] c1, int[] index)
        {
            // Builds the same 16-entry palette the decoder will produce from these 8-bit
            // endpoints.
            var palette = new int[16, 4];
            for (int i = 0; i < 16; i++)
            {
                for (int c = 0; c < 4; c++)
                    palette[i, c] = ((64 - Weights4[i]) * c0[c] + Weights4[i] * c1[c] + 32) >> 6;
            }

            double total = 0.0;
            for (int i = 0; i < 16; i++)
            {
                double best = double.PositiveInfinity;
                for (int j = 0; j < 16; j++)
                {
                    double distance = 0.0;
                    for (int c = 0; c < 4; c++)
                    {
                        double delta = px[i, c] - palette[j, c];
                        distance += delta * delta;
                    }
                    // The strict comparison keeps the lowest palette index when two entries are
                    // equally close. All four channels, alpha included, count equally in the
                    // error.
                    if (distance < best)
                    {
                        best = distance;
                        index[i] = j;
                    }
                }
                total += best;
            }
            return total;
        }

        /// <summary>Least-squares endpoints for the chosen indices.</summary>
        private static void Refine(double[,] px, int[] index, out double[] e0, out double[] e1)
        {
            // Least squares over w0*e0 + w1*e1 ≈ pixel gives per channel the 2x2 system [sum00
            // sum01; sum01 sum11] times [e0; e1] = [weighted0; weighted1], solved below by
            // Cramer's rule.
            double sum00 = 0.0;
            double sum01 = 0.0;
            double sum11 = 0.0;
            var weighted0 = new double[4];
            var weighted1 = new double[4];
            var mean = new double[4];
            for (int i = 0; i < 16; i++)
            {
                double weight1 = Weights4[index[i]] / 64.0;
                double weight0 = 1.0 - weight1;
                sum00 += weight0 * weight0;
                sum01 += weight0 * weight1;
                sum11 += weight1 * weight1;
                for (int c = 0; c < 4; c++)
                {
                    weighted0[c] += weight0 * px[i, c];
                    weighted1[c] += weight1 * px[i, c];
                    mean[c] += px[i, c] / 16.0;
                }
            }

            // The determinant is zero when every pixel has the same weight, for example all index
            // 0, which makes sum01 and sum11 zero. The else branch then puts both endpoints at the
            // mean.
            double determinant = sum00 * sum11 - sum01 * sum01;
            e0 = new double[4];
            e1 = new double[4];
            for (int c = 0; c < 4; c++)
            {
                if (Math.Abs(determinant) > 1e-6)
                {
                    // Solved endpoints can leave the byte range, so they are clamped to 0 to 255.
                    e0[c] = Math.Max(0.0, Math.Min(255.0, (sum11 * weighted0[c] - sum01 * weighted1[c]) / determinant));
                    e1[c] = Math.Max(0.0, Math.Min(255.0, (sum00 * weighted1[c] - sum01 * weighted0[c]) / determinant));
                }
                else
                {
                    e0[c] = e1[c] = mean[c];
                }
            }
        }

        /// <summary>
        /// One 16-bit mask per two-subset partition; Subset reads bit i as pixel i's subset.
        /// </summary>
        private static readonly ushort[] Partition2 =
        {
            0xCCCC, 0x8888, 0xEEEE, 0xECC8, 0xC880, 0xFEEC, 0xFEC8, 0xEC80, 0xC800, 0xFFEC, 0xFE80, 0xE800,
            0xFFE8, 0xFF00, 0xFFF0, 0xF000, 0xF710, 0x008E, 0x7100, 0x08CE, 0x008C, 0x7310, 0x3100, 0x8CCE,
            0x088C, 0x3110, 0x6666, 0x366C, 0x17E8, 0x0FF0, 0x718E, 0x399C, 0xAAAA, 0xF0F0, 0x5A5A, 0x33CC,
            0x3C3C, 0x55AA, 0x9696, 0xA55A, 0x73CE, 0x13C8, 0x324C, 0x3BDC, 0x6996, 0xC33C, 0x9966, 0x0660,
            0x0272, 0x04E4, 0x4E40, 0x2720, 0xC936, 0x936C, 0x39C6, 0x639C, 0x9336, 0x9CC6, 0x817E, 0xE718,
            0xCCF0, 0x0FCC, 0x7744, 0xEE22
        };

        /// <summary>
        /// One 16-character string per three-subset partition; Subset reads character i as pixel
        /// i's subset.
        /// </summary>
        private static readonly string[] Partition3 =
        {
            "0011001102210222", "0001001122112221", "0000200122112211", "0222002200110111", "0000000011221122", "0011001100220022",
            "0022002211111111", "0011001122112211", "0000000011112222", "0000111111112222", "0000111122222222", "0012001200120012",
            "0112011201120112", "0122012201220122", "0011011211221222", "0011200122002220", "0001001101120112", "0111001120012200",
            "0000112211221122", "0222002200220111", "0001000100112222", "0000000100110112", "0000110011221122", "0112012201220112",
            "0000110011221122", "0012001101120222", "0110122112210110", "0000011012211221", "0022110211020022", "0110011020022222",
            "0011012201220011", "0000200022112221", "0000000221222111", "0222002200120011", "0011001200220222", "0120012001200120",
            "0000111122220000", "0120120120120120", "0120201212010120", "0011220011220011", "0011112222000011", "0101010122222222",
            "0000000021212121", "0022112200221122", "0022001100220011", "0220122102201221", "0101222222220101", "0000212121212121",
            "0101010101012222", "0222011102220111", "0002111200021112", "0000211221122112", "0222011101110222", "0002111211121112",
            "0110011001100110", "0000000021122112", "0110011022222222", "0022001100110022", "0022112211220022", "0000000000002112",
            "0002000100020001", "0222122202221222", "0101222222222222", "0111201122012220"
        };

        /// <summary>
        /// Anchor pixel of the second subset for each two-subset partition.
        /// </summary>
        private static readonly byte[] Anchor2 =
        {
            15, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15,  2,  8,  2,  2,  8,  8, 15,  2,  8,
             2,  2,  8,  8,  2,  2, 15, 15,  6,  8,  2,  8, 15, 15,  2,  8,  2,  2,  2, 15, 15,  6,  6,  2,  6,  8,
            15, 15,  2,  2, 15, 15, 15, 15, 15,  2,  2, 15
        };

        /// <summary>
        /// With Anchor3B, gives the anchors of the second and third subsets for each three-subset
        /// partition. IsAnchor only checks whether a pixel is in either table.
        /// </summary>
        private static readonly byte[] Anchor3A =
        {
             3,  3, 15, 15,  8,  3, 15, 15,  8,  8,  6,  6,  6,  5,  3,  3,  3,  3,  8, 15,  3,  3,  6, 10,
             5,  8,  8,  6,  8,  5, 15, 15,  8, 15,  3,  5,  6, 10,  8, 15, 15,  3, 15,  5, 15, 15, 15, 15,
             3, 15,  5,  5,  5,  8,  5, 10,  5, 10,  8, 13, 15, 12,  3,  3
        };

        private static readonly byte[] Anchor3B =
        {
            15,  8,  8,  3, 15, 15,  3,  8, 15, 15, 15, 15, 15, 15, 15,  8, 15,  8, 15,  3, 15,  8, 15,  8,
             3, 15,  6, 10, 15, 15, 10,  8, 15,  3, 15, 10, 10,  8,  9, 10,  6, 15,  8, 15,  3,  6,  6,  8,
            15,  3, 15, 15, 15, 15, 15, 15, 15, 15, 15, 15,  3, 15, 15,  8
        };

        /// <summary>
        /// Interpolation weights in 64ths for 2-, 3- and 4-bit indices, each running from 0 to 64.
        /// </summary>
        private static readonly int[] Weights2 = { 0, 21, 43, 64 };
        private static readonly int[] Weights3 = { 0, 9, 18, 27, 37, 46, 55, 64 };
        private static readonly int[] Weights4 = { 0, 4, 9, 13, 17, 21, 26, 30, 34, 38, 43, 47, 51, 55, 60, 64 };

        // subsets, partition bits, rotation bits, index-selection bits, color bits, alpha bits,
        // per-endpoint p-bit, shared p-bit, index bits, secondary index bits.
        private static readonly int[,] Modes =
        {
            { 3, 4, 0, 0, 4, 0, 1, 0, 3, 0 }, { 2, 6, 0, 0, 6, 0, 0, 1, 3, 0 }, { 3, 6, 0, 0, 5, 0, 0, 0, 2, 0 }, { 2, 6, 0, 0, 7, 0, 1, 0, 2, 0 },
            { 1, 0, 2, 1, 5, 6, 0, 0, 2, 3 }, { 1, 0, 2, 0, 7, 8, 0, 0, 2, 2 }, { 1, 0, 0, 0, 7, 7, 1, 0, 4, 0 }, { 2, 6, 0, 0, 5, 5, 1, 0, 2, 0 }
        };

        /// <summary>
        /// Reads fields from a 16-byte block lowest bit first. Being a struct, it advances only
        /// through the variable that holds it.
        /// </summary>
        private struct BitReader
        {
            private readonly byte[] _data;
            private readonly int _offset;
            private int _position;

            public BitReader(byte[] data, int offset)
            {
                _data = data;
                _offset = offset;
                _position = 0;
            }

            public int Take(int count)
            {
                int value = 0;
                for (int i = 0; i < count; i++)
                {
                    // Bit 0 of the block is bit 0 of the first byte, and bit 8 is bit 0 of the
                    // second byte.
                    value |= ((_data[_offset + (_position >> 3)] >> (_position & 7)) & 1) << i;
                    _position++;
                }
                return value;
            }
        }
    }
}
