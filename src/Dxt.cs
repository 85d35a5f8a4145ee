/*
 * Compresses and decompresses RGBA images as DXT1 or DXT5 blocks of 4x4 pixels. Encode gathers
 * each block, padding at the edges, and passes alpha to EncodeAlpha, which searches two palette
 * modes, and colour to a BlockEncoder. The BlockEncoder fits endpoints along a principal axis,
 * refines them in WriteBlock and stores them through Put. Decode rebuilds the same palettes from
 * the stored endpoints and expands the indices back into pixels. The Single5 and Single6 tables
 * are built once, when the class is first used, and serve blocks of one solid colour.
 */
using System;
using System.Threading.Tasks;

namespace GModAddonShrinker
{
    // DXT1 / DXT5 encoder and decoder. Colour endpoints come from a cluster fit along the principal axis of the block, followed by a hill climb over the rounded 565 endpoints.

    public static class Dxt
    {
        /// <summary>
        /// Widens a 5 bit channel to 8 bits by copying its top bits into the low ones, so 0 maps to
        /// 0 and 31 to 255 (31 &lt;&lt; 3 = 248, 31 &gt;&gt; 2 = 7, 248 | 7 = 255).
        /// </summary>
        static int Expand5(int v) { return (v << 3) | (v >> 2); }

        /// <summary>
        /// Same for 6 bits: 63 gives 252 | 3 = 255. Encoder and decoder both use these expansions,
        /// so encoder errors are measured against the values Decode produces.
        /// </summary>
        static int Expand6(int v) { return (v << 2) | (v >> 4); }

        // Best endpoint pair for a solid 8 bit value, for 5 and 6 bit channels, found once by searching every pair.
        static readonly byte[,] Single5 = BuildSingle(5);
        static readonly byte[,] Single6 = BuildSingle(6);

        /// <summary>
        /// For each target value v, tries every pair of endpoint codes a and b and scores the one
        /// third point (2a+b)/3, which is the palette entry SingleColour selects. The error is four
        /// times its distance from v plus a small penalty of |a-b|/16 that prefers close endpoints.
        /// Strict less-than keeps the first pair found on ties. Row v holds a in column 0 and b in
        /// column 1, from 32*32 pairs per value for 5 bits and 64*64 for 6.
        /// </summary>
        static byte[,] BuildSingle(int bits)
        {
            int n = 1 << bits;
            byte[,] r = new byte[256, 2];
            for (int v = 0; v < 256; v++)
            {
                int best = int.MaxValue;
                for (int a = 0; a < n; a++)
                {
                    int aa = (bits == 5 ? Expand5(a) : Expand6(a));
                    for (int b = 0; b < n; b++)
                    {
                        int bb = (bits == 5 ? Expand5(b) : Expand6(b));
                        // Integer division matches the decoder's palette rounding. For v = 255
                        // only aa = bb = 255 reaches zero, so a 5 bit row gets a = b = 31.
                        int err = Math.Abs((2 * aa + bb) / 3 - v)*4 + Math.Abs(aa - bb)/16;
                        if (err < best) { best = err; r[v, 0] = (byte)a; r[v, 1] = (byte)b; }
                    }
                }
            }
            return r;
        }

        // rgba is four bytes per pixel, row 0 at the top. Edge blocks are padded by replicating the last pixel, and the alpha block is encoded separately from the colour block.
        public static byte[] Encode(byte[] rgba, int w, int h, bool dxt5, bool perceptual)
        {
            // Block counts round up, so a 5x3 image gives 2x1 blocks, and there is at least one
            // block in each direction.
            int bw = Math.Max(1, (w + 3) / 4);
            int bh = Math.Max(1, (h + 3) / 4);
            int blockBytes = dxt5 ? 16 : 8;
            byte[] output = new byte[bw * bh * blockBytes];

            // Block rows are encoded in parallel. Each row gets its own BlockEncoder and pixel
            // buffer because both hold scratch state. Each block writes only its own slice of
            // output.
            Parallel.For(0, bh, by =>
            {
                BlockEncoder enc = new BlockEncoder(perceptual);
                byte[] px = new byte[64];
                for (int bx = 0; bx < bw; bx++)
                {
                    for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++)
                    {
                        // Clamping to the last column and row repeats edge pixels into the
                        // padding. With w = 5, the second block column reads x = 4 for all four of
                        // its columns.
                        int sx = Math.Min(bx * 4 + x, w - 1);
                        int sy = Math.Min(by * 4 + y, h - 1);
                        Buffer.BlockCopy(rgba, (sy * w + sx) * 4, px, (y * 4 + x) * 4, 4);
                    }

                    // Blocks are stored row-major. In DXT5 the 8 alpha bytes come first and the
                    // colour block follows at o + 8.
                    int o = (by * bw + bx) * blockBytes;
                    if (dxt5)
                    {
                        EncodeAlpha(px, output, o);
                        enc.EncodeColour(px, output, o + 8);
                    }
                    else enc.EncodeColour(px, output, o);
                }
            });

