using System;
using UnityEngine;

namespace Valberex.Core
{
    // Pickers for idle movement. Pure, so the rules are testable without a scene.
    public static class WanderRules
    {
        // A point in a ring around the spawn: a random direction, at a distance
        // between a third of the radius and the full radius.
        public static Vector3 PickPoint(Vector3 spawn, float radius, System.Random rng)
        {
            // Angle spans a full turn, so any direction on the ground plane is equally likely.
            var angle = rng.NextDouble() * Math.PI * 2;
            // Distance is uniform in [radius/3, radius), keeping points off the spawn itself.
            var dist = radius * (1f / 3f + (float)rng.NextDouble() * 2f / 3f);
            return spawn + new Vector3((float)Math.Cos(angle) * dist, 0f, (float)Math.Sin(angle) * dist);
        }

        /// <summary>
        /// A max below min yields exactly min rather than a shorter pause.
        /// </summary>
        public static float NextPause(float min, float max, System.Random rng)
            => min + (float)rng.NextDouble() * Mathf.Max(0f, max - min);
    }
}
