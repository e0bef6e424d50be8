// Working replacement of the networking library: the base of the game's login check.
using System;
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Authenticating
{
    /// <summary>
    /// Found on the NetworkManager's GameObject.
    /// InitializeOnce runs when the server or the first client starts; a connection counts as
    /// authenticated only after OnAuthenticationResult(connection, true).
    /// </summary>
    public abstract class Authenticator : MonoBehaviour
    {
        protected NetworkManager NetworkManager { get; private set; }

        public abstract event Action<NetworkConnection, bool> OnAuthenticationResult;

        public virtual void InitializeOnce(NetworkManager networkManager) => NetworkManager = networkManager;
    }
}
