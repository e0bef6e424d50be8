using System;
using FishNet;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.SceneManagement;
using Valberex.Services;

namespace Valberex.Server
{
    /// <summary>
    /// Runs whatever FishNet was asked to do for this process.
    /// A dedicated or listen server instance starts the server; a client starts
    /// a connection. Whether a character is spawned is decided later by
    /// login and world events, not here.
    /// </summary>
    public sealed class NetworkBootstrap : MonoBehaviour
    {
        public const string LoginSceneName = "Login";

        /// <summary>
        /// Headless simulations do not wait for a vertical blank; 30 FPS is
        /// enough authority for movement validation and keeps the box calm.
        /// </summary>
        private const int ServerFrameRate = 30;

        private NetworkManager _networkManager;

        /// <summary>
        /// True when the world scene unloaded because the player asked to
        /// leave, as opposed to losing the connection.
        /// </summary>
        public static bool LeavingOnPurpose;

        private void Start()
        {
            _networkManager = InstanceFinder.NetworkManager;

            // A dedicated server never shows the login UI; it starts listening
            // immediately so clients can connect without a local "host".
            if (Application.isBatchMode || HasArgument("-server"))
            {
                // A dedicated server caps its frame rate. vSync is turned off as well, since it
                // would otherwise override targetFrameRate.
                Application.targetFrameRate = ServerFrameRate;
                QualitySettings.vSyncCount = 0;
                StartServer();
                return;
            }

            // A client only reaches the world after a password login, which
            // hands over the host address. Opened directly in the editor there
            // is no session, so go back to the login scene instead of guessing.
            if (GameSession.Join == null)
            {
                SceneManager.LoadScene(LoginSceneName);
                return;
            }

            // A client started with -host also runs the server in the same process, then connects
            // to it like any other client.
            if (IsHostInstance()) StartServer();

            // Subscribes before StartConnection so that a Stopped state from a failed connect is
            // also handled.
            _networkManager.ClientManager.OnClientConnectionState += OnClientConnectionState;
            _networkManager.ClientManager.StartConnection(GameSession.Join.Host,
                (ushort)GameSession.Join.Port);
        }

        private void OnDestroy()
        {
            if (_networkManager == null) return;
            _networkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
            _networkManager.ServerManager.OnServerConnectionState -= OnServerConnectionState;
        }

        private void StartServer()
        {
            // Returning early keeps the server handler from being subscribed twice.
            if (_networkManager.ServerManager.Started) return;
            _networkManager.ServerManager.OnServerConnectionState += OnServerConnectionState;
            _networkManager.ServerManager.StartConnection();
        }

        private void OnServerConnectionState(ServerConnectionStateArgs args)
        {
            if (args.ConnectionState == LocalConnectionState.Started)
            {
                Debug.Log($"[Valberex] Server started on port {_networkManager.TransportManager.Transport.GetPort()}.");
            }
            else if (args.ConnectionState == LocalConnectionState.Stopped)
            {
                // Unsubscribes on stop so a later StartServer adds the handler exactly once.
                _networkManager.ServerManager.OnServerConnectionState -= OnServerConnectionState;
            }
        }

        private void OnClientConnectionState(ClientConnectionStateArgs args)
        {
            if (args.ConnectionState != LocalConnectionState.Stopped) return;

            _networkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
            // Clearing Join means a reload of the world scene falls through to the login scene.
            GameSession.Join = null;

            // An error recorded earlier is kept. The generic disconnect message is set only for an
            // unplanned drop with no reason yet.
            if (!LeavingOnPurpose && string.IsNullOrEmpty(GameSession.LastError))
                GameSession.LastError = "Oyun sunucusuyla bağlantı kesildi.";
            // The flag is static, so it is reset here or the next session would inherit it.
            LeavingOnPurpose = false;

            // A host that loses its client also shuts down its own server before returning to
            // login.
            if (_networkManager.ServerManager.Started)
                _networkManager.ServerManager.StopConnection(true);

            SceneManager.LoadScene(LoginSceneName);
        }

        private static bool IsHostInstance() => HasArgument("-host");

        private static bool HasArgument(string name)
            => Array.IndexOf(Environment.GetCommandLineArgs(), name) >= 0;
    }
}
