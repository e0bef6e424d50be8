// Social jobs through the example's world: party, clan (account service), chat with the GM's
// slash commands, trade, stall and friends.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Valberex.Core;
using Valberex.Data;
using Valberex.Example;
using Valberex.Network;
using Valberex.Shared;
using Xunit;

namespace Valberex.Tests
{
    /// <summary>
    /// Tests for parties, clans, chat, GM slash commands, trades, stalls and friend lists, run
    /// against one shared world fixture. The constructor hooks static client events that every
    /// logged-in player raises, so all players' messages, chat lines and invites land in shared
    /// lists. Each test first calls Only to log in its cast and clear those lists, then calls
    /// server methods and asserts on the lists and on client-side state. Calls that go through the
    /// account service answer in later frames, so they go through Await. Being in the "World" xUnit
    /// collection keeps these tests from running in parallel with other users of the fixture.
    /// </summary>
    [Collection("World")]
    public sealed class GameSocialTests : IDisposable
    {
        /// <summary>
        /// Shared world: logins, frame stepping and the network manager all go through it, and
        /// state such as clans and friend lists carries over between tests.
        /// </summary>
        readonly WorldFixture _w;
        /// <summary>
        /// Text of every player's client message, translated to Turkish, in arrival order; several
        /// tests compare exact sequences against it.
        /// </summary>
        readonly List<string> _said = new List<string>();
        /// <summary>
        /// Worldwide announcements, one entry per receiving client; Only does not clear this list.
        /// </summary>
        readonly List<string> _announced = new List<string>();
        /// <summary>
        /// One entry per client that received a chat line, so one line heard by three players gives
        /// three entries.
        /// </summary>
        readonly List<(ChatChannel Channel, string Sender, string Text)> _chat = new List<(ChatChannel, string, string)>();
        /// <summary>
        /// Party and trade invites store the inviter's name, while clan invites store
        /// "inviter/clan"; all three share this list.
        /// </summary>
        readonly List<string> _invites = new List<string>();

        /// <summary>
        /// The events are static, so these subscriptions see every player's client; Dispose must
        /// remove each one, or handlers from earlier test instances would keep adding to stale
        /// lists.
        /// </summary>
        public GameSocialTests(WorldFixture world)
        {
            _w = world;
            PlayerStats.ClientMessage += OnMessage;
            PlayerStats.ClientWorldMessage += OnAnnounced;
            PlayerChat.ClientReceived += OnChat;
            PlayerParty.ClientInvited += OnInvite;
            PlayerClan.ClientInvited += OnClanInvite;
            PlayerTrade.ClientInvited += OnInvite;
        }

        public void Dispose()
        {
            PlayerStats.ClientMessage -= OnMessage;
            PlayerStats.ClientWorldMessage -= OnAnnounced;
            PlayerChat.ClientReceived -= OnChat;
            PlayerParty.ClientInvited -= OnInvite;
            PlayerClan.ClientInvited -= OnClanInvite;
            PlayerTrade.ClientInvited -= OnInvite;
        }

        /// <summary>
        /// Messages arrive as localizable text, and Loc.T turns them into Turkish, so assertions
        /// compare against the Turkish strings.
        /// </summary>
        void OnMessage(string text) => _said.Add(Loc.T(Language.Turkish, text));
        void OnAnnounced(string text) => _announced.Add(Loc.T(Language.Turkish, text));
        void OnChat(ChatChannel channel, string sender, string text) => _chat.Add((channel, sender, text));
        void OnInvite(string inviter) => _invites.Add(inviter);
        void OnClanInvite(string inviter, string clan) => _invites.Add(inviter + "/" + clan);

        /// <summary>Logs these characters in at the town square, alive, and closes every other player's connection.</summary>
        PlayerIdentity[] Only(params string[] names)
        {
            // Logging in returns each character's server-side body, in the order the names were
            // given, and callers index the result in that order.
            var bodies = names.Select(n => _w.Login(n)).ToArray();
            // ToList takes a snapshot, so disconnecting inside the loop does not change the
            // collection being enumerated; only connections owned by the requested bodies stay
            // open.
            foreach (var c in _w.World.Network.ClientManager.Connections.ToList())
                if (bodies.All(b => b.Owner != c)) c.Disconnect(true);
            for (int i = 0; i < bodies.Length; i++)
            {
                // Bodies stand two units apart along x at z = -8, so four players sit at x = 0, 2,
                // 4 and 6: close enough to trade and inside the town's safe zone.
                Place(bodies[i], 2 * i, -8);
                bodies[i].GetComponent<Health>().ServerRestoreFull();
            }
            // One frame lets the teleports and heals settle; the capture lists are then cleared so
            // that only messages caused by the test body are asserted.
            _w.Run(1);
            _said.Clear();
            _chat.Clear();
            _invites.Clear();
            return bodies;
        }

        /// <summary>
        /// Teleports onto the ground plane (y = 0), so position assertions can compare whole
        /// vectors.
        /// </summary>
        static void Place(PlayerIdentity p, float x, float z) => p.GetComponent<PlayerTravel>().ServerTeleport(new Vector3(x, 0, z));

