/*
 * Produces seeded, repeatable 2D gradient noise and per-tile hashes for terrain generation. The
 * constructor shuffles a 256-entry permutation with a generator driven by the seed. It copies that
 * permutation twice into a 512-entry table so corner lookups need no wrap. It then draws twelve
 * per-axis coordinate offsets from the same generator stream. Sample is the base lattice noise;
 * the fBm, ridged and warped variants layer it at rising frequency, each shifting its samples by
 * some of those offsets. Hash01 and HashRotation90Code are static and depend only on their integer
 * arguments.
 */
using System;

namespace TSTerrainGenerator.Core
{
    public sealed class PerlinNoise2D
    {
        /// <summary>
        /// Entry i+256 equals entry i, so the largest nested index in Sample, 255 + 255 + 1 = 511,
        /// stays in range.
        /// </summary>
        private readonly int[] _perm = new int[512];
        /// <summary>
        /// Each offset lies in [-1024, 1024]; fBm reads indices 0–7, ridged 2–9, and the warp uses
        /// 8 and 9.
        /// </summary>
        private readonly float[] _octaveOffsetsX;
        private readonly float[] _octaveOffsetsY;
        public int Seed { get; }

        public PerlinNoise2D(int seed)
        {
            Seed = seed;
            int[] p = new int[256];
            for (int i = 0; i < 256; i++)
                p[i] = i;

            // All randomness below comes from this one state, so the same seed always yields the
            // same shuffle and offsets.
            uint s = (uint)seed ^ 0x9E3779B9u;
            if (s == 0) s = 0x6D2B79F5u;
            // Fisher–Yates shuffle: j falls in [0, i], e.g. i = 255 picks among 256 slots.
            for (int i = 255; i > 0; i--)
            {
                s = NextState(s);
                int j = (int)(s % (uint)(i + 1));
                int tmp = p[i];
                p[i] = p[j];
                p[j] = tmp;
            }

            for (int i = 0; i < 256; i++)
            {
                _perm[i] = p[i];
                _perm[i + 256] = p[i];
            }

            _octaveOffsetsX = new float[12];
            _octaveOffsetsY = new float[12];
            for (int i = 0; i < 12; i++)
            {
                s = NextState(s);
                // The low 16 bits are mapped to [0, 1], centred and stretched: 0 gives -1024 and
                // 65535 gives 1024.
                _octaveOffsetsX[i] = ((s & 0xFFFF) / 65535f - 0.5f) * 2048f;
                s = NextState(s);
                _octaveOffsetsY[i] = ((s & 0xFFFF) / 65535f - 0.5f) * 2048f;
            }
        }

        /// <summary>
        /// Xorshift step followed by a multiply-add, all wrapping in uint arithmetic.
        /// </summary>
        private static uint NextState(uint s)
        {
            s ^= s << 13;
            s ^= s >> 17;
            s ^= s << 5;
            return s * 2246822507u + 3266489909u;
        }

        /// <summary>
        /// Returns 0 at every integer lattice point, repeats every 256 units on each axis, and is
        /// clamped to [-1, 1].
        /// </summary>
        public float Sample(float x, float y)
        {
            // FastFloor rounds toward negative infinity, so x = -0.3 gives X0 = -1 and xf = 0.7.
            int X0 = FastFloor(x);
            int Y0 = FastFloor(y);
            float xf = x - X0;
            float yf = y - Y0;

            // Masking also wraps negative cells: -1 & 255 = 255.
            int X = X0 & 255;
            int Y = Y0 & 255;

            // Quintic fade: 0 at t = 0 and 1 at t = 1, with zero first and second derivatives at
            // both ends.
            float u = Fade(xf);
            float v = Fade(yf);

            int aa = _perm[_perm[X] + Y];
            int ab = _perm[_perm[X] + Y + 1];
            int ba = _perm[_perm[X + 1] + Y];
            int bb = _perm[_perm[X + 1] + Y + 1];

            float x1 = Lerp(Grad(aa, xf, yf), Grad(ba, xf - 1f, yf), u);
            float x2 = Lerp(Grad(ab, xf, yf - 1f), Grad(bb, xf - 1f, yf - 1f), u);

            // The blend is scaled by √2, then clamped so the result never leaves [-1, 1].
            return Clamp(Lerp(x1, x2, v) * 1.41421356f, -1f, 1f);
        }

