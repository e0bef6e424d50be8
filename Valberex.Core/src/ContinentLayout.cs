/*
 * Describes the continent's procedural geography as pure functions of world x and z. Walkable land
 * is the Ova square plus a square of half-width 800 around AvlakCenter. The coast and mountain
 * lines come from Perlin noise sampled along x, and the river follows OvaLayout.RiverX with a sine
 * wiggle added outside Ova. Places lists named map points, some of them derived from those same
 * layout values.
 */
using UnityEngine;

namespace Valberex.Core
{
    /// <summary>Ova'dan doğuya uzanan kıta — prosedürel coğrafya.</summary>
    public static class ContinentLayout
    {
        /// <summary>Yürünebilir alanlar: Ova ana adası + Avlak adası.</summary>
        public static bool OnWalkedLand(float x, float z) =>
            (Mathf.Abs(x) <= OvaLayout.Half && Mathf.Abs(z) <= OvaLayout.Half) || (Mathf.Abs(x - AvlakCenter.x) <= 800f && Mathf.Abs(z) <= 800f);

        /// <summary>Avlak adasının merkezi.</summary>
        public static readonly Vector3 AvlakCenter = new Vector3(1400f, 0f, 0f);

        public const int LandMapId = 100;
        /// <summary>
        /// MapCenter and MapHalf span a rectangle from x -900 to 2500 and from z -1100 to 1100.
        /// </summary>
        public static readonly Vector3 MapCenter = new Vector3(800f, 0f, 0f);
        public static readonly Vector2 MapHalf = new Vector2(1700f, 1100f);

        /// <summary>
        /// The fixed offsets shift the sample point, and the offset argument moves x and z in
        /// opposite directions, so CoastZ and MountainZ read different noise along the same x.
        /// PerlinNoise returns roughly 0 to 1, which puts the coast near -820 to -960 and the
        /// mountains near 640 to 730.
        /// </summary>
        static float Noise(float x, float z, float scale, float offset) =>
            Mathf.PerlinNoise((x + 911f + offset) / scale, (z + 377f - offset) / scale);

        /// <summary>Kıyı çizgisi — altı deniz.</summary>
        public static float CoastZ(float x) => -820f - Noise(x, 0f, 160f, 5f) * 140f;

        /// <summary>Sıradağ çizgisi — üstü yürünemeyen uçurum.</summary>
        public static float MountainZ(float x) => 640f + Noise(x, 0f, 120f, 9f) * 90f;

        /// <summary>Irmak Ova dışında hafif kıvrılır; içeride OvaLayout.RiverX ile aynı.</summary>
        public static float RiverXBeyond(float z) => OvaLayout.RiverX(z) + (Mathf.Abs(z) > OvaLayout.Half ? Mathf.Sin(z / 70f) * 18f : 0f);

        /// <summary>
        /// An immutable named map point; Position holds world x and z as a Vector2.
        /// </summary>
        public readonly struct Place
        {
            public readonly string Name;
            public readonly Vector2 Position;
            public readonly bool Closed; // kapalı şehir
            public Place(string name, float x, float z, bool closed = false)
            {
                Name = name;
                Position = new Vector2(x, z);
                Closed = closed;
            }
        }

        /// <summary>Haritada adı geçen yerler (adı, dünya koordinatı).</summary>
        public static readonly Place[] Places =
        {
            new Place("Sırtdağlar", 800f, 930f),
            new Place("Kuzgun Geçidi", -380f, 860f),
            new Place("Güney Denizi", 700f, -1000f),
            new Place("Ardeval", -760f, 160f, closed: true),
            new Place("Karvhal", 2360f, 160f, closed: true), // kapalı şehir
            new Place("Yıldız Çukuru", AvlakCenter.x + AvlakLayout.Crater.x, AvlakLayout.Crater.y + 150f),
            new Place("Akırmak", OvaLayout.RiverX(-700f) - 60f, -700f),
        };
    }
}