        /// <summary>Runs a call that awaits the account service inside a frame, then frames until it is answered.</summary>
        void Await(Action call, Func<bool> answered)
        {
            // The call runs inside a world frame, and frames are then stepped until the given
            // condition is true; if it never is, RunUntil returns false and the assertion fails
            // with the given message.
            World.InFrame(call);
            Assert.True(_w.RunUntil(answered), "the account service call did not come back");
        }

        /// <summary>
        /// Clears the chat capture, sends one line as that player, and returns a copy of every
        /// client copy it produced; an empty result means nobody heard it.
        /// </summary>
        List<(ChatChannel, string, string)> Said(PlayerIdentity p, string input)
        {
            _chat.Clear();
            p.GetComponent<PlayerChat>().Send(input);
            return _chat.ToList();
        }

        // ----- party -----

        [Fact]
        public void Party_invite_refuse_accept_and_leave_keep_each_members_roster()
        {
            // Each test calls Only first, so the three characters start alive, in town and with
            // empty capture lists, whatever earlier tests did.
            var b = Only("Arda", "Selin", "Tuna");
            var (arda, selin, tuna) = (b[0], b[1], b[2]);
            var party = arda.GetComponent<PlayerParty>();

            // The first invite to the third character is refused, which sends the leader the
            // refusal message; a later invite to the same character still works.
            party.ServerInvite(tuna.NetworkObject);
            tuna.GetComponent<PlayerParty>().ServerRespond(false);
            party.ServerInvite(selin.NetworkObject);
            selin.GetComponent<PlayerParty>().ServerRespond(true);
            party.ServerInvite(tuna.NetworkObject);
            tuna.GetComponent<PlayerParty>().ServerRespond(true);

            // Three invites were actually delivered, all from the leader: the refused one and the
            // two that were accepted.
            Assert.Equal(new[] { "Arda", "Arda", "Arda" }, _invites);
            Assert.Contains("Tuna davetini reddetti.", _said);
            int[] all = { arda.ObjectId, selin.ObjectId, tuna.ObjectId };
            foreach (var p in new[] { arda, selin, tuna })
            {
                // Every member's client holds the same roster, ordered leader first and then by
                // joining order, and points at the leader's object id.
                Assert.Equal(all, p.GetComponent<PlayerParty>().ClientMemberIds);
                Assert.Equal(arda.ObjectId, p.GetComponent<PlayerParty>().ClientLeaderId);
            }

            selin.GetComponent<PlayerParty>().ServerLeave();
            // A player who leaves gets an empty roster and a leader id of -1, while the others
            // keep a two-member roster.
            Assert.Empty(selin.GetComponent<PlayerParty>().ClientMemberIds);
            Assert.Equal(-1, selin.GetComponent<PlayerParty>().ClientLeaderId);
            Assert.Equal(new[] { arda.ObjectId, tuna.ObjectId }, tuna.GetComponent<PlayerParty>().ClientMemberIds);
            Assert.Contains("Selin partiden ayrıldı.", _said);

            tuna.GetComponent<PlayerParty>().ServerLeave();
            // When the second member leaves, a party of one is dissolved, so the leader's roster
            // empties as well.
            Assert.Empty(party.ClientMemberIds);
            Assert.Contains("Parti dağıldı.", _said);
        }

        [Fact]
        public void Party_invites_are_refused_across_nations_from_plain_members_to_members_and_once_expired()
        {
            var b = Only("Arda", "Selin", "Tuna", "Kerem");
            var (arda, selin, tuna, kerem) = (b[0], b[1], b[2], b[3]);
            var party = arda.GetComponent<PlayerParty>();

            // The fourth character belongs to another alliance, so this invite is refused at once
            // and never reaches their client.
            party.ServerInvite(kerem.NetworkObject);
            party.ServerInvite(tuna.NetworkObject);
            // Runs enough frames to cover the invite lifetime plus two more, so the pending invite
            // has expired before it is answered.
            _w.Run((int)(PlayerParty.InviteSeconds / World.FrameSeconds) + 2);
            // This accept comes too late and has no effect, which is why this character's roster
            // stays empty.
            tuna.GetComponent<PlayerParty>().ServerRespond(true);
            party.ServerInvite(selin.NetworkObject);
            selin.GetComponent<PlayerParty>().ServerRespond(true);
            // A plain member may not invite, and the leader's invite to a character who is already
            // in a party is also refused.
            selin.GetComponent<PlayerParty>().ServerInvite(tuna.NetworkObject);
            tuna.GetComponent<PlayerParty>().ServerInvite(selin.NetworkObject);

            // Only two invites went out: the one that expired and the one that was accepted.
            Assert.Equal(new[] { "Arda", "Arda" }, _invites);
            Assert.Contains("Sadece kendi alliance'ından oyuncuları davet edebilirsin.", _said);
            Assert.Contains("Sadece parti lideri davet edebilir.", _said);
            Assert.Contains("Selin zaten bir partide.", _said);
            Assert.Empty(tuna.GetComponent<PlayerParty>().ClientMemberIds);
            Assert.Equal(2, party.ClientMemberIds.Count);
        }

        // ----- clan -----

