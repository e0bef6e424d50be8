// Working replacement of the networking library: server and clients share the objects, so an RPC
// call simply runs the method at once; these attributes only mark the methods.
using System;

namespace FishNet.Object
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TargetRpcAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ObserversRpcAttribute : Attribute { }
}

namespace FishNet.Component.Transforming
{
    /// <summary>
    /// Observers read the very transform the owner moves, so there is nothing to send or smooth.
    /// </summary>
    public sealed class NetworkTransform : UnityEngine.MonoBehaviour
    {
        /// <summary>Ends smoothing across a jump; positions are never smoothed here, so a jump is already exact.</summary>
        public void Teleport()
        {
        }
    }
}
