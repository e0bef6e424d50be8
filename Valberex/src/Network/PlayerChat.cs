/*
 * Carries a player's chat line from the owning client to the server and out to each listener. Send
 * parses the input on the client and calls ServerSend. ServerSend cleans the text and checks it
 * against the player guard, GM commands, mutes and a per-player rate limiter. It then either
 * resolves a whisper target by name or asks Recipients for the channel's audience. Each listener
 * gets the line through TargetReceive on its own connection, which raises the static
 * ClientReceived event on that client.
 */
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using Valberex.Core;
using Valberex.Server;

namespace Valberex.Network
{
    /// <summary>
    /// Player chat dispatch — the server resolves every channel's audience
    /// (party roster, clan, nation, local zone) and routes each
    /// message through the recipient's own connection. A client never picks
    /// who hears what; it only names the channel. Whispers resolve one player
    /// by display name.
    /// </summary>
    [RequireComponent(typeof(PlayerIdentity), typeof(PlayerStats))]
    public sealed class PlayerChat : NetworkBehaviour
    {
        /// <summary>Delivered chat line: channel, sender line, text.</summary>
        public static event System.Action<ChatChannel, string, string> ClientReceived;

        private PlayerIdentity _identity;
        private PlayerStats _stats;
        /// <summary>
        /// Per-player limiter checked with server time; only lines that pass the guard, cleaning,
        /// GM and mute checks spend a token.
        /// </summary>
        private readonly TokenBucket _limiter = new(5, 1f);

        public override void Awake()
        {
            base.Awake();
            _identity = GetComponent<PlayerIdentity>();
            _stats = GetComponent<PlayerStats>();
        }

        /// <summary>Client side: parse what the player typed and ask the server.</summary>
        public void Send(string input)
        {
            var command = ChatRules.Parse(input);
            if (!command.IsValid)
            {
                return;
            }
            // A null target becomes an empty string before the RPC; the server reads it only for
            // whispers.
            ServerSend((byte)command.Channel, command.Target ?? "", command.Text);
        }

        [ServerRpc]
        private void ServerSend(byte channelValue, string target, string text)
        {
            if (!PlayerGuard.Allow(this))
            {
                return;
            }
            text = ChatRules.Clean(text);
            // Any channel byte above Clan is dropped, as is text that cleaning leaves empty.
            if (string.IsNullOrEmpty(text) || channelValue > (byte)ChatChannel.Clan)
            {
                return;
            }
            // A GM's slash command is run instead of said; a muted player's line goes nowhere.
            if (GmCommands.TryRun(_identity, text)) return;
            if (GmCommands.IsMuted(_identity.CharacterId)) return;
            if (!_limiter.TryConsume(Time.timeAsDouble))
            {
                _stats.ServerMessage("Çok hızlı yazıyorsun.");
                return;
            }

            var channel = (ChatChannel)channelValue;
            var sender = _identity.DisplayName;

            if (channel == ChatChannel.Whisper)
            {
                // The name match ignores case and takes the first hit, so if two players share a
                // name only one of them receives the whisper.
                var targetChat = PlayerIdentity.ServerPlayers
                    .FirstOrDefault(p => string.Equals(p.DisplayName, target, System.StringComparison.OrdinalIgnoreCase))
                    ?.GetComponent<PlayerChat>();
                if (targetChat == null)
                {
                    _stats.ServerMessage($"{target} çevrimiçi değil.");
                    return;
                }
                // The target gets the line only if it has a live owner connection. The sender's
                // echo shows the target's stored name, not what was typed, and is skipped on a
                // self-whisper so the line arrives once.
                if (targetChat.Owner.IsValid) targetChat.TargetReceive(targetChat.Owner, channelValue, sender, text);
                if (targetChat != this)
                {
                    TargetReceive(Owner, channelValue, $"→ {targetChat._identity.DisplayName}", text);
                }
                return;
            }

            // Bots have no owner connection to deliver to.
            foreach (var recipient in Recipients(channel).Where(r => r.Owner.IsValid))
            {
                recipient.TargetReceive(recipient.Owner, channelValue, sender, text);
            }
        }

        /// <summary>
        /// The switch runs at once, so the not-in-party or not-in-clan notices go out as soon as
        /// ServerSend calls this. The returned queries are only evaluated inside its foreach. The
        /// nation and zone audiences include the sender.
        /// </summary>
        private IEnumerable<PlayerChat> Recipients(ChatChannel channel)
        {
            switch (channel)
            {
                case ChatChannel.Party:
                    var party = GetComponent<PlayerParty>();
                    // A roster of fewer than two counts as no party; a one-member roster gets the
                    // notice and delivers nothing.
                    if (party == null || party.ServerMembers.Count < 2)
                    {
                        _stats.ServerMessage("Bir partide değilsin.");
                        return Enumerable.Empty<PlayerChat>();
                    }
                    return party.ServerMembers.Where(m => m != null).Select(m => m.GetComponent<PlayerChat>());
                case ChatChannel.Clan:
                    var clan = GetComponent<PlayerClan>();
                    // A clan id of 0 is treated as no clan.
                    if (clan == null || clan.ServerClanId == 0)
                    {
                        _stats.ServerMessage("Bir klanda değilsin.");
                        return Enumerable.Empty<PlayerChat>();
                    }
                    return PlayerClan.OnlineMembers(clan.ServerClanId).Select(m => m.GetComponent<PlayerChat>());
                case ChatChannel.Alliance:
                    return PlayerIdentity.ServerPlayers
                        .Where(p => p.Nation == _identity.Nation)
                        .Select(p => p.GetComponent<PlayerChat>());
                default:
                    // Covers every channel not listed above. Each player's zone is looked up from
                    // their current position on every message and compared with the sender's.
                    var zone = Zone.At(transform.position);
                    return PlayerIdentity.ServerPlayers
                        .Where(p => Zone.At(p.transform.position) == zone)
                        .Select(p => p.GetComponent<PlayerChat>());
            }
        }

        [TargetRpc]
        private void TargetReceive(NetworkConnection connection, byte channel, string sender, string text)
        {
            // Runs on the receiving client; with no subscribers the line is simply dropped.
            ClientReceived?.Invoke((ChatChannel)channel, sender, text);
        }
    }
}
