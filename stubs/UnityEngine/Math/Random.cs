// Stand-in of the engine's Random: one generator for the game's rolls.
namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random s_rng = new System.Random();

        public static float value => (float)s_rng.NextDouble();

        /// <summary>Float in [min, max].</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)s_rng.NextDouble() * (maxInclusive - minInclusive);

        /// <summary>Int in [min, max); min when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : s_rng.Next(minInclusive, maxExclusive);

        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = value * Mathf.PI * 2f, r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
            }
        }
    }
}
