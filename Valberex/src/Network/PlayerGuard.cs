using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;
using Valberex.Core;

namespace Valberex.Network
{
    /// <summary>
    /// The filter in front of every client-called RPC: a call for an object that is not (or no
    /// longer) spawned is dropped, and each object gets its own rate allowance, so one client
    /// cannot flood the server. A false result drops the call silently.
    /// </summary>
    public static class PlayerGuard
    {
        /// <summary>Calls one object may make in a burst, and how fast the allowance refills.</summary>
        public const double Burst = 30, PerSecond = 15;

        // Keyed weakly, so despawned objects take their allowance with them.
        static readonly ConditionalWeakTable<NetworkObject, TokenBucket> _buckets = new();

        public static bool Allow(NetworkBehaviour behaviour)
        {
            if (behaviour == null || !behaviour.IsSpawned || behaviour.NetworkObject == null) return false;
            var bucket = _buckets.GetValue(behaviour.NetworkObject, _ => new TokenBucket(Burst, PerSecond));
            return bucket.TryConsume(Time.timeAsDouble);
        }
    }
}
