using Valberex.Core;
using Valberex.Data;
using Valberex.Network;
using UnityEngine;

namespace Valberex.Client
{
    /// <summary>Bir konumun bölge anahtarını ve yer adını verir.</summary>
    public static class WorldRegions
    {
        public const int None = -1;

        /// <summary>Ova alanlarının anahtarları bu değerden başlar; Avlak biyomlarınınki 0'dan.</summary>
        private const int PlainBase = 100;
        /// <summary>
        /// Zone 2 keys are biome values from 0; zone 1 keys are area indexes plus PlainBase, e.g.
        /// area 3 gives 103; any other zone gives None.
        /// </summary>
        public static int KeyAt(Zone zone, Vector3 position, int current = None)
        {
            if (zone == null) return None;

            var local = position - zone.transform.position;
            if (zone.Id == Zone.FieldsId)
            {
                var found = AvlakLayout.BiomeAt(local.x, local.z);
                // Stays in the current biome until the new one's weight reaches 0.65, so standing
                // on a border does not flip the name back and forth.
                if (current >= 0 && current < PlainBase && current != (int)found && AvlakLayout.Weight(found, local.x, local.z) < 0.65f) return current;
                return (int)found;
            }

            if (zone.Id == 1)
            {
                int found = OvaLayout.AreaAt(local.x, local.z);
                int previous = current - PlainBase;
                // A score is a distance, lower is nearer. The previous area is kept while its score
                // stays under 1.12 times the new area's, e.g. 1.0 against 1.1 holds and 1.0 against
                // 1.2 switches.
                bool hold = previous >= 0 && previous < OvaLayout.Areas.Length && previous != found
                    && OvaLayout.Score(previous, local.x, local.z) < OvaLayout.Score(found, local.x, local.z) * 1.12f;
                return PlainBase + (hold ? previous : found);
            }

            return None;
        }

        /// <summary>Büyük işaretin başlık ve ayrıntı satırları.</summary>
        public static (string title, string detail) Banner(Zone zone, int key)
        {
            // Ova keys are checked first because they are also >= 0 and would otherwise be read as
            // biomes.
            if (key >= PlainBase)
            {
                var area = OvaLayout.Areas[key - PlainBase];
                return area.IsCity ? (Loc.T(area.Name), Loc.T("Tarafsız şehir — güvenli bölge"))
                    : (Loc.T(area.Name), $"{Loc.T(zone.DisplayName)} · Lv {area.MinLevel}-{area.MaxLevel}");
            }

            if (key >= 0)
            {
                var biome = (Biome)key;
                (int min, int max) = AvlakLayout.Levels(biome);
                return (Loc.T(AvlakLayout.DisplayName(biome)), $"{Loc.T(zone.DisplayName)} · Lv {min}-{max}");
            }

            return (Loc.T(zone.DisplayName), Loc.T(zone.Subtitle));
        }

        /// <summary>Konumun yer adı; bölge dışındaysa boş.</summary>
        public static string PlaceName(Vector3 position)
        {
            var zone = Zone.At(position);
            if (zone == null) return "";

            // With no current key passed, the result has no hysteresis and depends only on the
            // position.
            int key = KeyAt(zone, position);
            return key != None ? Banner(zone, key).title : Loc.T(zone.DisplayName);
        }
    }
}
