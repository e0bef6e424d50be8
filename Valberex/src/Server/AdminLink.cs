/*
 * Polls the account service every few seconds while the FishNet server is running, refreshes live
 * tuning on a slower timer, and applies each pending GM command to the matching character on this
 * server. Update gates each poll on a timer and a busy flag, Poll makes the network calls, and
 * Apply turns one command into calls on the player's identity and stats components. The service
 * client is built on first use from ServerConfig, so ServerConfig.Instance must exist before the
 * first poll.
 */
using FishNet;
using UnityEngine;
using Valberex.Core;
using Valberex.Services;
using Valberex.Shared;

namespace Valberex.Server
{
    /// <summary>
    /// Oyun sunucusunun GM bağlantısı: hesap servisinden ayarları ve GM
    /// komutlarını yoklar, komutları (isim, GM bayrağı, düzey, altın, eşya,
    /// duyuru, oyundan atma) oyundaki karaktere uygular ve sonucu bildirir.
    /// </summary>
    public sealed class AdminLink : MonoBehaviour
    {
        const float PollInterval = 3f;
        GameServerApi _api;

        GameServerApi Api =>
            _api ??= new GameServerApi(ServerConfig.Instance.AccountServiceUrl, ServerConfig.Instance.ServerKey);

        float _nextPoll;
        /// <summary>
        /// True while an async Poll is in flight; Update skips while it is set, so polls never
        /// overlap even when a request outlasts PollInterval.
        /// </summary>
        bool _busy;
        float _nextConfig;
        const float ConfigInterval = 30f;

        void Update()
        {
            if (_busy || Time.unscaledTime < _nextPoll ||
                InstanceFinder.ServerManager == null || !InstanceFinder.ServerManager.Started)
                return;
            // The next poll time is set before Poll starts, so a failing or slow poll still waits
            // a full interval before the next one.
            _nextPoll = Time.unscaledTime + PollInterval;
            Poll();
        }

        async void Poll()
        {
            _busy = true;
            try
            {
                if (Time.unscaledTime >= _nextConfig)
                {
                    // The deadline moves forward before the request, so a failed config fetch is
                    // not retried until the next 30-second window.
                    _nextConfig = Time.unscaledTime + ConfigInterval;
                    var tuning = await Api.ConfigAsync();
                    if (tuning.Ok && tuning.Value != null)
                        LiveConfig.Apply(tuning.Value);
                }

                var cmds = await Api.AdminCommandsAsync();
                if (!cmds.Ok || cmds.Value == null) return;
                foreach (var command in cmds.Value)
                {
                    // Commands are applied and acknowledged one at a time, in the order the
                    // service returned them, each with its own success flag.
                    bool ok = Apply(command);
                    await Api.AdminCommandDoneAsync(command.Id, ok);
                }
            }
            finally
            {
                _busy = false;
            }
        }

        static bool Apply(AdminCommandDto command)
        {
            var player = Network.PlayerIdentity.ServerFind(command.CharacterId);
            // A character that ServerFind cannot locate is reported back as failed.
            if (player == null) return false;
            var stats = player.GetComponent<Network.PlayerStats>();

            switch (command.Kind)
            {
                // edit leaves the switch and falls through to the field updates below; every other
                // kind returns inside the switch.
                case "edit":
                    break;
                case "give": return GmCommands.Give(player, command.ItemId, command.Count, command.Plus);
                case "say":
                    stats.ServerWorldMessage(Data.Loc.Fmt("[GM] {0}", command.Text));
                    return true;
                case "kick":
                    stats.ServerMessage(Data.Loc.Fmt("Bir GM seni oyundan çıkardı."));
                    if (player.Owner.IsValid) player.Owner.Disconnect(false);
                    return true;
                // Unrecognised kinds are acknowledged as successful without doing anything.
                default:
                    return true;
            }

            // Each field is optional: an empty name or a null flag, level or gold leaves that
            // value unchanged, so one edit can change any subset.
            if (!string.IsNullOrEmpty(command.Name))
                player.ServerRename(command.Name);
            if (command.IsGm != null)
                player.ServerSetGm(command.IsGm.Value);
            if (command.Level != null)
                stats.ServerSetLevel(command.Level.Value);
            if (command.Gold != null)
                stats.ServerSetGold(command.Gold.Value);
            stats.ServerMessage(Data.Loc.Fmt("Bir GM karakterini güncelledi."));
            return true;
        }
    }
}