        /// <summary>Takes the character out of any clan an earlier test left it in.</summary>
        void Clanless(PlayerIdentity p)
        {
            var clan = p.GetComponent<PlayerClan>();
            // Clan membership lives in the account service and outlives a test, so leaving also
            // has to be awaited until the clan id reads 0.
            if (clan.ServerClanId != 0) Await(clan.ServerLeave, () => clan.ServerClanId == 0);
        }

        [Fact]
        public void Clan_created_through_the_account_service_takes_members_kicks_them_and_is_left()
        {
            var b = Only("Selin", "Gozcu", "Arda");
            var (selin, gozcu) = (b[0], b[1]);
            Clanless(selin);
            Clanless(gozcu);
            var (sc, gc) = (selin.GetComponent<PlayerClan>(), gozcu.GetComponent<PlayerClan>());
            selin.GetComponent<PlayerStats>().ServerSetGold(1000);

            // Creation completes only when the account service answers, so the test waits until a
            // clan id is assigned.
            Await(() => sc.ServerCreate("Yildiz"), () => sc.ServerClanId != 0);
            Assert.Equal((700L, "Yildiz", "Yildiz", selin.CharacterId),
                (selin.GetComponent<PlayerStats>().Gold, sc.ClanName, sc.ClientRoster.Name, sc.ClientRoster.LeaderCharacterId));
            sc.ServerInvite(gozcu.NetworkObject);
            Assert.Equal(new[] { "Selin/Yildiz" }, _invites);
            Await(() => gc.ServerRespond(true), () => gc.ServerClanId == sc.ServerClanId);
            foreach (var c in new[] { sc, gc })
            {
                Assert.Equal(new[] { selin.CharacterId, gozcu.CharacterId }, c.ClientRoster.Members.Select(m => m.CharacterId));
                // ClientOnline carries character ids in no fixed order, so it is sorted before the
                // comparison.
                Assert.Equal(new[] { selin.CharacterId, gozcu.CharacterId }, c.ClientOnline.OrderBy(id => id));
            }
            // A "/c" line reaches both clan members, giving two copies on the Clan channel with
            // the prefix removed.
            Assert.Equal(2, Said(gozcu, "/c klan toplantısı").Count(l => l == (ChatChannel.Clan, "Gozcu", "klan toplantısı")));
            // Logging in again gives a new body, and its clan roster and online state are loaded
            // again from the clan's stored data.
            gozcu = _w.Login("Gozcu");
            gc = gozcu.GetComponent<PlayerClan>();
            Assert.Equal(("Yildiz", 2), (gc.ClientRoster.Name, gc.ClientRoster.Members.Count));
            Assert.Contains(gozcu.CharacterId, gc.ClientOnline);

            // The kick is applied by the account service; the kicked client loses its roster and
            // clan name, and the leader's roster drops to one member.
            Await(() => sc.ServerKick(gozcu.CharacterId), () => gc.ServerClanId == 0);
            Assert.Null(gc.ClientRoster);
            Assert.Equal("", gc.ClanName);
            Assert.Single(sc.ClientRoster.Members);
            Await(sc.ServerLeave, () => sc.ServerClanId == 0);
            Assert.Null(sc.ClientRoster);
            // Filtering on "lan" keeps only clan messages. "Gozcu klana katıldı." appears twice
            // because both members' clients receive it.
            Assert.Equal(new[] { "Yildiz klanı kuruldu!", "Gozcu klana davet edildi.", "Gozcu klana katıldı.", "Gozcu klana katıldı.", "Klandan atıldın.",
                "Gozcu klandan atıldı.", "Klandan ayrıldın." }, _said.Where(t => t.Contains("lan")));
        }

