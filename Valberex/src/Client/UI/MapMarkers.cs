/*
 * Gathers the points shown on maps from targetables, NPCs, portals and waystones into one list.
 * Each point carries a marker kind and a label, and ClassFor maps each kind to a style class.
 * Collect clears and refills one static buffer, so its result stays valid only until the next call
 * and must be used before collecting again.
 */
using System.Collections.Generic;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;

namespace Valberex.Client.UI
{
    internal enum MarkerKind { Monster, Npc, Portal, PartyMember, Ally, Enemy }

    internal readonly struct MapMarker
    {
        public readonly UnityEngine.Vector3 Position;
        public readonly MarkerKind Kind;
        public readonly string Label;
        public MapMarker(UnityEngine.Vector3 position, MarkerKind kind, string label)
        {
            Position = position; Kind = kind; Label = label;
        }
    }

    // Haritalar noktaları burada toplar.
    internal static class MapMarkers
    {
        private static readonly List<MapMarker> _buffer = new List<MapMarker>();

        public static IReadOnlyList<MapMarker> Collect(PlayerController player, bool monsters)
        {
            _buffer.Clear();
            PlayerIdentity own = player.GetComponent<PlayerIdentity>();
            // Without a party component, partyIds stays null and no player is marked as a party
            // member.
            IReadOnlyList<int> partyIds = player.TryGetComponent(out PlayerParty party) ? party.ClientMemberIds : null;

            foreach (Targetable target in Targetable.All)
            {
                // The local player and dead targets never get a marker.
                if (target.gameObject == player.gameObject || !target.Health.IsAlive)
                {
                    continue;
                }
                // Targets without a player identity count as monsters, and they are added only
                // when monsters is true.
                if (!target.TryGetComponent(out PlayerIdentity identity))
                {
                    if (monsters) _buffer.Add(new MapMarker(target.transform.position, MarkerKind.Monster, target.DisplayName));
                    continue;
                }
                // Party membership, checked by target id, takes priority over nation. Otherwise a
                // shared nation gives Ally and any other nation gives Enemy.
                MarkerKind kind = partyIds != null && Contains(partyIds, target.Id)
                    ? MarkerKind.PartyMember
                    : identity.Nation == own.Nation ? MarkerKind.Ally : MarkerKind.Enemy;
                _buffer.Add(new MapMarker(target.transform.position, kind, identity.DisplayName));
            }
            foreach (Npc npc in Npc.All)
            {
                // NPCs without a definition have no name to show and are skipped.
                if (npc.Definition != null)
                {
                    _buffer.Add(new MapMarker(npc.transform.position, MarkerKind.Npc, npc.Definition.DisplayName));
                }
            }
            foreach (Portal portal in Portal.All)
            {
                _buffer.Add(new MapMarker(portal.transform.position, MarkerKind.Portal, portal.Label));
            }
            foreach (Waystone stone in Waystone.All)
            {
                // Waystones use the Portal kind, so they get the portal dot style.
                _buffer.Add(new MapMarker(stone.transform.position, MarkerKind.Portal, stone.Label));
            }
            return _buffer;
        }

        /// <summary>
        /// Enemy, and any value not listed, falls through to the enemy class.
        /// </summary>
        public static string ClassFor(MarkerKind kind) => kind switch
        {
            MarkerKind.Monster => "v-map__dot--monster",
            MarkerKind.Npc => "v-map__dot--npc",
            MarkerKind.Portal => "v-map__dot--portal",
            MarkerKind.PartyMember => "v-map__dot--party",
            MarkerKind.Ally => "v-map__dot--ally",
            _ => "v-map__dot--enemy"
        };

        private static bool Contains(IReadOnlyList<int> ids, int id)
        {
            // Linear scan over the party ids; an empty list returns false.
            for (int i = 0; i < ids.Count; i++) if (ids[i] == id) return true;
            return false;
        }
    }
}
