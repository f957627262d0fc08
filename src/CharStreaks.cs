/*
 * Builds a seamlessly tiling RGBA8 texture of streak marks. Generate samples Pixel once per pixel
 * at u,v = index/size. Pixel bends u with low-frequency noise, then Screen-blends several Streaks
 * layers and a speckle into alpha, scaled by a slow modulation, while a separate noise value tints
 * the colour. Streaks and Noise both rest on the integer Hash and wrap their cells with Mod, so
 * the left edge meets the right edge and the top meets the bottom. The same style, size and seed
 * always give the same bytes, and adding small offsets to the seed keeps the layers independent.
 */
using System;

namespace AblatorDecals
{
    public static class CharStreaks
    {
        /// <summary>
        /// Rows run from py = 0 and each pixel takes 4 bytes in R, G, B, A order. u and v are taken
        /// at the pixel's corner and stay in [0,1). A size of 0 returns an empty array.
        /// </summary>
        public static byte[] Generate(StreakStyle style, int size, int seed = 1)
        {
            var px = new byte[size * size * 4];
            for (int py = 0; py < size; py++)
            {
                float v = py / (float)size;
                for (int pu = 0; pu < size; pu++)
                {
                    float u = pu / (float)size;
                    Pixel(style, u, v, seed, out float r, out float g, out float b, out float a);
                    // With size 4, pu 1 and py 2, i = 4 * (2*4 + 1) = 36.
                    int i = 4 * (py * size + pu);
                    px[i] = ToByte(r);
                    px[i + 1] = ToByte(g);
                    px[i + 2] = ToByte(b);
                    px[i + 3] = ToByte(a);
                }
            }
            return px;
        }