        [Fact]
        public void Clan_refuses_a_low_level_a_poor_founder_a_bad_or_taken_name_and_a_plain_members_invite_or_kick()
        {
            var b = Only("Gozcu", "Selin", "Arda", "Kerem");
            var (gozcu, selin, arda, kerem) = (b[0], b[1], b[2], b[3]);
            Clanless(gozcu);
            Clanless(selin);
            var (gc, sc, ss) = (gozcu.GetComponent<PlayerClan>(), selin.GetComponent<PlayerClan>(), selin.GetComponent<PlayerStats>());
            int level = ss.Level;
            // Level 4 is one below the founding minimum, so this attempt is refused at once
            // without any account service call; the real level is restored afterwards.
            ss.ServerSetLevel(4);
            sc.ServerCreate("Deneme");
            ss.ServerSetLevel(level);
            // 299 gold is one short of the 300-gold price, so this attempt is also refused at
            // once.
            ss.ServerSetGold(299);
            sc.ServerCreate("Deneme");
            ss.ServerSetGold(5000);
            // A name starting with a digit fails the name rule before the account service is
            // asked.
            sc.ServerCreate("9lu");
            long gold = gozcu.GetComponent<PlayerStats>().Gold;
            // The name "safak" is taken in the account service, so the refusal only arrives a few
            // frames later; the test waits for that message and then checks that no clan was
            // created and no gold was charged.
            Await(() => gc.ServerCreate("safak"), () => _said.Contains("Bu klan adı alınmış."));
            Assert.Equal((0L, gold), (gc.ServerClanId, gozcu.GetComponent<PlayerStats>().Gold));

            Await(() => gc.ServerCreate("Ayyildiz"), () => gc.ServerClanId != 0);
            // The fourth character is in another alliance, so this invite is refused; the next one
            // is declined by Selin and then sent again.
            gc.ServerInvite(kerem.NetworkObject);
            gc.ServerInvite(selin.NetworkObject);
            sc.ServerRespond(false);
            gc.ServerInvite(selin.NetworkObject);
            Await(() => sc.ServerRespond(true), () => sc.ServerClanId == gc.ServerClanId);
            // After joining, Selin is a plain member, so both her invite and her kick are refused;
            // the two frames give any stray account service call time to land before the clan ids
            // are compared.
            sc.ServerInvite(arda.NetworkObject);
            sc.ServerKick(gozcu.CharacterId);
            _w.Run(2);
            Assert.Equal(gc.ServerClanId, sc.ServerClanId);
            Await(gc.ServerLeave, () => gc.ServerClanId == 0);
            Await(sc.ServerLeave, () => sc.ServerClanId == 0);

            // The three refusals that need no account service call come first, in the order they
            // were attempted.
            Assert.Equal(new[] { "Klan kurmak için seviye 5 gerekli.", "Klan kurmak 300 altın gerektirir.",
                "Klan adı 3-16 harf/rakam olmalı ve harfle başlamalı." }, _said.Take(3));
            Assert.Contains("Sadece kendi alliance'ından oyuncuları davet edebilirsin.", _said);
            Assert.Contains("Selin klan davetini reddetti.", _said);
            Assert.Contains("Sadece klan lideri davet edebilir.", _said);
            Assert.Contains("Sadece klan lideri üye atabilir.", _said);
        }

        // ----- chat -----

        [Fact]
        public void Chat_lines_reach_the_zone_the_alliance_the_party_and_the_whispered_player()
        {
            var b = Only("Arda", "Selin", "Tuna", "Kerem");
            // Waits until bots are present in town, so the chat counts that follow are taken with
            // them already there.
            Assert.True(_w.RunUntil(() => PlayerIdentity.ServerPlayers.Any(p => p.IsBot)), "escorts stand by in town");
            var (arda, selin, tuna, kerem) = (b[0], b[1], b[2], b[3]);
            arda.GetComponent<PlayerParty>().ServerInvite(selin.NetworkObject);
            selin.GetComponent<PlayerParty>().ServerRespond(true);
            // Moving the third player 1800 units east puts them outside the town's zone, while
            // keeping them in the same alliance and online.
            Place(tuna, 1800, 0);

            // The zone line reaches the three players still in town: the sender, the party member
            // and the player from the other alliance.
            Assert.Equal(3, Said(arda, "selam köy").Count(l => l == (ChatChannel.Zone, "Arda", "selam köy")));
            Assert.Single(Said(tuna, "avlaktan selam"));
            // The other alliance has only one player here, so the line comes back to the sender
            // alone, with runs of spaces squeezed to one.
            Assert.Equal(new[] { (ChatChannel.Alliance, "Kerem", "biz B") }, Said(kerem, "/a  biz   B"));
            // Alliance chat ignores zones, so the far-away player also hears it: three copies.
            Assert.Equal(3, Said(arda, "/a A toplansın").Count(l => l == (ChatChannel.Alliance, "Arda", "A toplansın")));
            Assert.Equal(2, Said(selin, "/p geliyorum").Count(l => l == (ChatChannel.Party, "Selin", "geliyorum")));
            // The name "tuna" matches case-insensitively; the sender gets an echo tagged "→ Tuna"
            // and the receiver gets the line under the sender's name.
            Assert.Equal(new[] { (ChatChannel.Whisper, "Selin", "gizli"), (ChatChannel.Whisper, "→ Tuna", "gizli") },
                Said(selin, "/w tuna gizli"));
        }

        [Fact]
        public void Chat_refuses_a_flood_an_offline_whisper_and_a_solo_party_line_and_says_a_players_slash_line()
        {
            var selin = Only("Selin", "Arda")[0];

            // Five lines in a row are delivered, and the sixth is dropped with a flood warning.
            for (int i = 0; i < 5; i++) Assert.NotEmpty(Said(selin, "satır " + i));
            Assert.Empty(Said(selin, "fazla"));
            Assert.Contains("Çok hızlı yazıyorsun.", _said);
            // Waiting a bit over two seconds of frames lets the refusals that follow come from
            // their own checks rather than from the flood limit.
            _w.Run((int)(2.1f / World.FrameSeconds));
            Assert.Empty(Said(selin, "/w Yokkisi merhaba"));
            Assert.Empty(Said(selin, "/p kimse yok"));
            // Skip(1) leaves out the flood warning, so only the offline-whisper and no-party
            // refusals are compared.
            Assert.Equal(new[] { "Yokkisi çevrimiçi değil.", "Bir partide değilsin." }, _said.Skip(1));

            long gold = selin.GetComponent<PlayerStats>().Gold;
            _w.Run((int)(2.1f / World.FrameSeconds));
            // For a non-GM, "/altin 500" is not a command: it goes out as plain chat to both
            // players and leaves gold unchanged.
            Assert.Equal(2, Said(selin, "/altin 500").Count(l => l.Item3 == "/altin 500"));
            Assert.Equal(gold, selin.GetComponent<PlayerStats>().Gold);
        }

