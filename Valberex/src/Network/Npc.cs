using System.Collections.Generic;
using UnityEngine;
using Valberex.Core;
using Valberex.Data;

namespace Valberex.Network
{
    /// <summary>
    /// A townsperson placed in the world. Carries the definition id the dialogs
    /// and services are keyed on, so a quest target, a travel destination and a
    /// shop are all the same reference instead of three that can drift apart.
    /// </summary>
    public sealed class Npc : MonoBehaviour
    {
        public const float InteractRange = 4f;

        private static readonly List<Npc> _all = new List<Npc>();

        [SerializeField] private NpcDefinition _definition;

        public static IReadOnlyList<Npc> All => _all;
        public NpcDefinition Definition => _definition;

        private void OnEnable() => _all.Add(this);
        private void OnDisable() => _all.Remove(this);

        public static Npc Find(int id)
        {
            // A linear scan. With duplicate ids, the first enabled NPC wins.
            foreach (var n in _all) if (n._definition != null && n._definition.Id == id) return n;
            return null;
        }

        /// <summary>The NPC with this id and role that the player is standing by, or null.</summary>
        public static Npc InReach(int id, Vector3 player, NpcRole role)
        {
            var n = Find(id);
            if (n == null || n._definition.Role != role) return null;
            // Allows 1.5 m of slack beyond InteractRange, so up to 5.5 m horizontally counts as in
            // reach.
            return Geometry.HorizontalDistance(n.transform.position, player) <= InteractRange + 1.5f ? n : null;
        }
}}
