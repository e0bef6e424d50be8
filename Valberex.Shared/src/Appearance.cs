/*
 * Packs a character's look into one int as five small indices in mixed radix: skin lowest, then
 * head, face, hair style and hair colour. Count is the product 2*2*3*4*5 = 240, so valid packed
 * values run from 0 to 239. Unpack and Pack are inverses, and Step changes one index at a time
 * with wrap-around.
 */
namespace Valberex.Shared
{
    public readonly struct Appearance
    {
        public readonly int Skin, Head, Face, HairStyle, HairColor;

        public const int Skins = 2, Heads = 2, Faces = 3, HairStyles = 4, HairColors = 5, Count = 240;

        public Appearance(int skin, int head, int face, int hairStyle, int hairColor)
        {
            Skin = skin;
            Head = head;
            Face = face;
            HairStyle = hairStyle;
            HairColor = hairColor;
        }

        public static bool IsValid(int packed) => packed >= 0 && packed < Count;

        public static Appearance Unpack(int packed)
        {
            // Out-of-range input falls back to 0, the look with every index at 0, instead of
            // throwing.
            if (!IsValid(packed))
                packed = 0;
            // Each step takes a remainder and then divides. For example, 157 gives skin 1 (leaving
            // 78), head 0 (39), face 0 (13), hair style 1 (3), and hair colour 3.
            var skin = packed % Skins;
            packed /= Skins;
            var head = packed % Heads;
            packed /= Heads;
            var face = packed % Faces;
            packed /= Faces;
            var hairStyle = packed % HairStyles;
            packed /= HairStyles;
            return new Appearance(skin, head, face, hairStyle, packed);
        }

        /// <summary>
        /// Has no range check, so fields outside their counts give a packed value outside 0 to 239.
        /// </summary>
        public int Pack() => Skin + Skins * (Head + Heads * (Face + Faces * (HairStyle + HairStyles * HairColor)));

        public Appearance Step(int part, int delta)
        {
            // Adding count before the second modulo keeps negative deltas in range: face 0 with
            // delta -1 gives ((-1 % 3) + 3) % 3 = 2.
            int Wrap(int value, int count) => ((value + delta) % count + count) % count;
            // Any part outside 0 to 3, negatives included, steps hair colour.
            return part switch
            {
                0 => new Appearance(Wrap(Skin, Skins), Head, Face, HairStyle, HairColor),
                1 => new Appearance(Skin, Wrap(Head, Heads), Face, HairStyle, HairColor),
                2 => new Appearance(Skin, Head, Wrap(Face, Faces), HairStyle, HairColor),
                3 => new Appearance(Skin, Head, Face, Wrap(HairStyle, HairStyles), HairColor),
                _ => new Appearance(Skin, Head, Face, HairStyle, Wrap(HairColor, HairColors)),
            };
        }
    }
}