        [Fact]
        public void Gm_slash_commands_run_from_chat_and_a_muted_players_line_goes_nowhere()
        {
            var b = Only("Gozcu", "Selin", "Kerem");
            var (gm, selin, kerem) = (b[0], b[1], b[2]);
            var (stats, health, bag) = (gm.GetComponent<PlayerStats>(), gm.GetComponent<Health>(), gm.GetComponent<PlayerInventory>());
            // Every GM command is sent as a chat line from the GM's own PlayerChat.
            void Gm(string line) => gm.GetComponent<PlayerChat>().Send(line);
            long gold = stats.Gold;
            int scrolls = bag.ServerCountInBag(130);
            int level = stats.Level;

            // "/git" with two numbers teleports to (x, 0, z); with a name it goes one unit east of
            // that player.
            Gm("/git 650 10");
            Assert.Equal(new Vector3(650, 0, 10), gm.transform.position);
            // Summoning places the named player one unit east of the GM, at (651, 0, 10); the
            // lowercase name still matches.
            Gm("/cagir selin");
            Assert.Equal(new Vector3(651, 0, 10), selin.transform.position);
            Gm("/git Kerem");
            Assert.Equal(kerem.transform.position + Vector3.right, gm.transform.position);
            Gm("/esya 130 2");
            Gm("/altin 500");
            // Item 130, gold and level are raised by 2, by 500 and by 1 over the values recorded
            // before; the level is set back afterwards so later tests keep it.
            Gm("/seviye " + (level + 1));
            Assert.Equal((scrolls + 2, gold + 500, level + 1), (bag.ServerCountInBag(130), stats.Gold, stats.Level));
            Gm("/seviye " + level);
            // The damage and the spent mana give "/can" something to restore, and it must then
            // bring both back to their maxima.
            health.ServerApplyDamage(50, null);
            Assert.True(stats.ServerTrySpendMana(10));
            Gm("/can");
            Assert.Equal((health.Max, stats.MaxMana), (health.Current, stats.Mana));
            Gm("/gizlen");
            Assert.True(health.IsGmHidden);
            Gm("/gizlen");
            Assert.False(health.IsGmHidden);

            // While muted, the player's line reaches no client; unmuting lets the next line
            // through.
            Gm("/sustur Selin 5");
            Assert.Empty(Said(selin, "beni duyan var mı"));
            Gm("/konus Selin");
            Assert.NotEmpty(Said(selin, "şimdi duyuluyor"));
            // The announcement collapses runs of spaces, adds a "[GM] " prefix and goes to all
            // three connected clients.
            Gm("/duyuru Sunucu  bakımı");
            Assert.Equal(3, _announced.Count(t => t == "[GM] Sunucu bakımı"));
            // Kicking closes the target's connection and removes their body from the server's
            // player list.
            Gm("/at kerem");
            Assert.False(kerem.Owner.IsActive);
            Assert.DoesNotContain(PlayerIdentity.ServerPlayers, p => p.DisplayName == "Kerem");

            Assert.Contains("Bir GM seni 5 dakika susturdu.", _said);
            Assert.Contains("Kerem oyundan çıkarıldı.", _said);
            // No GM command line, and no line starting with "/", was ever passed on as chat.
            Assert.DoesNotContain(_chat, l => l.Text.StartsWith("/"));
        }

        // ----- trade -----

        (PlayerTrade, PlayerTrade) Trading(PlayerIdentity a, PlayerIdentity b)
        {
            // Request followed by an immediate accept, so both trade windows are open on return.
            var (at, bt) = (a.GetComponent<PlayerTrade>(), b.GetComponent<PlayerTrade>());
            at.ServerRequest(b.NetworkObject);
            bt.ServerRespond(true);
            return (at, bt);
        }

