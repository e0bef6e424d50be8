using UnityEngine;

namespace Valberex.Core
{
    /// <summary>
    /// Zone 2, the Avlak island: coordinates local to the zone, x west-east and z
    /// north-south, walkable within ±800. A meadow ring lies round the star crater; beyond it
    /// four sectors: snow to the north, the volcano to the east, desert to the south and forest
    /// to the west. Borders blend over a band, so weights mix instead of stepping.
    /// </summary>
    public static class AvlakLayout
    {
        /// <summary>The star crater, centre of the rings.</summary>
        public static readonly Vector2 Crater = new Vector2(-60f, -40f);
        /// <summary>The volcano's cone, inside the eastern sector.</summary>
        public static readonly Vector2 Volcano = new Vector2(470f, 150f);

        public const float MeadowRadius = 240f;
        public const float RingBand = 60f;
        public const float SectorBand = 15f;

        /// <summary>A point at <paramref name="degrees"/> (0 = east, 90 = north) and distance r.</summary>
        public static Vector2 Polar(float degrees, float r) =>
            new Vector2(Mathf.Cos(degrees * Mathf.Deg2Rad) * r, Mathf.Sin(degrees * Mathf.Deg2Rad) * r);

        /// <summary>The sector centre of each outer biome, in degrees.</summary>
        private static float SectorAngle(Biome biome) => biome switch
        {
            Biome.Volcano => 0f,
            Biome.Snow => 90f,
            Biome.Forest => 180f,
            _ => 270f, // Desert
        };

        /// <summary>Blend weight 0..1 of a biome at a point; the five weights add up to 1.</summary>
        public static float Weight(Biome biome, float x, float z)
        {
            float dx = x - Crater.x, dz = z - Crater.y;
            float outer = Smooth(MeadowRadius - RingBand, MeadowRadius + RingBand, Mathf.Sqrt(dx * dx + dz * dz));
            if (biome == Biome.Meadow) return 1f - outer;
            float angle = (float)System.Math.Atan2(dz, dx) * Mathf.Rad2Deg;
            float off = Mathf.Abs(((angle - SectorAngle(biome)) % 360f + 540f) % 360f - 180f);
            return outer * (1f - Smooth(45f - SectorBand, 45f + SectorBand, off));
        }

        /// <summary>The biome of greatest weight; ties keep the lower value.</summary>
        public static Biome BiomeAt(float x, float z)
        {
            var best = Biome.Meadow;
            float top = -1f;
            for (var b = Biome.Meadow; b <= Biome.Volcano; b++)
            {
                float w = Weight(b, x, z);
                if (w > top) { top = w; best = b; }
            }
            return best;
        }

        /// <summary>Monster levels of a biome; the island picks up where the valley's 20 ends.</summary>
        public static (int low, int high) Levels(Biome biome) => biome switch
        {
            Biome.Meadow => (20, 25),
            Biome.Forest => (25, 30),
            Biome.Desert => (30, 35),
            Biome.Snow => (35, 40),
            _ => (40, 45),
        };

        public static string DisplayName(Biome biome) => biome switch
        {
            Biome.Meadow => "Verr",
            Biome.Forest => "Greweg",
            Biome.Desert => "Grimetown",
            Biome.Snow => "Valshrod",
            _ => "Dreadasylum",
        };

        private static float Smooth(float from, float to, float value)
        {
            float t = Mathf.Clamp01((value - from) / (to - from));
            return t * t * (3f - 2f * t);
        }
    }
}
