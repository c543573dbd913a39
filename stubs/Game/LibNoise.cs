// Stand-in for the game's noise library (LibNoise, in the game's own assembly): the tables that its noises
// are built from, made by code.
using System;

namespace LibNoise
{
    public enum NoiseQuality { Low, Standard, High }

    public static class GradientNoiseBasis
    {
        // 256 unit vectors spread evenly over the sphere, x, y, z and a 0 each.
        private static readonly double[] RandomVectors = new double[256 * 4];

        static GradientNoiseBasis()
        {
            for (var i = 0; i < 256; i++)
            {
                var z = 1d - (2d * i + 1d) / 256d;
                var r = Math.Sqrt(1d - z * z);
                var turn = i * Math.PI * (3d - Math.Sqrt(5d));
                RandomVectors[i * 4] = r * Math.Cos(turn);
                RandomVectors[i * 4 + 1] = r * Math.Sin(turn);
                RandomVectors[i * 4 + 2] = z;
            }
        }
    }

    public sealed class Simplex
    {
        // 0 to 255 shuffled by the seed, twice over.
        private readonly int[] perm = new int[512];

        public Simplex(int seed)
        {
            var order = new int[256];
            for (var i = 0; i < 256; i++) order[i] = i;
            var state = (uint)seed;
            for (var i = 255; i > 0; i--)
            {
                state = state * 1664525u + 1013904223u;
                var j = (int)((state >> 8) % (uint)(i + 1));
                var kept = order[i];
                order[i] = order[j];
                order[j] = kept;
            }
            for (var i = 0; i < 512; i++) perm[i] = order[i & 255];
        }
    }
}