        [Fact]
        public void Trade_swaps_offered_items_and_gold_after_both_lock_and_confirm_and_ends_on_cancel_or_distance()
        {
            var b = Only("Arda", "Selin");
            var (arda, selin) = (b[0], b[1]);
            var (ardaStats, selinStats) = (arda.GetComponent<PlayerStats>(), selin.GetComponent<PlayerStats>());
            // Slot 20 is in the bag and holds two of item 130; this is the offer, and the buyer
            // gets 200 gold for it.
            arda.GetComponent<PlayerInventory>().ServerSetSlot(20, new ItemStack(130, 2));
            selinStats.ServerSetGold(1000);
            long ardaGold = ardaStats.Gold;
            int scrolls = selin.GetComponent<PlayerInventory>().ServerCountInBag(130);

            var (at, st) = Trading(arda, selin);
            Assert.Equal(new[] { "Arda" }, _invites);
            Assert.Equal((true, "Selin", true, "Arda"), (at.ClientOpen, at.ClientPartner, st.ClientOpen, st.ClientPartner));
            at.ServerOffer(20);
            st.ServerSetGold(200);
            // Each side's client mirrors the offer: the offered slots and gold on the offering
            // side, and the partner's stacks and gold on the other.
            Assert.Equal(new[] { 20 }, at.ClientOfferedSlots);
            Assert.Equal((200L, 200L), (at.ClientTheirGold, st.ClientMyGold));
            Assert.Equal(new[] { new ItemStack(130, 2) }, st.ClientTheirs);
            // The swap runs only after both sides lock and then both confirm; the first confirm
            // only shows up on the partner's client.
            at.ServerLock();
            st.ServerLock();
            at.ServerConfirm();
            Assert.True(st.ClientTheirConfirmed);
            st.ServerConfirm();

            Assert.True(arda.GetComponent<PlayerInventory>().ServerGet(20).IsEmpty);
            // The offerer gains 200 gold and the partner drops from 1000 to 800 while gaining the
            // two items; slot 20 empties and both windows close.
            Assert.Equal((ardaGold + 200, 800L, scrolls + 2), (ardaStats.Gold, selinStats.Gold, selin.GetComponent<PlayerInventory>().ServerCountInBag(130)));
            Assert.False(at.ClientOpen || st.ClientOpen);
            // Each side is told what it received: the stack of two counts as one item.
            Assert.Contains("Takas tamamlandı: 0 eşya, 200 altın aldın.", _said);
            Assert.Contains("Takas tamamlandı: 1 eşya, 0 altın aldın.", _said);

            Trading(arda, selin);
            st.ServerCancel();
            Assert.False(at.ClientOpen || st.ClientOpen);
            Trading(arda, selin);
            // Moving one trader to x = 14 and letting a frame pass puts them too far apart, so the
            // trade is cancelled on both sides.
            Place(selin, 14, -8);
            _w.Run(1);
            Assert.False(at.ClientOpen || st.ClientOpen);
            // Each cancellation message reaches both traders, hence a count of two per message.
            Assert.Equal(2, _said.Count(t => t == "Selin takası iptal etti."));
            Assert.Equal(2, _said.Count(t => t == "Takas iptal edildi: çok uzaklaştınız."));
        }

        [Fact]
        public void Trade_is_refused_across_nations_or_at_range_freezes_the_bag_and_any_edit_clears_the_locks()
        {
            var b = Only("Arda", "Selin", "Kerem", "Tuna");
            var (arda, selin, kerem, tuna) = (b[0], b[1], b[2], b[3]);
            // A player at (0, 4) is 12 units from the requester at (0, -8): too far to trade, so
            // no invite is sent.
            Place(tuna, 0, 4);
            arda.GetComponent<PlayerTrade>().ServerRequest(kerem.NetworkObject);
            arda.GetComponent<PlayerTrade>().ServerRequest(tuna.NetworkObject);
            Assert.Empty(_invites);

            var (at, st) = Trading(arda, selin);
            var bag = arda.GetComponent<PlayerInventory>();
            // A server-side slot write still works during a trade, while the player's own bag move
            // is refused and slot 21 keeps its item.
            bag.ServerSetSlot(21, new ItemStack(130, 1));
            bag.ServerMove(21, 22);
            Assert.False(bag.ServerGet(21).IsEmpty);
            // An offer larger than the gold the player owns is clamped to that gold, which is what
            // the partner's client sees.
            at.ServerSetGold(long.MaxValue);
            Assert.Equal(arda.GetComponent<PlayerStats>().Gold, st.ClientTheirGold);
            at.ServerLock();
            st.ServerLock();
            // Any edit to an offer clears both locks and the confirmations, so the confirm that
            // follows has no effect.
            st.ServerOffer(0);
            at.ServerConfirm();
            Assert.False(at.ClientMyLocked || at.ClientMyConfirmed || st.ClientTheirLocked);
            at.ServerCancel();

            // The two refusals come first, then the request notice and then the refused bag move.
            Assert.Equal(new[] { "Sadece kendi alliance'ından oyuncularla takas yapabilirsin.", "Takas için yakın durmalısınız.",
                "Selin oyuncusuna takas teklif edildi.", "Takas sırasında çantanı değiştiremezsin." }, _said.Take(4));
        }

        [Fact]
        public void Trade_is_refused_when_an_offered_stack_shrank_after_the_partner_confirmed()
        {
            var b = Only("Arda", "Selin");
            var (arda, selin) = (b[0], b[1]);
            var bag = arda.GetComponent<PlayerInventory>();
            // The offer is the stack of two in slot 0; the item in slot 20 is the upgrade target.
            bag.ServerSetSlot(0, new ItemStack(130, 2));
            bag.ServerSetSlot(20, new ItemStack(21));
            arda.GetComponent<PlayerStats>().ServerSetGold(1000);
            int scrolls = selin.GetComponent<PlayerInventory>().ServerCountInBag(130);

            var (at, st) = Trading(arda, selin);
            at.ServerOffer(0);
            at.ServerLock();
            st.ServerLock();
            st.ServerConfirm();
            // The smith's upgrade takes one scroll from the offered stack of two.
            arda.GetComponent<PlayerUpgrade>().ServerUpgrade(2, 20);
            // Locking and confirming again makes the swap run against the shrunken stack.
            at.ServerLock();
            at.ServerConfirm();

            // The upgrade went through (+1) and slot 0 is down to one, but the partner got no
            // scrolls: the swap was refused because an offered stack no longer matches.
            Assert.Equal((1, 1, scrolls), (bag.ServerGet(20).Plus, bag.ServerGet(0).Count, selin.GetComponent<PlayerInventory>().ServerCountInBag(130)));
            Assert.True(at.ClientOpen && st.ClientOpen);
            Assert.Contains("Teklif edilen eşyalardan biri artık yok.", _said);
        }