            return output;
        }

        // The three bit indices for each pixel are packed into a 48 bit little endian integer first, then written out as six bytes.
        static void EncodeAlpha(byte[] px, byte[] output, int o)
        {
            int[] a = new int[16];
            // mn and mx cover all alpha values, while onMn and onMx skip exact 0 and 255, which
            // the six entry mode stores for free. Starting onMn at 255 and onMx at 0 leaves onMn >
            // onMx when no value lies strictly between.
            int mn = 255, mx = 0, onMn = 255, onMx = 0;
            for (int i = 0; i < 16; i++)
            {
                a[i] = px[i * 4 + 3];
                mn = Math.Min(mn, a[i]); mx = Math.Max(mx, a[i]);
                if (a[i] != 0 && a[i] != 255)
                {
                    onMn = Math.Min(onMn, a[i]); onMx = Math.Max(onMx, a[i]);
                }
            }

            // A flat block stores equal endpoints and all-zero indices. The decoder then takes the
            // six entry branch, whose entry 0 is still a0, so every pixel decodes to that value.
            if (mn == mx) { output[o] = (byte)mx; output[o + 1] = (byte)mn; for (int k = 2; k < 8; k++) output[o + k] = 0; return; }

            // Eight entry palettes are searched with endpoints pulled in a few levels from the raw min and max.
            int[] pal = new int[8], idx = new int[16], bestIdx = new int[16];
            int best = int.MaxValue, bestA0 = 0, bestA1 = 0;
            // There are 49 candidates, each kept with a0 > a1 so the decoder picks the eight entry
            // mode. d0 = d1 = 0 always passes because mx > mn here, so best is always set.
            for (int d0 = 0; d0 <= 6; d0++)
            {
                for (int d1 = 0; d1 <= 6; d1++)
                {
                    int a0 = mx - d0, a1 = mn + d1;
                    if (a0 <= a1) continue;
                    int err = AlphaFit(a, a0, a1, pal, idx);
                    if (err < best) { best = err; bestA0 = a0; bestA1 = a1; Array.Copy(idx, bestIdx, 16); }
                }
            }
            // The six entry palette has explicit 0 and 255 entries, so opaque and transparent pixels are left out of its range.
            if (onMn <= onMx)
            {
                // There are 25 candidates, each with a0 <= a1, the order that selects the six
                // entry mode. A block with a single intermediate value still qualifies, because a0
                // == a1 is allowed.
                for (int d0 = 0; d0 <= 4; d0++)
                    for (int d1 = 0; d1 <= 4; d1++)
                    {
                        int a0 = Math.Min(255, onMn + d0), a1 = Math.Max(0, onMx - d1);
                        if (a0 > a1) continue;
                        int err = AlphaFit(a, a0, a1, pal, idx);
                        if (err < best) { best = err; bestA0 = a0; bestA1 = a1; Array.Copy(idx, bestIdx, 16); }
                    }
            }

            // Both modes are written the same way; only the order of a0 and a1 tells the decoder
            // which palette to build.
            output[o] = (byte)bestA0; output[o + 1] = (byte)bestA1;
            ulong bits = 0;
            // Pixel i takes bits 3i to 3i+2, so pixel 0 sits in the low bits of byte o + 2.
            for (int i = 0; i < 16; i++) bits |= (ulong)bestIdx[i] << (3 * i);
            for (int k = 0; k < 6; k++) output[o + 2 + k] = (byte)(bits >> (8 * k));
        }