        public static void Pixel(StreakStyle style, float u, float v, int seed,
            out float r, out float g, out float b, out float a)
        {
            // Streak-direction wobble and a slow intensity modulation, so streaks weave and breathe
            // instead of marching in straight identical rows.
            float du = 0.014f * (2f * Noise(0.5f, v * 2f, 1, 2, seed + 11) - 1f)
                     + 0.006f * (2f * Noise(u * 3f, v * 4f, 3, 4, seed + 12) - 1f);
            // Both noise terms lie in [0,1], so du stays within ±0.02 of u.
            float su = u + du;
            // The 0.65/0.35 blend stays in [0,1], and Smooth stretches 0.18..0.82 out to 0..1.
            // Each style scales alpha by 0.5 + 0.5*modulate, so modulation can at most halve
            // coverage.
            float modulate = Smooth(0.18f, 0.82f, Noise(su * 2f, v * 1f, 2, 1, seed + 13) * 0.65f
                                                + Noise(su * 5f, v * 2f, 5, 2, seed + 15) * 0.35f);
            // fn is read at the unbent u and only picks the colour along each channel's Lerp,
            // never the coverage.
            float fn = Noise(u * 4f, v * 2f, 4, 2, seed + 14);

            switch (style)
            {
                case StreakStyle.HexBlack:
                {
                    // Two populations - meandering veins and finer micro-streaks - gated so some
                    // regions are nearly bare.
                    float veinLen = Streaks(su, v, 10, 1, 0.68f, 0.65f, 0.85f, seed);
                    // Same columns, seed and presence as veinLen, so it marks the same veins, only
                    // wider and with a gentler fade. The fine and micro layers are scaled by it,
                    // so they are weaker away from veins.
                    float veinGate = Streaks(su, v, 10, 1, 0.90f, 0.65f, 0.5f, seed);
                    float fine = Streaks(su, v, 34, 1, 0.42f, 0.68f, 1.1f, seed + 1) * (0.3f + 0.7f * veinGate);
                    float micro = Streaks(su, v, 96, 2, 0.34f, 0.62f, 1f, seed + 2) * (0.2f + 0.8f * veinGate);
                    float speckle = 0.24f * Smooth(0.45f, 0.9f, Noise(su * 18f, v * 1f, 18, 1, seed + 3));
                    // The constant 0.24 on speckle keeps it faint, and Screen keeps the sum of the
                    // layers at or below 1.
                    a = 1f * Screen(0.78f * veinLen, fine, 0.84f * micro, speckle) * (0.5f + 0.5f * modulate);
                    // A pale tint: every channel falls as fn rises, blue the most (0.92 to 0.67),
                    // so it warms where fn is high.
                    r = Lerp(0.88f, 0.85f, fn);
                    g = Lerp(0.89f, 0.77f, fn);
                    b = Lerp(0.92f, 0.67f, fn);
                    return;
                }
                case StreakStyle.SquareBlack:
                {
                    float len = Streaks(su, v, 6, 1, 0.72f, 0.72f, 0.65f, seed);
                    // Different column count and seed from len, so this layer is placed
                    // independently of it.
                    float gate = Streaks(su, v, 20, 1, 0.52f, 0.58f, 0.9f, seed + 1);
                    // Faint speckle across the whole field.
                    float speckle = Smooth(0.46f, 0.88f, Noise(su * 24f, v * 3f, 24, 3, seed + 2));
                    // The fourth term is 0, which leaves a three-layer screen.
                    a = 0.96f * Screen(0.78f * len, 0.7f * gate, 0.38f * speckle, 0f) * (0.5f + 0.5f * modulate);
                    r = Lerp(0.70f, 0.9f, fn);
                    g = Lerp(0.70f, 0.91f, fn);
                    b = Lerp(0.72f, 0.93f, fn);
                    return;
                }
                // Any style other than the two above lands here, with a near-black colour.
                default:
                {
                    float len = Streaks(su, v, 9, 1, 0.68f, 0.65f, 0.85f, seed);
                    float gate = Streaks(su, v, 9, 1, 0.90f, 0.65f, 0.5f, seed);
                    float fine = Streaks(su, v, 28, 1, 0.46f, 0.65f, 1.05f, seed + 1) * (0.3f + 0.7f * gate);
                    float micro = Streaks(su, v, 76, 2, 0.34f, 0.55f, 1f, seed + 2) * (0.2f + 0.8f * gate);
                    float speckle = Smooth(0.48f, 0.9f, Noise(su * 18f, v * 3f, 18, 3, seed + 3));
                    a = 1f * Screen(0.72f * len, 0.86f * fine, 0.7f * micro, 0.32f * speckle) * (0.5f + 0.5f * modulate);
                    r = Lerp(0.07f, 0.12f, fn);
                    g = Lerp(0.06f, 0.09f, fn);
                    b = Lerp(0.05f, 0.07f, fn);
                    return;
                }
            }
        }

        // Screen/overlay blend of coverage layers: multiply the "not here" probabilities.
        private static float Screen(float a, float b, float c, float d)
            => 1f - (1f - a) * (1f - b) * (1f - c) * (1f - d);