        // ----- stall -----

        [Fact]
        public void Stall_opens_with_prices_in_the_safe_zone_is_browsed_sells_and_closes()
        {
            var b = Only("Tuna", "Selin");
            var (tuna, selin) = (b[0], b[1]);
            var stall = tuna.GetComponent<PlayerStall>();
            var seller = tuna.GetComponent<PlayerInventory>();
            seller.ServerSetSlot(20, new ItemStack(130, 3));
            seller.ServerSetSlot(21, new ItemStack(11, 4));
            selin.GetComponent<PlayerStats>().ServerSetGold(1000);
            long tunaGold = tuna.GetComponent<PlayerStats>().Gold;
            int scrolls = selin.GetComponent<PlayerInventory>().ServerCountInBag(130);

            // Each listed bag slot is paired with the price at the same index; the title's double
            // space is squeezed to one.
            stall.ServerOpen("Ucuz  parşömen", new[] { 20, 21 }, new[] { 300L, 40L });
            Assert.Equal(("Ucuz parşömen", true), (stall.Title, tuna.GetComponent<PlayerStats>().InStall));
            // Setting the client connection makes the browse request, and the later buy, act for
            // that buyer.
            _w.World.Network.ClientManager.Connection = selin.Owner;
            stall.RequestBrowse();
            var (browsed, title, items) = PlayerStall.ClientBrowsing;
            Assert.Equal((stall, "Ucuz parşömen"), (browsed, title));
            Assert.Equal(new[] { (130, 3, 300L), (11, 4, 40L) }, items.Select(e => (e.ItemId, e.Count, e.Price)));

            // A buy names the row index, the item id and the price the buyer saw, and must match
            // the current row; the whole stack of three goes for 300, so the buyer drops from 1000
            // to 700.
            stall.ServerBuy(0, 130, 300);
            Assert.Equal((700L, tunaGold + 300, scrolls + 3), (selin.GetComponent<PlayerStats>().Gold,
                tuna.GetComponent<PlayerStats>().Gold, selin.GetComponent<PlayerInventory>().ServerCountInBag(130)));
            Assert.True(seller.ServerGet(20).IsEmpty);
            // After the sale the browse list is sent again and holds only the unsold row.
            Assert.Equal(new[] { 11 }, PlayerStall.ClientBrowsing.items.Select(e => e.ItemId));

            stall.ServerClose();
            Assert.False(stall.IsOpen || tuna.GetComponent<PlayerStats>().InStall);
            // Closing leaves the unsold stack of four in its bag slot.
            Assert.Equal(4, seller.ServerGet(21).Count);
            Assert.Contains("Pazar kapandı.", _said);
        }

        [Fact]
        public void Stall_refuses_outside_the_safe_zone_a_changed_row_or_a_poor_buyer_and_closes_when_sold_out_or_hit()
        {
            var b = Only("Tuna", "Selin");
            var (tuna, selin) = (b[0], b[1]);
            var stall = tuna.GetComponent<PlayerStall>();
            var seller = tuna.GetComponent<PlayerInventory>();
            seller.ServerSetSlot(20, new ItemStack(130, 3));
            _w.World.Network.ClientManager.Connection = selin.Owner;

            // At x = 60 the seller is outside the safe zone, so opening is refused.
            Place(tuna, 60, -8);
            stall.ServerOpen("", new[] { 20 }, new[] { 500L });
            Assert.False(stall.IsOpen);
            Place(tuna, 0, -8);
            // With an empty title the stall is named after the seller at the moment it opens;
            // renaming back later does not change that title.
            tuna.ServerRename("Tunakaanbalaban");
            stall.ServerOpen("", new[] { 20 }, new[] { 500L });
            tuna.ServerRename("Tuna");
            Assert.Equal("Tunakaanbalaban pazarı", Loc.T(Language.Turkish, stall.Title));
            // A stale price of 400 against a row priced at 500 counts as a changed row, and then a
            // buyer with 499 gold is refused for being short of 500.
            stall.ServerBuy(0, 130, 400);
            selin.GetComponent<PlayerStats>().ServerSetGold(499);
            stall.ServerBuy(0, 130, 500);
            // Any damage to the seller closes the stall.
            tuna.GetComponent<Health>().ServerApplyDamage(1, null);
            Assert.False(stall.IsOpen);

            stall.ServerOpen("", new[] { 20 }, new[] { 400L });
            selin.GetComponent<PlayerStats>().ServerSetGold(499);
            // At 400 the buyer can afford the only row, so the stall sells out and closes, and the
            // buyer's browse view is reset to an empty title and no items.
            stall.ServerBuy(0, 130, 400);
            Assert.False(stall.IsOpen);
            Assert.Equal(("", 0), (PlayerStall.ClientBrowsing.title, PlayerStall.ClientBrowsing.items.Length));

            // The opening notice comes second, after the safe-zone refusal; the sold-out notice is
            // checked separately because it comes later.
            Assert.Equal(new[] { "Pazar sadece güvenli bölgede (Kavşak, kamplar) kurulabilir.", "Pazar açıldı. Kapatana kadar yerinden ayrılamazsın.",
                "Bu ürün değişti, listeye tekrar bak.", "Yeterli altının yok (500).", "Saldırıya uğradın: pazar kapandı." }, _said.Take(5));
            Assert.Contains("Pazardaki her şey satıldı, pazar kapandı.", _said);
        }

