using UnityEngine;
using Valberex.Core;

namespace Valberex.Server
{
    /// <summary>When a monster turns on a player.</summary>
    public static class AggroRules
    {
        /// <summary>A hit counts only from an attacker within the notice range, measured on the ground.</summary>
        public static bool Notices(Vector3 monster, Vector3 attacker, float noticeRange)
            => Geometry.HorizontalDistance(monster, attacker) <= noticeRange;

        /// <summary>Only aggressive monsters attack what they see; passive ones wait to be hit.</summary>
        public static bool AggroesOnSight(AggressionType aggression) => aggression == AggressionType.Aggressive;
    }
}