        public float Sample01(float x, float y) => Sample(x, y) * 0.5f + 0.5f;

        /// <summary>
        /// Octave i samples at frequency lacunarity^i / scale with amplitude persistence^i, and the
        /// weighted sum is normalised by the total amplitude.
        /// </summary>
        public float SampleFbm01(float x, float y, float scale, int octaves, float persistence, float lacunarity)
        {
            // Inputs are bounded: scale at least 1, 1–8 octaves, persistence 0.05–0.95 and
            // lacunarity 1.1–4; a NaN persistence or lacunarity becomes the minimum.
            float safeScale = Math.Max(1f, scale);
            int o = Math.Clamp(octaves, 1, 8);
            float persistence01 = Clamp(persistence, 0.05f, 0.95f);
            float lac = Clamp(lacunarity, 1.1f, 4f);
            float sum = 0f;
            float amp = 1f;
            float freq = 1f / safeScale;
            float norm = 0f;
            for (int i = 0; i < o; i++)
            {
                float sx = x * freq + _octaveOffsetsX[i];
                float sy = y * freq + _octaveOffsetsY[i];
                sum += Sample(sx, sy) * amp;
                norm += amp;
                amp *= persistence01;
                freq *= lac;
            }

            if (norm <= 1e-6f) return 0.5f;
            // With several octaves the divisor shrinks to 0.82 of the total amplitude, which
            // widens the spread before Clamp01 trims it. For example, 3 octaves at persistence 0.5
            // give a norm of 1.75 and a divisor of 1.435.
            float divisor = norm * (o > 1 ? 0.82f : 1f);
            return Clamp01(sum / divisor * 0.5f + 0.5f);
        }

        /// <summary>
        /// Each octave uses (1 - |noise|)², which peaks where the noise crosses zero. It is
        /// multiplied by a weight taken from the previous octave, so finer ridges appear only where
        /// coarser ones are strong.
        /// </summary>
        public float SampleRidged01(float x, float y, float scale, int octaves, float persistence, float lacunarity)
        {
            float safeScale = Math.Max(1f, scale);
            int o = Math.Clamp(octaves, 1, 8);
            float persistence01 = Clamp(persistence, 0.05f, 0.95f);
            float lac = Clamp(lacunarity, 1.1f, 4f);
            float sum = 0f;
            float amp = 1f;
            float freq = 1f / safeScale;
            float weight = 1f;
            float norm = 0f;
            for (int i = 0; i < o; i++)
            {
                // Offsets start at index 2, so 8 octaves read indices 2–9.
                float sx = x * freq + _octaveOffsetsX[i + 2];
                float sy = y * freq + _octaveOffsetsY[i + 2];
                float n = 1f - Math.Abs(Sample(sx, sy));
                n *= n;
                n *= weight;
                // For example, n = 0.5 gives a next weight of 0.8, and any n ≥ 0.625 gives the
                // full weight of 1.
                weight = Clamp01(n * 1.6f);
                sum += n * amp;
                norm += amp;
                amp *= persistence01;
                freq *= lac;
            }

            if (norm <= 1e-6f) return 0f;
            float divisor = norm * 0.85f;
            return Clamp01(sum / divisor);
        }