        /// <summary>
        /// Builds the palette the decoder would build for a0 and a1 and gives each pixel its
        /// nearest entry by squared difference, the lower index winning ties. It returns the summed
        /// squared error. pal and idx are caller scratch, overwritten on every call. Example: a0 =
        /// 70, a1 = 0 gives 70, 0, 60, 50, 40, 30, 20, 10.
        /// </summary>
        static int AlphaFit(int[] a, int a0, int a1, int[] pal, int[] idx)
        {
            pal[0] = a0; pal[1] = a1;
            if (a0 > a1) { for (int i = 1; i < 7; i++) pal[i + 1] = ((7 - i) * a0 + i * a1) / 7; }
            else { for (int i = 1; i < 5; i++) pal[i + 1] = ((5 - i) * a0 + i * a1) / 5; pal[6] = 0; pal[7] = 255; }
            int err = 0;
            for (int i = 0; i < 16; i++)
            {
                int best = int.MaxValue, bi = 0;
                for (int k = 0; k < 8; k++)
                {
                    int d = a[i] - pal[k]; d *= d;
                    if (d < best) { best = d; bi = k; }
                }
                idx[i] = bi; err += best;
            }
            return err;
        }

        /// <summary>
        /// Reverses Encode for blocks starting at offset. It rebuilds each block's palettes from
        /// its endpoints and writes only pixels inside w by h, so padding is dropped.
        /// </summary>
        public static byte[] Decode(byte[] data, int offset, int w, int h, bool dxt5)
        {
            byte[] output = new byte[w * h * 4];
            int bw = Math.Max(1, (w + 3) / 4);
            int bh = Math.Max(1, (h + 3) / 4);
            int blockBytes = dxt5 ? 16 : 8;

            // These palette buffers are shared by all blocks and refilled before each use.
            int[] cr = new int[4], cg = new int[4], cb = new int[4], ca = new int[4];
            int[] al = new int[8];

            for (int by = 0; by < bh; by++)
            for (int bx = 0; bx < bw; bx++)
            {
                int o = offset + (by * bw + bx) * blockBytes;
                ulong abits = 0;

                if (dxt5)
                {
                    int a0 = data[o], a1 = data[o + 1];
                    al[0] = a0; al[1] = a1;
                    // Uses the same palette rule as AlphaFit, so encoder and decoder agree on
                    // every entry.
                    if (a0 > a1) for (int i = 1; i < 7; i++) al[i + 1] = ((7 - i) * a0 + i * a1) / 7;
                    else { for (int i = 1; i < 5; i++) al[i + 1] = ((5 - i) * a0 + i * a1) / 5; al[6] = 0; al[7] = 255; }
                    // Reads the 48 bit index field, little endian.
                    for (int i = 0; i < 6; i++) abits |= (ulong)data[o + 2 + i] << (8 * i);
                    o += 8;
                }

                int c0 = data[o] | (data[o + 1] << 8), c1 = data[o + 2] | (data[o + 3] << 8);
                cr[0] = Expand5(c0 >> 11); cg[0] = Expand6((c0 >> 5) & 0x3F); cb[0] = Expand5(c0 & 0x1F); ca[0] = 255;
                cr[1] = Expand5(c1 >> 11); cg[1] = Expand6((c1 >> 5) & 0x3F); cb[1] = Expand5(c1 & 0x1F); ca[1] = 255;
                // DXT1 with c0 <= c1 selects three colours plus transparent black at index 3,
                // while DXT5 colour blocks always use four colours. For example, red endpoints 255
                // and 0 give thirds of 170 and 85.
                if (c0 > c1 || dxt5)
                {
                    cr[2] = (2 * cr[0] + cr[1]) / 3; cg[2] = (2 * cg[0] + cg[1]) / 3; cb[2] = (2 * cb[0] + cb[1]) / 3; ca[2] = 255;
                    cr[3] = (cr[0] + 2 * cr[1]) / 3; cg[3] = (cg[0] + 2 * cg[1]) / 3; cb[3] = (cb[0] + 2 * cb[1]) / 3; ca[3] = 255;
                }
                else
                {
                    cr[2] = (cr[0] + cr[1]) / 2; cg[2] = (cg[0] + cg[1]) / 2; cb[2] = (cb[0] + cb[1]) / 2; ca[2] = 255;
                    cr[3] = cg[3] = cb[3] = 0; ca[3] = 0;
                }

                uint bits = (uint)data[o + 4] | ((uint)data[o + 5] << 8) | ((uint)data[o + 6] << 16) | ((uint)data[o + 7] << 24);

                for (int y = 0; y < 4; y++)
                for (int x = 0; x < 4; x++)
                {
                    int px = bx * 4 + x, py = by * 4 + y;
                    if (px >= w || py >= h) continue;
                    int i = y * 4 + x;
                    // Two bits per pixel, pixel 0 in the lowest bits.
                    int ci = (int)((bits >> (2 * i)) & 3);
                    int oo = (py * w + px) * 4;
                    output[oo] = (byte)cr[ci]; output[oo + 1] = (byte)cg[ci]; output[oo + 2] = (byte)cb[ci];
                    // DXT1 alpha comes from the colour palette and is 0 only for index 3 in three
                    // colour mode.
                    output[oo + 3] = dxt5 ? (byte)al[(int)((abits >> (3 * i)) & 7)] : (byte)ca[ci];
                }
            }

            return output;
        }

