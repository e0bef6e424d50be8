using UnityEngine;

namespace Valberex.Core
{
    /// <summary>
    /// The valley layout: x west-east, z north-south, 1200m square, with the crossroads
    /// at the centre. Each area is a circle with a level range; a river runs through it.
    /// </summary>
    public static class OvaLayout
    {
        public const float Size = 1200f;
        public const float Half = 600f;
        public const float PlayableEdge = 555f;
        public const int City = 0, Farms = 1, Marsh = 2, Graveyard = 3, WatchHills = 4, ValleyMouth = 5;
        public const float RiverHalfWidth = 9f;

        public readonly struct Area
        {
            public readonly string Name;
            public readonly Vector2 Center;
            public readonly float Radius;
            public readonly int MinLevel, MaxLevel;
            public Area(string name, Vector2 center, float radius, int min, int max)
            { Name = name; Center = center; Radius = radius; MinLevel = min; MaxLevel = max; }
            /// <summary>
            /// Only an area whose MaxLevel is 0 counts as the city.
            /// </summary>
            public bool IsCity { get { return MaxLevel == 0; } }
        }

        public static readonly Area[] Areas = {
            new Area("Kavşak", Vector2.zero, 105f, 0, 0),
            new Area("Değirmen Çiftlikleri", new Vector2(160f, -290f), 175f, 1, 5),
            new Area("Sazlık", new Vector2(-300f, -300f), 170f, 5, 10),
            new Area("Eski Mezarlık", new Vector2(-330f, 300f), 155f, 8, 14),
            new Area("Gözcü Tepeleri", new Vector2(320f, 360f), 185f, 12, 17),
            new Area("Vadi Ağzı", new Vector2(470f, 0f), 135f, 17, 20)
        };

        /// <summary>Distance to the area centre relative to its radius; below 1 is inside it.
        /// A player standing in none of the shapes still gets the nearest area.</summary>
        public static float Score(int area, float x, float z)
        {
            // Dividing by the radius makes a large area win over a small one at equal raw
            // distance.
            return Vector2.Distance(new Vector2(x, z), Areas[area].Center) / Areas[area].Radius;
        }

        public static int AreaAt(float x, float z)
        {
            int best = 0;
            float score = float.MaxValue;
            for (int i = 0; i < Areas.Length; i++)
            {
                float s = Score(i, x, z);
                // A strict comparison keeps the lower index on ties. Area 0 is the result when
                // nothing scores better.
                if (s < score) { score = s; best = i; }
            }
            return best;
        }

        /// <summary>
        /// The two sines make the river wander around x = -128, by at most about ±37.
        /// </summary>
        public static float RiverX(float z) { return -128f + Mathf.Sin(z / 95f) * 30f + Mathf.Sin(z / 41f + 1.3f) * 7f; }
        /// <summary>
        /// The bed rises linearly from 3.2 at z = -600 to 4.8 at z = 600, and is held there beyond
        /// the edges.
        /// </summary>
        public static float RiverBed(float z) { return 3.2f + 1.6f * Mathf.InverseLerp(-Half, Half, z); }
        public static float RiverSurface(float z) { return RiverBed(z) + 0.75f; }
        public static float RiverDistance(float x, float z) { return Mathf.Abs(x - RiverX(z)); }
    }
}