        /// <summary>
        /// Two base-noise samples shift the input point by up to warpStrength × wscale before the
        /// fBm lookup. For example, scale 40 gives wscale 18 and warp samples at frequency 1/34, so
        /// warpStrength 0.5 displaces the point by up to 9 units.
        /// </summary>
        public float SampleWarpedFbm01(float x, float y, float scale, int octaves, float persistence, float lacunarity, float warpStrength)
        {
            if (warpStrength <= 0.001f)
                return SampleFbm01(x, y, scale, octaves, persistence, lacunarity);

            float wscale = Math.Max(2f, scale * 0.45f);
            float warpAmp = warpStrength * wscale;
            float wx = Sample(x / Math.Max(2f, scale * 0.85f) + _octaveOffsetsX[8], y / Math.Max(2f, scale * 0.85f) + _octaveOffsetsY[8]) * warpAmp;
            float wy = Sample(x / Math.Max(2f, scale * 0.85f) + _octaveOffsetsX[9], y / Math.Max(2f, scale * 0.85f) + _octaveOffsetsY[9]) * warpAmp;
            return SampleFbm01(x + wx, y + wy, scale, octaves, persistence, lacunarity);
        }

        /// <summary>Reproducible per-tile hash in [0, 1) (not Random.*).</summary>
        public static float Hash01(int seed, int gx, int gz, int salt = 0)
        {
            // Overflow wraps here instead of throwing. The coordinates are mixed in with different
            // multipliers and a rotate, then the hash is scrambled with xor-shifts and multiplies.
            unchecked
            {
                uint h = (uint)seed;
                h ^= (uint)(gx * 0x1F123BB5);
                h = (h << 13) | (h >> 19);
                h ^= (uint)(gz * 88675123);
                h ^= (uint)(salt * unchecked((int)0x9E3779B9));
                h ^= h >> 16;
                h *= 2246822507u;
                h ^= h >> 13;
                h *= 3266489909u;
                h ^= h >> 16;
                // Keeps the low 24 bits and divides by 2^24, giving steps of 1/16777216 within [0,
                // 1).
                return (h & 0xFFFFFFu) / 16777216f;
            }
        }

        /// <summary>
        /// Splits the hash into four equal bands that return 0, 6, 12 or 18; for example, a hash of
        /// 0.6 gives q = 2 and the code 12.
        /// </summary>
        public static byte HashRotation90Code(int seed, int gx, int gz, int salt = 0)
        {
            float h = Hash01(seed, gx, gz, salt);
            int q = (int)(h * 4f) & 3;
            return q switch
            {
                1 => 6,
                2 => 12,
                3 => 18,
                _ => 0,
            };
        }

        /// <summary>
        /// Truncation toward zero, corrected down by one for negative non-integers: -1.5 truncates
        /// to -1, then becomes -2.
        /// </summary>
        private static int FastFloor(float f)
        {
            int i = (int)f;
            return f < i ? i - 1 : i;
        }

        private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        private static float Lerp(float a, float b, float t) => a + t * (b - a);

        /// <summary>
        /// The low 3 bits choose one of eight gradient directions, four diagonal and four axial,
        /// which is dotted with the offset.
        /// </summary>
        private static float Grad(int hash, float x, float y)
        {
            int h = hash & 7;
            return h switch
            {
                0 => x + y,
                1 => -x + y,
                2 => x - y,
                3 => -x - y,
                4 => x,
                5 => -x,
                6 => y,
                _ => -y,
            };
        }

        public static float Clamp(float v, float min, float max)
        {
            // NaN returns min instead of passing through.
            if (float.IsNaN(v)) return min;
            if (v < min) return min;
            return v > max ? max : v;
        }

        public static float Clamp01(float v)
        {
            if (float.IsNaN(v)) return 0f;
            if (v < 0f) return 0f;
            return v > 1f ? 1f : v;
        }

        public static float SmoothStep(float edge0, float edge1, float x)
        {
            // When the edges nearly coincide, the function becomes a hard step at edge1.
            if (Math.Abs(edge1 - edge0) < 1e-6f) return x >= edge1 ? 1f : 0f;
            float t = Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }
    }
}