        /// <summary>
        /// Encodes colour blocks and reuses its arrays between calls, so each thread needs its own
        /// instance.
        /// </summary>
        sealed class BlockEncoder
        {
            /// <summary>
            /// Per-channel error weights: the Rec. 709 luma coefficients when perceptual, otherwise
            /// equal. Both the cluster fit and the hill climb use them.
            /// </summary>
            readonly float mr, mg, mb;

            public BlockEncoder(bool perceptual)
            {
                if (perceptual) { mr = 0.2126f; mg = 0.7152f; mb = 0.0722f; }
                else mr = mg = mb = 1;
            }

            float[] r = new float[16], g = new float[16], b = new float[16];
            int[] order = new int[16];
            int[] bestOrder = new int[16];
            float[] dots = new float[16];
            /// <summary>
            /// Prefix sums over the sorted pixels with entry 0 set to zero, so the sum of sorted
            /// pixels i to j-1 is s[j] - s[i].
            /// </summary>
            float[] sr = new float[17], sg = new float[17], sb = new float[17];
            int[] pr = new int[4], pg = new int[4], pb = new int[4];

            // The principal axis is found by power iteration on the covariance matrix.
            public void EncodeColour(byte[] px, byte[] output, int o)
            {
                // Values are scaled to 0..1 for the fit. Only RGB decides solidity; alpha is
                // ignored here.
                bool solid = true;
                for (int i = 0; i < 16; i++)
                {
                    r[i] = px[i * 4] / 255f; g[i] = px[i * 4 + 1] / 255f; b[i] = px[i * 4 + 2] / 255f;
                    if (px[i * 4] != px[0] || px[i * 4 + 1] != px[1] || px[i * 4 + 2] != px[2]) solid = false;
                }
                if (solid) { SingleColour(px[0], px[1], px[2], output, o); return; }

                float mean_r = 0, mean_g = 0, mean_b = 0;
                for (int i = 0; i < 16; i++) { mean_r += r[i]; mean_g += g[i]; mean_b += b[i]; }
                mean_r /= 16; mean_g /= 16; mean_b /= 16;

                // Unnormalised covariance sums. The scale does not matter because power iteration
                // rescales each step.
                float rr = 0, gg = 0, bb = 0, rg = 0, rb = 0, gb = 0;
                for (int i = 0; i < 16; i++)
                {
                    float dr = r[i] - mean_r, dg = g[i] - mean_g, db = b[i] - mean_b;
                    rr += dr * dr; gg += dg * dg; bb += db * db; rg += dr * dg; rb += dr * db; gb += dg * db;
                }

                // Starting from (1,1,1), each multiplication by the covariance matrix turns the
                // vector toward the dominant direction, and dividing by the largest component
                // keeps it bounded. If the product vanishes, for example with zero covariance, the
                // loop stops and the last axis stays.
                float axis_r = 1, axis_g = 1, axis_b = 1;
                for (int i = 0; i < 8; i++)
                {
                    float nr = rr * axis_r + rg * axis_g + rb * axis_b;
                    float ng = rg * axis_r + gg * axis_g + gb * axis_b;
                    float nb = rb * axis_r + gb * axis_g + bb * axis_b;
                    float mx = Math.Max(Math.Abs(nr), Math.Max(Math.Abs(ng), Math.Abs(nb)));
                    if (mx < 1e-12f) break;
                    axis_r = nr / mx; axis_g = ng / mx; axis_b = nb / mx;
                }

                // The pixels are sorted along the axis and every split into four consecutive groups is solved by least squares, with snapped endpoints and a weighted error. The axis is then refit from the best endpoints and the search repeats.
                float best = float.MaxValue, bestAr = 0, bestAg = 0, bestBb = 0, bestAb = 0, bestBg = 0, bestBr = 0;
                for (int iter = 0; iter < 8; iter++)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        order[i] = i;
                        // The projection skips subtracting the mean. That offset is equal for all
                        // pixels, so the sort order is unchanged.
                        dots[i] = r[i] * axis_r + g[i] * axis_g + b[i] * axis_b;
                    }
                    // Insertion sort of sixteen indices by projection; equal projections keep
                    // index order.
                    for (int i = 1; i < 16; i++)
                    {
                        int k = order[i]; float v = dots[k]; int j;
                        for (j = i - 1; j >= 0 && dots[order[j]] > v; j--) order[j + 1] = order[j];
                        order[j + 1] = k;
                    }
                    // Stop once the order no longer changes, since the search would only repeat itself.
                    if (iter > 0)
                    {
                        bool same = true;
                        for (int i = 0; i < 16; i++) if (order[i] != bestOrder[i]) { same = false; break; }
                        if (same) break;
                    }

