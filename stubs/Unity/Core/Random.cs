// Stand-in for Unity's Random: one seeded generator (seed 0 until InitState), so runs repeat exactly.
namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_Generator = new System.Random(0);

        public static void InitState(int seed) => s_Generator = new System.Random(seed);

        public static float value => (float)s_Generator.NextDouble();

        // min inclusive, max exclusive; max itself when the range is empty.
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive > minInclusive ? s_Generator.Next(minInclusive, maxExclusive) : minInclusive;

        // Both ends inclusive.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + value * (maxInclusive - minInclusive);
    }
}
