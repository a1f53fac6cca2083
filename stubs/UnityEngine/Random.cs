// Stand-in for UnityEngine.Random (the engine's global xorshift128 generator).
namespace UnityEngine
{
    public static class Random
    {
        static uint x, y, z, w;

        static Random() => InitState(System.Environment.TickCount);

        // Seeds the generator (from the clock at start).
        public static void InitState(int seed)
        {
            x = (uint)seed;
            y = x * 1812433253u + 1u;
            z = y * 1812433253u + 1u;
            w = z * 1812433253u + 1u;
        }

        static uint Next()
        {
            uint t = x ^ (x << 11);
            x = y; y = z; z = w;
            return w = w ^ (w >> 19) ^ t ^ (t >> 8);
        }

        // A float in [0, 1], both ends included.
        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (maxExclusive < minInclusive) return maxExclusive + 1 + (int)(Next() % (uint)(minInclusive - maxExclusive)); // reversed: (max, min]
            return minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive));
        }
    }
}