                    sr[0] = sg[0] = sb[0] = 0;
                    for (int i = 0; i < 16; i++)
                    {
                        int k = order[i];
                        sr[i + 1] = sr[i] + r[k]; sg[i + 1] = sg[i] + g[k]; sb[i + 1] = sb[i] + b[k];
                    }

                    bool anyBetter = false;
                    // m0 <= m1 <= m2 cut the sorted pixels into groups that go to A, 2/3A+1/3B,
                    // 1/3A+2/3B and B. With 17 cut positions that makes 969 splits.
                    for (int m0 = 0; m0 <= 16; m0++)
                    for (int m1 = m0; m1 <= 16; m1++)
                    for (int m2 = m1; m2 <= 16; m2++)
                    {
                        int a0c = m0, b0c = m1 - m0, c0c = m2 - m1, d0c = 16 - m2;
                        // alpha2, beta2 and alphabeta are the sums of wA², wB² and wA·wB over all
                        // pixels, forming the matrix of the normal equations for A and B.
                        float alpha2 = a0c + b0c * 4.0f / 9 + c0c / 9.0f;
                        float beta2 = d0c + b0c / 9.0f + c0c * 4.0f / 9;
                        float alphabeta = (b0c + c0c) * 2.0f / 9;
                        float det = alpha2 * beta2 - alphabeta * alphabeta;
                        // Singular splits are skipped. For example, m0 = 16 puts all pixels on A
                        // and gives alpha2 = 16, beta2 = 0, det = 0.
                        if (det < 1e-6f) continue;

                        float sum0r = sr[m0], sum1r = sr[m1] - sr[m0], sum2r = sr[m2] - sr[m1], sum3r = sr[16] - sr[m2];
                        float sum0g = sg[m0], sum1g = sg[m1] - sg[m0], sum2g = sg[m2] - sg[m1], sum3g = sg[16] - sg[m2];
                        float sum0b = sb[m0], sum1b = sb[m1] - sb[m0], sum2b = sb[m2] - sb[m1], sum3b = sb[16] - sb[m2];

                        float pe = 1.0f / det;
                        // Right hand sides of the normal equations: pixel values weighted by their
                        // share of A or of B.
                        float fRa = sum0r + (2.0f / 3) * sum1r + (1.0f / 3) * sum2r;
                        float fRb = sum3r + (1.0f / 3) * sum1r + (2.0f / 3) * sum2r;
                        float fGa = sum0g + (2.0f / 3) * sum1g + (1.0f / 3) * sum2g;
                        float fGb = sum3g + (1.0f / 3) * sum1g + (2.0f / 3) * sum2g;
                        float fBa = sum0b + (2.0f / 3) * sum1b + (1.0f / 3) * sum2b;
                        float fBb = sum3b + (1.0f / 3) * sum1b + (2.0f / 3) * sum2b;

                        // Cramer's rule solves the 2x2 system. Each endpoint channel is then
                        // snapped to its 5 or 6 bit grid, so the error reflects storable values.
                        float ax = Snap((fRa * beta2 - fRb * alphabeta) * pe, 31);
                        float bx = Snap((fRb * alpha2 - fRa * alphabeta) * pe, 31);
                        float cx = Snap((fGa * beta2 - fGb * alphabeta) * pe, 63);
                        float dx = Snap((fGb * alpha2 - fGa * alphabeta) * pe, 63);
                        float ex = Snap((fBa * beta2 - fBb * alphabeta) * pe, 31);
                        float fx = Snap((fBb * alpha2 - fBa * alphabeta) * pe, 31);

                        // This is the squared fit error minus the sum of squared pixel values.
                        // That sum is the same for every split of this block, so the value may be
                        // negative but still ranks splits correctly.
                        float errR = ax * ax * alpha2 + bx * bx * beta2 + 2 * (ax * bx * alphabeta - ax * fRa - bx * fRb);
                        float errG = cx * cx * alpha2 + dx * dx * beta2 + 2 * (cx * dx * alphabeta - cx * fGa - dx * fGb);
                        float errB = ex * ex * alpha2 + fx * fx * beta2 + 2 * (ex * fx * alphabeta - ex * fBa - fx * fBb);
                        float err2 = errR * mr + errG * mg + errB * mb;
                        if (err2 < best) { best = err2; anyBetter = true; bestAr = ax; bestAg = cx; bestAb = ex; bestBr = bx; bestBg = dx; bestBb = fx; }
                    }

