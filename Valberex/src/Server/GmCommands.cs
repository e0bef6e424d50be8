/*
 * Handles slash commands from game-master characters on the server. TryRun parses the text through
 * GmRules, dispatches on the verb and replies to the GM through their PlayerStats messages. Target
 * players are found by display name among online players, ignoring case, and moves go through
 * PlayerTravel. Mutes live only in a static dictionary keyed by character id and measured in
 * Time.time, so they do not survive a restart. Give is public and can be called outside the
 * command switch.
 */
using System.Collections.Generic;
using System.Linq;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;
using FishNet.Connection;
using FishNet.Managing.Server;
using UnityEngine;
using UnityEngine.AI;

namespace Valberex.Server
{
    /// <summary>
    /// Game master slash commands, run on the server and only for characters flagged as GM.
    /// </summary>
    public static class GmCommands
    {
        /// <summary>Server-side mutes, in memory.</summary>
        private static readonly Dictionary<long, float> MutedUntil = new();

        public static bool IsMuted(long characterId)
        {
            return MutedUntil.TryGetValue(characterId, out float until) && Time.time < until;
        }

        /// <summary>Handles one slash command; false means it is not ours (normal chat relays).</summary>
        public static bool TryRun(PlayerIdentity gm, string text)
        {
            // A null identity, a non-GM or unparsable text returns false so the text is handled as
            // ordinary chat; an unknown verb also returns false through default.
            if (gm == null || !gm.IsGm || !GmRules.TryParse(text, out string verb, out string[] args))
            {
                return false;
            }

            var stats = gm.GetComponent<PlayerStats>();
            switch (verb)
            {
                case "yardim":
                case "gm":
                    stats.ServerMessage(Loc.Fmt("GM: /git isim · /git x z · /cagir isim · /esya id adet +artı · /altin miktar · /seviye n · /can · /gizlen · /at isim · /sustur isim dk · /konus isim · /duyuru metin"));
                    break;
                case "git":
                    // Two numeric arguments are read as x and z; otherwise the first argument is
                    // taken as a player name. The GM's current height is only the starting point
                    // for Ground.
                    if (args.Length >= 2 && float.TryParse(args[0], out float x) && float.TryParse(args[1], out float z))
                    {
                        Teleport(gm, Ground(new Vector3(x, gm.transform.position.y, z)));
                    }
                    else if (Find(gm, args, out var target))
                    {
                        // Arriving one unit to the side keeps the GM from landing exactly on the
                        // target.
                        Teleport(gm, target.transform.position + Vector3.right);
                    }
                    break;
                case "cagir":
                    if (Find(gm, args, out var subject))
                    {
                        Teleport(subject, gm.transform.position + Vector3.right);
                        subject.GetComponent<PlayerStats>().ServerMessage(Loc.Fmt("Bir GM seni yanına çağırdı."));
                    }
                    break;
                case "esya":
                    if (args.Length < 1 || !GmRules.TryInt(args[0], out var itemId))
                    {
                        stats.ServerMessage(Loc.Fmt("Kullanım: /esya id adet +artı"));
                        break;
                    }

                    // A missing or unreadable count defaults to 1 and plus to 0; Give checks the
                    // ranges.
                    int count = args.Length > 1 && GmRules.TryInt(args[1], out var c) ? c : 1;
                    int plus = args.Length > 2 && GmRules.TryInt(args[2], out var p) ? p : 0;
                    if (!Give(gm, itemId, count, plus))
                    {
                        stats.ServerMessage(Loc.Fmt("Eşya verilemedi (id, adet ya da çanta)."));
                    }
                    break;
                case "altin":
                    // Only positive amounts are added; anything else is ignored without a reply.
                    if (args.Length > 0 && long.TryParse(args[0], out long gold) && gold > 0)
                    {
                        stats.ServerAddGold(gold);
                    }
                    break;
                case "seviye":
                    if (args.Length > 0 && GmRules.TryInt(args[0], out var level))
                    {
                        stats.ServerSetLevel(level);
                    }
                    break;
                case "can":
                    gm.GetComponent<Health>().ServerRestoreFull();
                    stats.ServerRestoreMana();
                    break;
                case "gizlen":
                    var health = gm.GetComponent<Health>();
                    health.ServerSetGmHidden(!health.IsGmHidden);
                    stats.ServerMessage(health.IsGmHidden ? Loc.Fmt("Gizlisin: kimse seni görmüyor, canavarlar saldırmıyor.") : Loc.Fmt("Artık görünüyorsun."));
                    break;
                case "at":
                    // A GM cannot kick themselves. The notice is sent before the disconnect, and
                    // Disconnect is only called on a valid connection.
                    if (Find(gm, args, out var kicked) && kicked != gm)
                    {
                        kicked.GetComponent<PlayerStats>().ServerMessage(Loc.Fmt("Bir GM seni oyundan çıkardı."));
                        if (kicked.Owner.IsValid)
                        {
                            kicked.Owner.Disconnect(false);
                        }

                        stats.ServerMessage(Loc.Fmt("{0} oyundan çıkarıldı.", kicked.DisplayName));
                    }
                    break;
                case "sustur":
                    if (Find(gm, args, out var muted))
                    {
                        // Minutes are clamped to 1..1440 and default to 10; for example, "5000"
                        // mutes for 1440 minutes, 86,400 seconds from now.
                        int minutes = args.Length > 1 && GmRules.TryInt(args[1], out var m) ? Mathf.Clamp(m, 1, 1440) : 10;
                        MutedUntil[muted.CharacterId] = Time.time + minutes * 60f;
                        muted.GetComponent<PlayerStats>().ServerMessage(Loc.Fmt("Bir GM seni {0} dakika susturdu.", minutes));
                        stats.ServerMessage(Loc.Fmt("{0} {1} dakika susturuldu.", muted.DisplayName, minutes));
                    }
                    break;
                case "konus":
                    if (Find(gm, args, out var free))
                    {
                        MutedUntil.Remove(free.CharacterId);
                        stats.ServerMessage(Loc.Fmt("{0} artık konuşabilir.", free.DisplayName));
                    }
                    break;
                case "duyuru":
                    if (args.Length > 0)
                    {
                        PlayerStats.ServerAnnounceAll(Loc.Fmt("[GM] {0}", string.Join(" ", args)));
                    }
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>Puts an item into the player's bag; the upgrade level only applies to equipment.</summary>
        public static bool Give(PlayerIdentity player, int itemId, int count, int plus)
        {
            var def = ItemCatalog.Instance.Get(itemId);
            // Rejects an unknown id, a count outside 1..9999 and a plus outside 0..MaxPlus.
            if (def == null || count < 1 || count > 9999 || plus < 0 || plus > UpgradeRules.MaxPlus)
            {
                return false;
            }

            // A plus on non-equipment is dropped instead of refusing the item.
            if (plus > 0 && !def.IsEquipment)
            {
                plus = 0;
            }

            var inventory = player.GetComponent<PlayerInventory>();
            // Artılı eşya yığılmaz (her biri kendi instance'ı); sıradan olanı tek slot.
            int pieces = plus > 0 ? count : 1;
            for (int i = 0; i < pieces; i++)
            {
                // A positive return is taken as the part that did not fit, and adding stops with a
                // failure. Example: count 3 with plus 5 adds three stacks of 1; count 3 with plus
                // 0 adds one stack of 3.
                if (inventory.ServerTryAddStack(new ItemStack(itemId, plus > 0 ? 1 : count, plus)) > 0)
                {
                    return false;
                }
            }

            player.GetComponent<PlayerStats>().ServerMessage(Loc.Fmt("{0} ×{1} çantana eklendi.", def.DisplayName, count));
            return true;
        }

        private static bool Find(PlayerIdentity gm, string[] args, out PlayerIdentity found)
        {
            found = null;
            if (args.Length == 0)
            {
                gm.GetComponent<PlayerStats>().ServerMessage(Loc.Fmt("Bir oyuncu adı yaz."));
                return false;
            }

            // The first online player whose display name matches, ignoring case; the GM is told in
            // every failure case.
            found = PlayerIdentity.ServerPlayers.FirstOrDefault(p => string.Equals(p.DisplayName, args[0], System.StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                gm.GetComponent<PlayerStats>().ServerMessage(Loc.Fmt("{0} çevrimiçi değil.", args[0]));
            }

            return found != null;
        }

        private static void Teleport(PlayerIdentity player, Vector3 to)
        {
            player.GetComponent<PlayerTravel>().ServerTeleport(to);
        }

        /// <summary>Raycast down from the sky, snapped to the navmesh.</summary>
        private static Vector3 Ground(Vector3 point)
        {
            // The ray starts at height 2000 and runs 4000 units, down to -2000. Without a hit, the
            // point is kept; it is then snapped to the navmesh within 30 units, and if that also
            // fails, the unsnapped point is returned.
            if (Physics.Raycast(new Vector3(point.x, 2000f, point.z), Vector3.down, out var hit, 4000f))
            {
                point = hit.point;
            }

            if (NavMesh.SamplePosition(point, out var onMesh, 30f, NavMesh.AllAreas))
            {
                point = onMesh.position;
            }

            return point;
        }
    }
}
