using UnityEngine;

namespace Valberex.Core
{
    public static class Geometry
    {
        /// <summary>Distance on the ground plane (x and z); height is left out.</summary>
        public static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
