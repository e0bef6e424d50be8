using FishNet.Object;
using UnityEngine;
using Valberex.Core;
using Valberex.Server;

namespace Valberex.Network
{
    /// <summary>
    /// The one place that combines an attacker, a target and the zone, and asks
    /// the pure rules whether the swing may land. Every server side attacker
    /// goes through here, so nothing can skip the check by scripting its own.
    /// </summary>
    public static class Attackability
    {
        /// <summary>
        /// Server: a zone id where nobody may hit anybody (the border war's return), -1 for none.
        /// </summary>
        public static int ServerTruceZone = -1;

        /// <summary>
        /// Whether the attacker&apos;s swing may land.
        /// </summary>
        public static AttackCheck Check(NetworkObject attacker, Health victim)
        {
            // A missing attacker or victim is refused as if dead, never allowed.
            if (attacker == null || victim == null) return AttackCheck.Dead;
            if (ServerTruceZone >= 0 && (Zone.At(attacker.transform.position)?.Id == ServerTruceZone
                || Zone.At(victim.transform.position)?.Id == ServerTruceZone)) return AttackCheck.SafeZone;

            var a = Describe(attacker, attacker.GetComponent<Health>());
            var v = Describe(victim.NetworkObject, victim);
            return PvpRules.CanAttack(in a, in v);
        }

        public static bool CanAttack(NetworkObject attacker, Health victim)
            => Check(attacker, victim) == AttackCheck.Ok;

        public static string Explain(AttackCheck check)
        {
            switch (check)
            {
                case AttackCheck.SameAlliance: return "Dost oyuncuya saldıramazsın.";
                case AttackCheck.SafeZone: return "Burada oyuncular birbirine saldıramaz (savaş sadece Savaş Alanı'nda).";
                case AttackCheck.Self: return "Kendine saldıramazsın.";
                default: return null;
            }
        }

        private static Combatant Describe(NetworkObject obj, Health health)
        {
            var alive = health != null && health.IsAlive;

            if (obj.TryGetComponent(out PlayerIdentity player))
            {
                var where = obj.transform.position;
                // A player counts as safe inside a safe zone or anywhere outside a PvP zone.
                var safe = SafeZone.Contains(where) || !Zone.IsPvp(where);
                return Combatant.Player(obj.ObjectId, (int)player.Nation, safe, alive);
            }

            // Monster status is recognised by the MonsterBrain component alone.
            if (obj.GetComponent<MonsterBrain>() != null)
                return Combatant.Monster(obj.ObjectId, alive);

            // A border monument stands for its nation: only the other nation may topple it, and
            // only while the border war runs.
            if (obj.TryGetComponent(out BorderMonument monument))
                return Combatant.Player(obj.ObjectId, (int)monument.Nation, false, alive && BorderMonument.ServerActive);

            // Anything else is described as a monster that is not alive.
            return Combatant.Monster(obj.ObjectId, false);
        }
    }
}
