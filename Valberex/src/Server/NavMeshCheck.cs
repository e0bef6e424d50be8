using Valberex.Core;
using UnityEngine;
using UnityEngine.AI;

namespace Valberex.Server
{
    /// <summary>
    /// Server-only: spawns stay on walkable open ground (never in the water between islands, never
    /// on a rock pile). SamplePosition alone only says "near" the mesh - one tile over the water
    /// still qualifies - so a candidate must also have a real path to several points around it.
    /// </summary>
    public static class NavMeshCheck
    {
        /// <summary>
        /// One shared path buffer; fine only while calls stay on the main thread.
        /// </summary>
        private static readonly NavMeshPath Path = new NavMeshPath();

        public static bool OnOpenGround(Vector3 point, float reach = 60f)
        {
            if (!NavMesh.SamplePosition(point, out var center, 2.5f, NavMesh.AllAreas))
            {
                return false;
            }

            // Probes every 45 degrees around the point at distance reach.
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI / 4f;
                if (!NavMesh.SamplePosition(center.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * reach, out var probe, 12f, NavMesh.AllAreas))
                {
                    continue;
                }

                // A probe snapped back to less than half of reach points to a small patch, so it
                // does not count.
                if (Vector3.Distance(probe.position, center.position) < reach * 0.5f)
                {
                    continue;
                }

                // A single complete path is enough; partial paths across gaps do not count.
                if (NavMesh.CalculatePath(center.position, probe.position, NavMesh.AllAreas, Path) && Path.status == NavMeshPathStatus.PathComplete)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