                    // After the first pass, a pass that finds nothing better ends the refinement.
                    if (!anyBetter && iter > 0) break;
                    Array.Copy(order, bestOrder, 16);
                    // The new axis runs from endpoint A to B, and equal endpoints give a zero axis
                    // and stop the loop.
                    axis_r = bestBr - bestAr; axis_g = bestBg - bestAg; axis_b = bestBb - bestAb;
                    if (Math.Abs(axis_r) + Math.Abs(axis_g) + Math.Abs(axis_b) < 1e-6f) break;
                }

                // Fallback when no split lowered best from its starting value.
                if (best == float.MaxValue) { SingleColour(px[0], px[1], px[2], output, o); return; }

                WriteBlock(px, bestAr, bestAg, bestAb, bestBr, bestBg, bestBb, output, o);
            }

            /// <summary>
            /// Clamps to 0..1 and rounds to a multiple of 1/grid; for example, 0.5 on the 31 grid
            /// becomes 16/31.
            /// </summary>
            static float Snap(float v, int grid)
            {
                v = v < 0 ? 0 : (v > 1 ? 1 : v);
                return (float)Math.Round(v * grid) / grid;
            }

            // A solid block uses the precomputed endpoint pair, with every pixel on the one third point between them.
            void SingleColour(int cr, int cg, int cb, byte[] output, int o)
            {
                int a = (Single5[cr, 0] << 11) | (Single6[cg, 0] << 5) | Single5[cb, 0];
                int c = (Single5[cr, 1] << 11) | (Single6[cg, 1] << 5) | Single5[cb, 1];
                // Index 2 decodes to (2*c0 + c1)/3, the point the table optimised when a is c0.
                uint idx = 2;
                // Swapping keeps c0 > c1 so DXT1 stays in four colour mode, and the target point
                // then lies next to c1, hence index 3. Equal endpoints decode to c0 at index 0 in
                // either mode.
                if (a < c) { int t = a; a = c; c = t; idx = 3; }
                else if (a == c) idx = 0;
                uint bits = 0;
                for (int i = 0; i < 16; i++) bits |= idx << (2 * i);
                Put(output, o, a, c, bits);
            }

            // Weighted error of the four colour palette for the given endpoints, and the indices that reach it.
            float BlockError(byte[] px, int c0, int c1, out uint bits)
            {
                // The palette uses the decoder's four colour arithmetic, which matches what a DXT1
                // decoder builds only when c0 > c1, as both callers pass.
                pr[0] = Expand5(c0 >> 11); pg[0] = Expand6((c0 >> 5) & 0x3F); pb[0] = Expand5(c0 & 0x1F);
                pr[1] = Expand5(c1 >> 11); pg[1] = Expand6((c1 >> 5) & 0x3F); pb[1] = Expand5(c1 & 0x1F);
                pr[2] = (2 * pr[0] + pr[1]) / 3; pg[2] = (2 * pg[0] + pg[1]) / 3; pb[2] = (2 * pb[0] + pb[1]) / 3;
                pr[3] = (pr[0] + 2 * pr[1]) / 3; pg[3] = (pg[0] + 2 * pg[1]) / 3; pb[3] = (pb[0] + 2 * pb[1]) / 3;
                bits = 0; float err = 0;
                for (int i = 0; i < 16; i++)
                {
                    // The lower index wins ties.
                    float best = float.MaxValue; uint idx = 0;
                    for (uint c = 0; c < 4; c++)
                    {
                        float dr = px[i * 4] - pr[c], dg = px[i * 4 + 1] - pg[c], db = px[i * 4 + 2] - pb[c];
                        float d = dr * dr * mr + dg * dg * mg + db * db * mb;
                        if (d < best) { best = d; idx = c; }
                    }
                    bits |= idx << (2 * i);
                    err += best;
                }
                return err;
            }

            /// <summary>
            /// Red goes in 5 bits at bit 11, green in 6 bits at bit 5 and blue in 5 bits at bit 0.
            /// </summary>
            static int Pack(int r, int g, int b) { return (r << 11) | (g << 5) | b; }

            // The fitted endpoints are rounded to 565 and then refined by hill climbing, one channel step at a time, while the error drops.
            void WriteBlock(byte[] px, float ar, float ag, float ab, float br, float bg, float bb, byte[] output, int o)
            {
                var c = new int[6];
                // Scales back to integer codes; the inputs already lie on the grid set by Snap.
                c[0] = (int)Math.Round(ar * 31); c[1] = (int)Math.Round(ag * 63); c[2] = (int)Math.Round(ab * 31);
                c[3] = (int)Math.Round(br * 31); c[4] = (int)Math.Round(bg * 63); c[5] = (int)Math.Round(bb * 31);

                int c0 = Pack(c[0], c[1], c[2]), c1 = Pack(c[3], c[4], c[5]);
                // Equal endpoints store zero indices, so every pixel decodes to c0.
                if (c0 == c1) { Put(output, o, c0, c1, 0); return; }

                uint bits;
                // The larger code goes first to keep four colour order, and bits are computed for
                // that order, matching the final Put.
                float err = BlockError(px, Math.Max(c0, c1), Math.Min(c0, c1), out bits);

                // A pass with no improvement ends the search; at most four passes are made.
                for (int pass = 0; pass < 4; pass++)
                {
                    bool better = false;
                    for (int i = 0; i < 6; i++)
                    {
                        // Indices 1 and 4 are the 6 bit green channels.
                        int maxv = (i == 1 || i == 4) ? 63 : 31;
                        for (int dir = -1; dir <= 1; dir += 2)
                        {
                            int n = c[i] + dir;
                            if (n < 0 || n > maxv) continue;
                            c[i] = n;
                            int a = Pack(c[0], c[1], c[2]), b = Pack(c[3], c[4], c[5]);
                            // A move that makes the endpoints equal is undone, since equal codes
                            // would drop DXT1 into three colour mode.
                            if (a == b) { c[i] -= dir; continue; }
                            uint bits2;
                            float err2 = BlockError(px, Math.Max(a, b), Math.Min(a, b), out bits2);
                            // A worse or equal move is undone, while a kept move stays in place
                            // for the later channels of the same pass.
                            if (err2 < err) { err = err2; bits = bits2; better = true; }
                            else c[i] -= dir;
                        }
                    }
                    if (!better) break;
                }

                c0 = Pack(c[0], c[1], c[2]); c1 = Pack(c[3], c[4], c[5]);
                // Uses the same Max/Min order as BlockError, so the stored bits refer to this
                // palette.
                Put(output, o, Math.Max(c0, c1), Math.Min(c0, c1), bits);
            }

            static void Put(byte[] output, int o, int c0, int c1, uint bits)
            {
                // Endpoints are written as 16 bit little endian words, followed by the 32 bit
                // index word, also little endian.
                output[o] = (byte)c0; output[o + 1] = (byte)(c0 >> 8);
                output[o + 2] = (byte)c1; output[o + 3] = (byte)(c1 >> 8);
                output[o + 4] = (byte)bits; output[o + 5] = (byte)(bits >> 8); output[o + 6] = (byte)(bits >> 16); output[o + 7] = (byte)(bits >> 24);
            }
        }
    }
}