        // Hatching streaks: each repeats down a line every 1/perV of v, returning the best match
        // across the three nearest columns. 'width' is the streak's short axis as a fraction of a
        // tile; 'fade' biases coverage toward the top of a streak - the stroke's bristles thin out.
        private static float Streaks(float uu, float v, int cols, int perV, float width,
            float present, float fade, int seed)
        {
            // c0 is the column containing uu, and fx in [0,1) is the position across it.
            float x = uu * cols;
            int c0 = (int)Math.Floor(x);
            float fx = x - c0;
            float best = 0f;
            // The neighbouring columns are checked too, because a jittered streak centre can sit
            // up to 0.4 cells off and its half-width can reach 1.45*width.
            for (int d = -1; d <= 1; d++)
            {
                // Wrapping makes column cols-1 the neighbour of column 0, so u tiles.
                int col = Mod(c0 + d, cols);
                // A per-column phase from Hash staggers where streaks start. slot is which of the
                // perV repeats this is, and fy is the position within it.
                float t = v * perV + Hash(col, 3, seed);
                int slot = Mod((int)Math.Floor(t), perV);
                float fy = t - (float)Math.Floor(t);
                // k stays unique per streak while slot < 7, and the callers use perV of 1 or 2.
                int k = col * 7 + slot;
                // Hash is roughly uniform in [0,1], so 'present' is about the fraction of streaks
                // kept.
                if (Hash(k, 0, seed) > present) continue;
                // Individual length (0.65-0.99), short streaks dying partway up the tile.
                float len = 0.65f + 0.34f * Hash(k, 4, seed);
                if (fy >= len) continue;
                float along = fy / len;
                // Trace: with d = 0 and a jitter hash of 0.5, the centre sits at 0.5. With fx =
                // 0.7, lateral = 0.2.
                float lateral = fx - (d + 0.5f + 0.8f * (Hash(k, 1, seed) - 0.5f));
                // The per-streak width is 0.55–1.45× 'width'. It swells from 0.22× to full over
                // the first 30% of the length and narrows to 0.58× at the tip.
                float w = width * (0.55f + 0.9f * Hash(k, 2, seed))
                    * (0.22f + 0.78f * Smooth(0f, 0.3f, along)) * (1f - 0.42f * along);
                // nl is 0 at the centre line and 1 at the streak edge, and points beyond the edge
                // contribute nothing.
                float nl = Math.Abs(lateral) / w;
                if (nl >= 1f) continue;
                float profile = 1f - nl * nl;
                // Both factors are 0 at along = 0, so every streak starts from nothing instead of
                // a hard edge.
                float top = (float)Math.Pow(1f - along, fade) * Smooth(0f, 0.24f, along);
                // Max instead of a sum keeps overlaps at or below 1. Each streak gets its own
                // strength of 0.58–1.
                best = Math.Max(best, profile * profile * top * (0.58f + 0.42f * Hash(k, 5, seed)));
            }
            return best;
        }

        // Tileable value noise (px/py = period in integer cells) - wraps smoothly, so the PNG tiles.
        public static float Noise(float x, float y, int px, int py, int seed)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            // This smoothstep fade makes the interpolation have zero slope at lattice points,
            // hiding the cell grid.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            // Wrapping the lattice by the period makes cell px equal cell 0, so inputs spanning a
            // whole number of periods tile.
            int wx = Mod(x0, px), wx1 = Mod(x0 + 1, px);
            int wy = Mod(y0, py), wy1 = Mod(y0 + 1, py);
            float n00 = Hash(wx, wy, seed), n10 = Hash(wx1, wy, seed);
            float n01 = Hash(wx, wy1, seed), n11 = Hash(wx1, wy1, seed);
            // The bilinear blend of four [0,1] corners stays in [0,1].
            return Lerp(Lerp(n00, n10, fx), Lerp(n01, n11, fx), fy);
        }

        private static float Hash(int x, int y, int seed)
        {
            // Integer overflow wraps, since C# int arithmetic is unchecked by default.
            int h = x * 374761393 + y * 668265263 + seed * 1442695041;
            // The uint cast makes the shift logical, so the sign bit does not smear into the
            // result.
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            // The low 24 bits are divided by 2^24-1, so the result lies in [0,1] inclusive.
            return ((h ^ (int)((uint)h >> 16)) & 0xffffff) / 16777215f;
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so Mod(-1, 10) gives -1 + 10 = 9.
        /// </summary>
        private static int Mod(int a, int m) { int r = a % m; return r < 0 ? r + m : r; }
        private static float Lerp(float a, float b, float t) => a + (b - a) * t;
        private static float Smooth(float e0, float e1, float x)
        {
            // This is a smoothstep clamped to [0,1] outside the two edges.
            float t = Math.Max(0f, Math.Min(1f, (x - e0) / (e1 - e0)));
            return t * t * (3f - 2f * t);
        }
        /// <summary>
        /// Math.Round rounds halves to even by default, so 0.5 → 127.5 → 128. Values outside [0,1]
        /// clamp to 0 or 255.
        /// </summary>
        private static byte ToByte(float f) => (byte)Math.Max(0, Math.Min(255, (int)Math.Round(f * 255f)));
    }
}
