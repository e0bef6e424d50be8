using System.Collections.Generic;
using FishNet.Authenticating;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using Valberex.Services;
using Valberex.Shared;

namespace Valberex.Network
{
    /// <summary>
    /// Replaces FishNet's handshake broadcast with a game ticket check: the client sends the ticket from
    /// its WebSocket join, the server redeems it against the account service and caches the character for
    /// the handshake. No ticket redemption, no connection.
    /// </summary>
    public sealed class TicketAuthenticator : Authenticator
    {
        /// <summary>
        /// A client that opens a connection but does not authenticate within this time is dropped, so it
        /// cannot hold a connection open. A correct client always sends its ticket immediately after
        /// connecting, so only a misbehaving one is affected.
        /// </summary>
        private const float AuthenticateWithinSeconds = 20f;

        private GameServerApi _api;
        /// <summary>
        /// Connections waiting for a ticket, mapped to the realtime second their connection
        /// started.
        /// </summary>
        private readonly Dictionary<NetworkConnection, float> _pending = new Dictionary<NetworkConnection, float>();
        /// <summary>
        /// Reused buffer, because entries cannot be removed from _pending while it is being
        /// enumerated.
        /// </summary>
        private readonly List<NetworkConnection> _expired = new List<NetworkConnection>();

        /// <inheritdoc />
        public override event System.Action<NetworkConnection, bool> OnAuthenticationResult;

        public override void InitializeOnce(NetworkManager networkManager)
        {
            base.InitializeOnce(networkManager);

            // Every remote start is timed; any other state change forgets the connection.
            networkManager.ServerManager.OnRemoteConnectionState += (connection, args) =>
            {
                if (args.ConnectionState == RemoteConnectionState.Started)
                {
                    _pending[connection] = Time.realtimeSinceStartup;
                }
                else
                {
                    _pending.Remove(connection);
                }
            };

            networkManager.ClientManager.OnClientConnectionState += OnClientConnectionState;
            // false: this broadcast must be accepted before the connection is authenticated, since
            // it is what authenticates it.
            networkManager.ServerManager.RegisterBroadcast<TicketBroadcast>(OnTicketBroadcast, false);
            networkManager.ClientManager.RegisterBroadcast<AuthResultBroadcast>(OnAuthResultBroadcast);
        }

        private void OnClientConnectionState(ClientConnectionStateArgs args)
        {
            if (args.ConnectionState != LocalConnectionState.Started)
            {
                return;
            }

            // With no join data an empty ticket is still sent, so the server answers with a
            // failure reason instead of waiting out the timeout.
            string ticket = GameSession.Join != null ? GameSession.Join.JoinTicket : "";
            NetworkManager.ClientManager.Broadcast(new TicketBroadcast { Ticket = ticket });
        }

        private void Update()
        {
            if (_pending.Count == 0)
            {
                return;
            }

            // realtimeSinceStartup is used so the timeout is not affected by Time.timeScale.
            float now = Time.realtimeSinceStartup;

            _expired.Clear();
            foreach (KeyValuePair<NetworkConnection, float> entry in _pending)
            {
                // Connections that already passed or have gone are just dropped from tracking.
                if (entry.Key.IsAuthenticated || !entry.Key.IsActive)
                {
                    _expired.Add(entry.Key);
                    continue;
                }

                // Example: a connection started at 100.0 s is disconnected once now passes 120.0
                // s.
                if (now - entry.Value > AuthenticateWithinSeconds)
                {
                    _expired.Add(entry.Key);
                    entry.Key.Disconnect(immediately: true);
                }
            }

            foreach (NetworkConnection connection in _expired)
            {
                _pending.Remove(connection);
            }
        }

        private async void OnTicketBroadcast(NetworkConnection connection, TicketBroadcast message, Channel channel)
        {
            // A ticket from an already authenticated connection is a protocol breach and ends it.
            if (connection.IsAuthenticated)
            {
                connection.Disconnect(immediately: true);
                return;
            }

            // The service client is created on first use.
            _api ??= new GameServerApi(ServerConfig.Instance.AccountServiceUrl, ServerConfig.Instance.ServerKey);

            ApiResult<CharacterData> result = await _api.RedeemAsync(message.Ticket);

            // The redeem is awaited, so the connection may have closed meanwhile; nothing is sent
            // to it then.
            if (!connection.IsActive)
            {
                return;
            }

            string failure = null;

            if (!result.Ok)
            {
                // "network" separates an unreachable account service from a rejected ticket so the
                // player sees the right reason.
                failure = result.ErrorCode == "network" ? "Hesap servisine ulaşılamadı." : "Giriş bileti geçersiz.";
            }

            bool passed = failure == null;

            if (passed)
            {
                CharacterData data = result.Value;

                // One body per character: the spawn callback is where the duplicate is caught, but
                // by then nothing can be cancelled. So a player still in the world from an earlier
                // session (network drop, ghost during the dead window) is removed here, first, and
                // the new connection below then spawns into the empty slot.
                PlayerIdentity existing = PlayerIdentity.ServerFind(data.Id);
                if (existing != null)
                {
                    // Live state of the old body is merged into the fetched data before it is
                    // removed.
                    Valberex.Server.CharacterPersistence.ApplyLiveState(existing, data);

                    if (existing.Owner.IsValid)
                    {
                        NetworkManager.ServerManager.Broadcast(
                            existing.Owner,
                            new AuthResultBroadcast { Passed = false, Reason = "Bu karaktere başka bir yerden giriş yapıldı." },
                            requireAuthentication: false);
                        // Not immediate, so the broadcast explaining the kick can still reach the
                        // old client.
                        existing.Owner.Disconnect(immediately: false);
                    }
                    else
                    {
                        existing.NetworkObject.Despawn();
                    }
                }

                // The character is handed to the spawn step through CustomData.
                connection.CustomData = data;
            }

            // The result rides a broadcast (decoupled from the handshake), so a failed login can tell
            // the player WHY before the disconnect; the broadcast also goes out before OnConnectionAuth
            // on the client side, so the reason is already there when Disconnected is reported.
            NetworkManager.ServerManager.Broadcast(
                connection,
                new AuthResultBroadcast { Passed = passed, Reason = failure ?? "" },
                requireAuthentication: false);

            if (!passed)
            {
                // Half a second lets the reason broadcast arrive before the failed result triggers
                // the disconnect.
                await System.Threading.Tasks.Task.Delay(500);
                if (!connection.IsActive)
                {
                    return;
                }
            }

            OnAuthenticationResult?.Invoke(connection, passed);
        }

        private void OnAuthResultBroadcast(AuthResultBroadcast message, Channel channel)
        {
            if (!message.Passed)
            {
                GameSession.LastError = message.Reason;
            }
        }
    }
}
