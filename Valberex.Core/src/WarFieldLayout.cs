/*
 * Computes war-field guardian camps and lane waypoints from their indexes alone, so repeated calls
 * always return the same coordinates.
 */
using UnityEngine;
namespace Valberex.Core
{
    /// <summary>Deterministic war-field lanes and guardian camp positions.</summary>
    public static class WarFieldLayout
    {
        public const float Half = 300, BaseDistance = 250, GuardianRadius = 60;
        public const int CampCount = 8, GuardiansPerCamp = 3, Lanes = 3, Steps = 5;
        static readonly float[] LaneX = { -170, 0, 170 };
        public static Vector2 Camp(int index)
        {
            // The eight camps are spaced 45 degrees apart on a radius-60 ring, offset by half a
            // step, so camp 0 sits at 22.5 degrees.
            float a = (index + .5f) * 45 * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * GuardianRadius;
        }
        /// <summary>
        /// Levels run from 46 to 53 and wrap every eight indexes.
        /// </summary>
        public static int CampLevel(int index) { return 46 + index % CampCount; }
        public static Vector2 Waypoint(int side, int lane, int step)
        {
            float t = step / (float)(Steps - 1);
            // Step 0 gives y = 180 and step 4 gives y = -160; side -1 mirrors the path.
            float y = side * Mathf.Lerp(180, -160, t);
            Vector2 waypoint = new Vector2(LaneX[Mathf.Clamp(lane, 0, Lanes - 1)], y);
            const float r = 80f;
            // Points inside radius 80 are pushed sideways to just outside that circle. Example:
            // lane 1 at step 2 has y = 10, so x = sqrt(6400 - 100) + 5 ≈ 84.4.
            if (waypoint.magnitude < r)
            {
                float direction = lane % 2 == 0 ? -1 : 1;
                waypoint = new Vector2(direction * Mathf.Sqrt(Mathf.Max(0, r * r - y * y)) + direction * 5, y);
            }
            return waypoint;
        }
    }
}
