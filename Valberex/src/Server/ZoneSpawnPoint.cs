using UnityEngine;

namespace Valberex.Server
{
    /// <summary>
    /// Where in the hub a character arrives.
    ///
    /// Placed in the scene rather than hard coded so the spawn can move without
    /// a rebuild.
    /// </summary>
    public sealed class ZoneSpawnPoint : MonoBehaviour
    {
        /// <summary>
        /// The point most recently enabled in the scene, or null.
        /// </summary>
        public static ZoneSpawnPoint Current { get; private set; }

        private void OnEnable() => Current = this;

        private void OnDisable()
        {
            // Clears only when this point is still current, so disabling an older point cannot
            // wipe a newer one.
            if (Current == this) Current = null;
        }
    }
}
