// Stand-in of the engine's NavMesh: every point is on the mesh and every path is the straight line.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public static class NavMesh
    {
        public const int AllAreas = -1;
        static readonly HashSet<int> s_instances = new HashSet<int>();
        static int s_next;

        /// <summary>
        /// Always reports a hit at the source point, ignoring maxDistance and areaMask; Unity's
        /// SamplePosition snaps to the nearest mesh point and returns false when none lies within
        /// maxDistance.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // Always a complete two-corner straight line, whatever lies between; Unity's path
            // follows the baked mesh and can come back partial or invalid.
            path.Set(new[] { sourcePosition, targetPosition });
            return true;
        }

        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => new NavMeshBuildSettings();

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            int id = ++s_next;
            s_instances.Add(id);
            return new NavMeshDataInstance(id);
        }

        internal static bool IsValid(int id) => s_instances.Contains(id);
        internal static void Remove(int id) => s_instances.Remove(id);
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public enum NavMeshPathStatus { PathComplete, PathInvalid = 2 }

    public sealed class NavMeshPath
    {
        Vector3[] _corners = new Vector3[0];

        public NavMeshPathStatus status { get; private set; } = NavMeshPathStatus.PathInvalid;

        internal void Set(Vector3[] corners)
        {
            _corners = corners;
            status = corners.Length > 0 ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
        }

        /// <summary>Writes the corners into the buffer; returns how many.</summary>
        public int GetCorners(Vector3[] results)
        {
            int n = System.Math.Min(results.Length, _corners.Length);
            System.Array.Copy(_corners, results, n);
            return n;
        }
    }

    public sealed class NavMeshData : Object { }

    public struct NavMeshDataInstance
    {
        readonly int _id;
        internal NavMeshDataInstance(int id) { _id = id; }
        public bool valid => _id != 0 && NavMesh.IsValid(_id);
        public void Remove() => NavMesh.Remove(_id);
    }

    public struct NavMeshBuildSettings { }

    public enum NavMeshBuildSourceShape { Box = 2 }

    public struct NavMeshBuildSource
    {
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public NavMeshBuildSourceShape shape { get; set; }
        public int area { get; set; }
    }

    public static class NavMeshBuilder
    {
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds, Vector3 position, Quaternion rotation)
            => new NavMeshData();
    }
}