        [Fact]
        public void Stall_refuses_a_row_that_another_buyers_purchase_moved_up()
        {
            var b = Only("Tuna", "Selin", "Arda");
            var (tuna, selin, arda) = (b[0], b[1], b[2]);
            var stall = tuna.GetComponent<PlayerStall>();
            var seller = tuna.GetComponent<PlayerInventory>();
            var client = _w.World.Network.ClientManager;
            seller.ServerSetSlot(20, new ItemStack(130, 3));
            seller.ServerSetSlot(21, new ItemStack(130, 1));
            selin.GetComponent<PlayerStats>().ServerSetGold(1000);
            arda.GetComponent<PlayerStats>().ServerSetGold(1000);
            int scrolls = selin.GetComponent<PlayerInventory>().ServerCountInBag(130);
            // Two rows priced at 300 each: a stack of three and a stack of one.
            stall.ServerOpen("", new[] { 20, 21 }, new[] { 300L, 300L });
            client.Connection = selin.Owner;
            stall.RequestBrowse();
            client.Connection = arda.Owner;
            stall.RequestBrowse();
            // Arda buys row 0, so the stack of one becomes the new row 0 for everyone.
            stall.ServerBuy(0, 130, 300);

            // Selin's row 0 is still the stack of three; the stack of one has moved up into it.
            client.Connection = selin.Owner;
            // Selin's snapshot still shows three at row 0, so the buy is refused: her gold stays
            // at 1000 and the seller's slot 21 still holds one.
            stall.ServerBuy(0, 130, 300);
            Assert.Equal((1000L, scrolls, 1), (selin.GetComponent<PlayerStats>().Gold,
                selin.GetComponent<PlayerInventory>().ServerCountInBag(130), seller.ServerGet(21).Count));
            Assert.Equal("Bu ürün değişti, listeye tekrar bak.", _said.Last());
            // The refusal sends Selin a fresh list showing the single remaining stack.
            Assert.Equal(new[] { (130, 1) }, PlayerStall.ClientBrowsing.items.Select(e => (e.ItemId, e.Count)));
            stall.ServerBuy(0, 130, 300);
            // Buying from the refreshed row works: 1000 - 300 = 700 gold and one more scroll.
            Assert.Equal((700L, scrolls + 1), (selin.GetComponent<PlayerStats>().Gold, selin.GetComponent<PlayerInventory>().ServerCountInBag(130)));
        }

        // ----- friends -----

        [Fact]
        public void Friends_are_added_online_or_through_the_account_service_listed_and_removed()
        {
            var b = Only("Arda", "Selin");
            var (arda, selin) = (b[0], b[1]);
            var friends = arda.GetComponent<PlayerFriends>();
            // Friend lists are kept in the account service and outlive earlier tests, so every
            // stored entry is removed first.
            foreach (var f in friends.ServerSnapshot()) friends.ServerRemove(f);

            // An online character is added at once under their stored spelling, even when typed in
            // lowercase.
            friends.ServerAdd("selin");
            // An offline character has to be looked up through the account service, so the test
            // waits until the list holds two entries.
            Await(() => friends.ServerAdd("defne"), () => friends.ClientFriends.Count == 2);
            // Online friends show live level and class, while the offline one shows level 0 and
            // class 0.
            Assert.Equal(new[] { ("Selin", true, 8, CharacterClass.Mage), ("Defne", false, 0, (CharacterClass)0) },
                friends.ClientFriends.Select(f => (f.Name, f.IsOnline, f.Level, f.Class)));
            Await(() => friends.ServerAdd("Yokkisi"), () => _said.Contains("Yokkisi adında bir karakter yok."));
            // The duplicate check ignores case, and removal matches "selin" to the stored "Selin";
            // both messages repeat the name as it was typed.
            friends.ServerAdd("SELIN");
            friends.ServerRemove("selin");
            Assert.Equal(new[] { "Defne" }, friends.ClientFriends.Select(f => f.Name));

            // A fresh login that asks for its list gets back only the remaining friend, which
            // shows the removal was stored.
            PlayerIdentity again = _w.Login("Arda");
            again.GetComponent<PlayerFriends>().ServerRequestList();
            Assert.Equal(new[] { "Defne" }, again.GetComponent<PlayerFriends>().ClientFriends.Select(f => f.Name));
            Assert.Equal(new[] { "Selin arkadaş listene eklendi.", "Defne arkadaş listene eklendi.", "Yokkisi adında bir karakter yok.",
                "SELIN zaten arkadaş listende.", "selin arkadaş listenden çıkarıldı." }, _said);
        }
    }
}
