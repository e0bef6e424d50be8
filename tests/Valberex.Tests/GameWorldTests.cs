// World jobs through the example's world: travel, dungeon copies, the border war, bots and the staff tools.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;
using Valberex.Core;
using Valberex.Data;
using Valberex.Example;
using Valberex.Network;
using Valberex.Server;
using Valberex.Services;
using Valberex.Shared;
using Xunit;

namespace Valberex.Tests
{
    /// <summary>
    /// The "World" collection shares one WorldFixture across every test in it, so characters, bots,
    /// the border war and static settings carry over from one test to the next. That is why Dispose
    /// puts characters back and several tests restore what they change in finally blocks.
    /// </summary>
    [Collection("World")]
    public sealed class GameWorldTests : IDisposable
    {
        /// <summary>
        /// The shared fixture. Its Login stores the seed character before connecting, so each login
        /// starts from seed data.
        /// </summary>
        readonly WorldFixture _w;
        /// <summary>
        /// Every message sent to any client during one test, stored in its Turkish wording, so
        /// assertions match on the Turkish text.
        /// </summary>
        readonly List<string> _said = new List<string>();
        /// <summary>
        /// Only characters logged in through the Login helper below are recorded here and returned
        /// to the town square in Dispose.
        /// </summary>
        readonly List<PlayerIdentity> _used = new List<PlayerIdentity>();

        /// <summary>
        /// xUnit builds a new instance for each test. These static events must be unsubscribed in
        /// Dispose, or an earlier test's handler would keep filling its own list.
        /// </summary>
        public GameWorldTests(WorldFixture world)
        {
            _w = world;
            PlayerStats.ClientMessage += Heard;
            PlayerStats.ClientWorldMessage += Heard;
        }

        /// <summary>
        /// Unsubscribes first, so the teleport and restore below can no longer add messages to this
        /// test's list.
        /// </summary>
        public void Dispose()
        {
            PlayerStats.ClientMessage -= Heard;
            PlayerStats.ClientWorldMessage -= Heard;
            // Back to the town square, so a later login of the same character starts where the seed does.
            foreach (var p in _used.Where(p => p != null && p.IsSpawned))
            {
                // A dead body is restored to full health before it is moved, so the character
                // comes back alive as well as at the origin.
                if (!p.GetComponent<Health>().IsAlive) p.GetComponent<Health>().ServerRestoreFull();
                p.GetComponent<PlayerTravel>().ServerTeleport(Vector3.zero);
            }
        }

        /// <summary>
        /// Passes each message through Loc.T for Turkish, so a key or text arrives in the same form
        /// the assertions use.
        /// </summary>
        void Heard(string text) => _said.Add(Loc.T(Language.Turkish, text));

        /// <summary>
        /// Logs the character in from its seed data and records it for the reset in Dispose.
        /// </summary>
        PlayerIdentity Login(string name)
        {
            var p = _w.Login(name);
            _used.Add(p);
            return p;
        }

        /// <summary>
        /// Runs simulated frames only; no real time passes. The loop runs ceil(seconds / step)
        /// frames: Advance(3.5f) runs 14 frames of 0.25 s, and Advance(61, step: 1f) runs 61 frames
        /// of one second.
        /// </summary>
        static void Advance(float seconds, float step = 0.25f)
        {
            for (float t = 0; t < seconds; t += step) EngineLoop.Frame(step);
        }

        /// <summary>Frames of the given length until the condition holds; awaited HTTP calls need real time too.</summary>
        static bool Until(Func<bool> done, float step = 0.25f, double realSeconds = 20)
        {
            // The real-time limit only bounds the wait. On timeout it returns false so the
            // caller's Assert.True fails, rather than looping forever.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > realSeconds) return false;
                EngineLoop.Frame(step);
                // The short real sleep lets awaited HTTP continuations run between frames.
                Thread.Sleep(2);
            }
            return true;
        }

        /// <summary>
        /// Compares positions on the ground plane only, so any height difference after a teleport
        /// does not affect the checks.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) => Geometry.HorizontalDistance(a, b);

        /// <summary>
        /// Teleports to (x, 0, z) through the same server call the game uses.
        /// </summary>
        static void Place(PlayerIdentity p, float x, float z) => p.GetComponent<PlayerTravel>().ServerTeleport(new Vector3(x, 0, z));

        // ---- travel -------------------------------------------------------------------------------

        [Fact]
        public void The_war_portal_carries_each_nation_to_its_side_and_a_waystone_to_another()
        {
            // All three stand at (0, 40) for 3.5 simulated seconds. Arda and Kerem end up at two
            // different points on the war map, while Selin stays where she is and receives the
            // level-10 refusal.
            PlayerIdentity arda = Login("Arda"), kerem = Login("Kerem"), selin = Login("Selin");
            foreach (var p in new[] { arda, kerem, selin }) Place(p, 0, 40);
            Advance(3.5f);

            Assert.True(Flat(arda.transform.position, new Vector3(-200, 0, 2300)) < 0.1f);
            Assert.True(Flat(kerem.transform.position, new Vector3(200, 0, 2700)) < 0.1f);
            Assert.True(Flat(selin.transform.position, new Vector3(0, 0, 40)) < 0.1f);
            Assert.Contains("Savaş Alanı: seviye 10 gerekli.", _said);

            // Arda is moved next to waystone 1 and given half a second before using it. Travelling
            // from stone 1 to stone 2 must land exactly on stone 2's Arrival point.
            Place(arda, 12, -8);
            Advance(0.5f);
            arda.GetComponent<PlayerTravel>().ServerUseWaystone(1, 2);
            Assert.True(Flat(arda.transform.position, Waystone.Find(2).Arrival) < 0.1f);
            Assert.Contains("Avlak Girişi noktasına ışınlandın.", _said);
        }

        [Fact]
        public void A_waystone_refuses_from_afar_below_its_level_and_in_combat()
        {
            // Three refusals in order: Selin at (10, -30) is too far from the stone; Selin beside
            // it is below stone 3's level; Arda is in combat. Filtering by the two prefixes keeps
            // unrelated messages out of the ordered comparison.
            PlayerIdentity selin = Login("Selin"), arda = Login("Arda");
            Place(selin, 10, -30);
            Place(arda, 10, -7);
            Advance(0.5f);

            selin.GetComponent<PlayerTravel>().ServerUseWaystone(1, 2);
            Place(selin, 10, -7);
            selin.GetComponent<PlayerTravel>().ServerUseWaystone(1, 3);
            // One point of damage with no attacker is enough to put Arda in combat.
            arda.GetComponent<Health>().ServerApplyDamage(1, null);
            arda.GetComponent<PlayerTravel>().ServerUseWaystone(1, 3);

            Assert.Equal(new[] { "Işınlanmak için taşın yanında durmalısın.", "Savaş Alanı: seviye 10 gerekli.", "Savaşırken ışınlanamazsın." },
                _said.Where(s => s.StartsWith("Işınlanmak") || s.StartsWith("Savaş")));
            // Both still stand at (10, -7), which shows none of the three refused attempts moved
            // anyone.
            Assert.True(Flat(selin.transform.position, new Vector3(10, 0, -7)) < 0.1f);
            Assert.True(Flat(arda.transform.position, new Vector3(10, 0, -7)) < 0.1f);
        }

        // ---- dungeons -----------------------------------------------------------------------------

        static void Party(PlayerIdentity leader, PlayerIdentity member)
        {
            // The invite has to come before the member's answer, because ServerRespond accepts the
            // invite already pending for that member.
            leader.GetComponent<PlayerParty>().ServerInvite(member.NetworkObject);
            member.GetComponent<PlayerParty>().ServerRespond(true);
        }

        [Fact]
        public void The_leader_queues_the_party_into_a_copy_whose_boss_opens_the_chests()
        {
            PlayerIdentity arda = Login("Arda"), selin = Login("Selin");
            Party(arda, selin);
            PlayerDungeon lead = arda.GetComponent<PlayerDungeon>(), second = selin.GetComponent<PlayerDungeon>();
            lead.ServerQueue(DungeonKind.Daily);
            // Queueing by the leader shows up on the member's client state at once, without
            // running a frame.
            Assert.Equal(DungeonKind.Daily, second.ClientQueued);

            // Creating the copy waits on real time as well as frames, so Until is used here rather
            // than Advance.
            Assert.True(Until(() => lead.ServerCopy != null, step: 1f));
            var copy = (DungeonInstance)lead.ServerCopy;
            Assert.Same(copy, second.ServerCopy);
            Assert.True(second.ClientInCopy);
            Assert.Null(second.ClientQueued);
            // Entry spends one of the member's entries for this period: with EntriesPerPeriod at
            // 3, two would remain.
            Assert.Equal(DungeonRules.EntriesPerPeriod - 1, second.ServerLedger.EntriesLeft(DungeonKind.Daily, DateTime.UtcNow));
            Assert.True(Flat(arda.transform.position, copy.Entrance) < 2f);
            // The copy's monsters are taken to be those within 900 units of its slot on the ground
            // plane. A later assertion checks that all of them are gone once the copy closes.
            var monsters = MonsterBrain.ServerAll.Where(m => m != null && Flat(m.transform.position, copy.Slot.transform.position) < 900).ToList();
            Assert.True(monsters.Count > 4);
            // Single also proves the copy holds exactly one monster of the DungeonLord definition.
            var boss = monsters.Single(m => m.Definition == Resources.Load<MonsterDefinition>("Monsters/DungeonLord"));

            long gold = selin.GetComponent<PlayerStats>().Gold;
            // Damage of int.MaxValue kills the boss outright. Selin gets gold and a loot box
            // containing item 130 even though nobody is credited with the kill.
            boss.GetComponent<Health>().ServerApplyDamage(int.MaxValue, null);
            Assert.True(selin.GetComponent<PlayerStats>().Gold > gold);
            Assert.Contains(LootBox.All, b => b.OwnerName == "Selin" && b.Items.Any(i => i.ItemId == 130));

            // Leaving clears the member's copy state on both server and client and puts her back
            // in zone 1.
            second.ServerLeave();
            Assert.Null(second.ServerCopy);
            Assert.False(second.ClientInCopy);
            Assert.Equal(1, Zone.At(selin.transform.position).Id);

            // After 61 simulated seconds the copy is closed and no longer listed as open. The
            // leader, still inside, is back in zone 1, and each monster gathered above is
            // destroyed or no longer spawned.
            Advance(61, step: 1f);
            Assert.True(copy.Closed);
            Assert.DoesNotContain(copy, _w.World.Dungeons.Open);
            Assert.Equal(1, Zone.At(arda.transform.position).Id);
            Assert.All(monsters, m => Assert.False(m != null && m.IsSpawned));
        }

        [Fact]
        public void A_copy_whose_kit_has_no_boss_opens_the_chests_once_its_boss_room_is_cleared()
        {
            // Every theme's kit loses its boss for this test. The saved Boss values are put back
            // in the finally block even when an assertion fails.
            var kits = Enum.GetValues<DungeonTheme>().Select(DungeonKit.Load).Where(k => k != null).ToList();
            var bosses = kits.Select(k => k.Boss).ToList();
            try
            {
                foreach (var kit in kits) kit.Boss = null;
                PlayerIdentity arda = Login("Arda"), selin = Login("Selin");
                Party(arda, selin);
                PlayerDungeon lead = arda.GetComponent<PlayerDungeon>();
                lead.ServerQueue(DungeonKind.Daily);
                Assert.True(Until(() => lead.ServerCopy != null, step: 1f));
                var copy = (DungeonInstance)lead.ServerCopy;
                var monsters = MonsterBrain.ServerAll.Where(m => m != null && Flat(m.transform.position, copy.Slot.transform.position) < 900).ToList();

                var stats = selin.GetComponent<PlayerStats>();
                int chests = 0;
                // Monsters are killed one at a time and a kill counts as opening the chests when
                // Selin's gold rises. Exactly one kill may do that: the one that clears the boss
                // room.
                foreach (var monster in monsters)
                {
                    long gold = stats.Gold;
                    monster.GetComponent<Health>().ServerApplyDamage(int.MaxValue, null);
                    if (stats.Gold > gold) chests++;
                }
                Assert.Equal(1, chests);

                Advance(61, step: 1f);
                Assert.True(copy.Closed);
            }
            finally
            {
                for (int i = 0; i < kits.Count; i++) kits[i].Boss = bosses[i];
            }
        }

        [Fact]
        public void Only_the_leader_queues_and_a_spent_period_is_refused()
        {
            // A party member who is not the leader cannot queue.
            PlayerIdentity kerem = Login("Kerem"), ece = Login("Ece");
            Party(kerem, ece);
            ece.GetComponent<PlayerDungeon>().ServerQueue(DungeonKind.Weekly);
            Assert.Contains("Partiyi sadece lider sıraya sokabilir.", _said);

            var ledger = ece.GetComponent<PlayerDungeon>().ServerLedger;
            // Calls TryUse until it returns false, spending every weekly entry Ece has left for
            // the current period.
            while (ledger.TryUse(DungeonKind.Weekly, DateTime.UtcNow)) { }
            // The leader's queue is then refused by naming the member who has no entries, and
            // nobody is put in the queue.
            kerem.GetComponent<PlayerDungeon>().ServerQueue(DungeonKind.Weekly);
            Assert.Contains("Giriş hakkı kalmayan: Ece", _said);
            Assert.Null(kerem.GetComponent<PlayerDungeon>().ClientQueued);
        }

        // ---- border war ---------------------------------------------------------------------------

        BorderWarManager War => _w.World.BorderWar;

        /// <summary>The debug start, and the running countdown moved to it (the war keeps the UTC clock).</summary>
        void WarStartsAt(DateTime start)
        {
            // Both the debug start and the manager's private _start are set. Setting only the
            // debug value would leave the countdown that is already running on the old time.
            BorderWarManager.DebugStart = start;
            World.Set(War, "_start", start);
            // Runs 1.1 s of frames (five frames of 0.25 s), so the manager sees the new start at
            // least once.
            Advance(1.1f);
        }

        /// <summary>
        /// Server-side bots among the spawned players, read again each time the property is used.
        /// </summary>
        IEnumerable<BotBrain> Bots => PlayerIdentity.ServerPlayers.Where(p => p != null && p.IsBot).Select(p => p.GetComponent<BotBrain>());

        [Fact]
        public void The_border_war_runs_from_registration_to_rewards_and_the_return()
        {
            PlayerIdentity tuna = Login("Tuna"), baran = Login("Baran");
            // The war starts two real seconds from now. Registration is still open, and both
            // players are told they are number 1 in the queue.
            WarStartsAt(DateTime.UtcNow.AddSeconds(2));
            tuna.GetComponent<PlayerDungeon>().ServerToggleBorderWar();
            baran.GetComponent<PlayerDungeon>().ServerToggleBorderWar();
            Assert.Equal(2, _said.Count(s => s.StartsWith("Sınır Savaşı'na kaydoldun (1. sıra)")));

            // The war follows the UTC clock, not simulated time, so a real two-second sleep is
            // needed before frames can carry the start.
            Thread.Sleep(2000);
            Advance(1.1f);
            // At the start Tuna is in zone 7 and Baran is near (2600, 2500), and three arena bots
            // join each nation.
            Assert.Equal(7, Zone.At(tuna.transform.position)?.Id);
            Assert.True(Flat(baran.transform.position, new Vector3(2600, 0, 2500)) < 5f);
            var arena = Bots.Where(b => b.ArenaBot).ToList();
            Assert.Equal(3, arena.Count(b => b.GetComponent<PlayerIdentity>().Nation == Nation.AllianceA));
            Assert.Equal(3, arena.Count(b => b.GetComponent<PlayerIdentity>().Nation == Nation.AllianceB));

            // Tuna kills Baran and destroys Alliance B's monument, which is attackable during the
            // fight. Together these take Alliance A's score to at least 11.
            baran.GetComponent<Health>().ServerApplyDamage(int.MaxValue, tuna.NetworkObject);
            var monument = _w.World.Monuments.Single(m => m.Nation == Nation.AllianceB).Health;
            Assert.True(Attackability.CanAttack(tuna.NetworkObject, monument));
            monument.ServerApplyDamage(int.MaxValue, tuna.NetworkObject);
            Advance(1.1f);
            var state = tuna.GetComponent<PlayerDungeon>().ClientBorderWar;
            Assert.True(state.Fighting);
            Assert.True(state.ScoreA >= 11);

            PlayerStats ts = tuna.GetComponent<PlayerStats>(), bs = baran.GetComponent<PlayerStats>();
            long tunaGold = ts.Gold, baranGold = bs.Gold;
            int tunaPoints = ts.NationalPoints, baranPoints = bs.NationalPoints;
            // Moving the start 21 minutes into the past ends the fight. The winner gets 5 national
            // points and level × 200 gold (6,000 at level 30); the loser gets 2 points and level ×
            // 100 gold. Zone 7 becomes the truce zone.
            BorderWarManager.DebugStart = DateTime.UtcNow.AddMinutes(-21);
            World.Set(War, "_start", BorderWarManager.DebugStart.Value);
            Advance(1.1f);
            Assert.Equal((tunaPoints + 5, tunaGold + ts.Level * 200L), (ts.NationalPoints, ts.Gold));
            Assert.Equal((baranPoints + 2, baranGold + bs.Level * 100L), (bs.NationalPoints, bs.Gold));
            Assert.Equal(7, Attackability.ServerTruceZone);

            // Setting _finishedUntil to now ends the after-war phase. Both players are returned to
            // (-20, -8) and (20, -8), Baran is alive again, the truce is lifted, the arena bots
            // are destroyed and the debug start is cleared.
            World.Set(War, "_finishedUntil", DateTime.UtcNow);
            Advance(1.1f);
            Assert.True(Flat(tuna.transform.position, new Vector3(-20, 0, -8)) < 0.1f);
            Assert.True(Flat(baran.transform.position, new Vector3(20, 0, -8)) < 0.1f);
            Assert.True(baran.GetComponent<Health>().IsAlive);
            Assert.Equal(-1, Attackability.ServerTruceZone);
            Assert.All(arena, b => Assert.True(b == null));
            Assert.Null(BorderWarManager.DebugStart);
            Place(baran, 2430, 2500);
            Assert.Equal(AttackCheck.Dead, Attackability.Check(baran.NetworkObject, _w.World.Monuments.Single(m => m.Nation == Nation.AllianceA).Health));
        }

        [Fact]
        public void Border_war_registration_is_refused_outside_its_window_and_below_level_30()
        {
            PlayerIdentity defne = Login("Defne"), selin = Login("Selin");
            // With the start 21 minutes past, Defne's registration falls outside the window. With
            // the start 5 minutes ahead, Selin is refused for level, and Defne's two toggles
            // register and then remove her.
            WarStartsAt(DateTime.UtcNow.AddMinutes(-21));
            defne.GetComponent<PlayerDungeon>().ServerToggleBorderWar();
            WarStartsAt(DateTime.UtcNow.AddMinutes(5));
            selin.GetComponent<PlayerDungeon>().ServerToggleBorderWar();
            defne.GetComponent<PlayerDungeon>().ServerToggleBorderWar();
            defne.GetComponent<PlayerDungeon>().ServerToggleBorderWar();
            WarStartsAt(DateTime.UtcNow.AddMinutes(-21));
            // Clearing the debug start leaves the war on its normal schedule for later tests.
            BorderWarManager.DebugStart = null;

            Assert.Contains("Sınır Savaşı kaydı başlamadan önceki 10 dakikada açık.", _said);
            Assert.Contains("Sınır Savaşı için seviye 30 gerekli.", _said);
            Assert.Contains("Sınır Savaşı kaydın silindi.", _said);
            Assert.Contains(_said, s => s.StartsWith("[Sınır Savaşı] 10 dakika sonra başlıyor!"));
        }

        // ---- bots ---------------------------------------------------------------------------------

        [Fact]
        public void Escorts_walk_beside_a_player_and_war_bots_come_to_the_war_zone()
        {
            PlayerIdentity ece = Login("Ece");
            // Ece gets two escort bots anchored to her. Each belongs to Alliance B, is level 14 to
            // 16, and stays within 125 units of her.
            Assert.True(Until(() => Bots.Count(b => b.Anchor == ece) == 2, step: 1f));
            Assert.All(Bots.Where(b => b.Anchor == ece), b =>
            {
                var id = b.GetComponent<PlayerIdentity>();
                Assert.Equal(Nation.AllianceB, id.Nation);
                Assert.InRange(id.GetComponent<PlayerStats>().Level, 14, 16);
                Assert.True(Flat(b.transform.position, ece.transform.position) <= 125f);
            });

            // Standing at (150, 2650) draws war bots, not arena bots, and every one of them is in
            // zone 3.
            Place(ece, 150, 2650);
            Assert.True(Until(() => Bots.Any(b => b.WarBot && !b.ArenaBot), step: 1f));
            Assert.All(Bots.Where(b => b.WarBot && !b.ArenaBot), b => Assert.Equal(3, Zone.At(b.transform.position)?.Id));
        }

        [Fact]
        public void War_bots_leave_a_minute_after_the_war_zone_empties_and_escorts_leave_with_their_player()
        {
            // Logged in without the helper, so Dispose does not try to move Ece; her body is gone
            // after the disconnect below anyway.
            PlayerIdentity ece = _w.Login("Ece");
            Place(ece, 150, 2650);
            Assert.True(Until(() => Bots.Count(b => b.Anchor == ece) == 2 && Bots.Any(b => b.WarBot && !b.ArenaBot), step: 1f));
            var escorts = Bots.Where(b => b.Anchor == ece).ToList();
            // Every real player in zone 3 is moved to the origin, which leaves the war zone with
            // no players.
            foreach (var p in PlayerIdentity.ServerPlayers.Where(p => !p.IsBot && Zone.At(p.transform.position)?.Id == 3).ToList()) Place(p, 0, 0);

            // The war bots are still there 45 s later and gone by 70 s, which brackets the
            // one-minute departure.
            Advance(45, step: 1f);
            Assert.Contains(Bots, b => b.WarBot && !b.ArenaBot);
            Advance(25, step: 1f);
            Assert.DoesNotContain(Bots, b => b.WarBot && !b.ArenaBot);

            // Disconnecting the player removes her escorts within four simulated seconds; Unity's
            // null check is true for destroyed objects.
            ece.Owner.Disconnect(false);
            Advance(4, step: 1f);
            Assert.All(escorts, b => Assert.True(b == null));
        }

        // ---- staff tools --------------------------------------------------------------------------

        static HttpClient Staff()
        {
            // Every staff call carries the server key in the X-Server-Key header.
            var http = new HttpClient { BaseAddress = new Uri(World.AccountServiceUrl) };
            http.DefaultRequestHeaders.Add("X-Server-Key", ServerConfig.Instance.ServerKey);
            return http;
        }

        /// <summary>
        /// A blocking request. A non-success status throws, and the JSON body is deserialized into
        /// T.
        /// </summary>
        static T Send<T>(HttpMethod method, string path, object body = null)
        {
            using var http = Staff();
            using var request = new HttpRequestMessage(method, path);
            if (body != null) request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using var response = http.Send(request);
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        /// <summary>
        /// Only the two status flags read back from a queued admin command.
        /// </summary>
        sealed class CommandState
        {
            public bool Done { get; set; }
            public bool Applied { get; set; }
        }

        [Fact]
        public void Admin_commands_edit_give_say_and_kick_and_are_reported_done()
        {
            // Ece is kicked by the last command aimed at her, so she is not recorded for the
            // Dispose reset. The four commands for character 6 edit her gold, give two of item
            // 130, broadcast a text and kick her; character 999 matches nobody.
            PlayerIdentity ece = _w.Login("Ece", out var connection);
            var stats = ece.GetComponent<PlayerStats>();
            var inventory = ece.GetComponent<PlayerInventory>();
            long gold = stats.Gold + 111;
            var ids = new[]
            {
                new AdminCommandDto { CharacterId = 6, Kind = AdminCommandDto.Edit, Gold = gold },
                new AdminCommandDto { CharacterId = 6, Kind = AdminCommandDto.Give, ItemId = 130, Count = 2 },
                new AdminCommandDto { CharacterId = 6, Kind = AdminCommandDto.Say, Text = "Bakım on dakika sonra." },
                new AdminCommandDto { CharacterId = 6, Kind = AdminCommandDto.Kick },
                new AdminCommandDto { CharacterId = 999, Kind = AdminCommandDto.Say, Text = "kimse" },
            }.Select(c => Send<AdminCommandDto>(HttpMethod.Post, "/staff/admin-commands", c).Id).ToList();
            // The bag count is read before any frame runs, so the give command has not been
            // applied yet.
            int bag = inventory.ServerCountInBag(130);

            // Waits until the last command reports Done. Only the command for the unknown
            // character reports Applied as false.
            Assert.True(Until(() => Send<CommandState>(HttpMethod.Get, "/staff/admin-commands/" + ids[^1]).Done, step: 1f));
            Assert.Equal(new[] { true, true, true, true, false },
                ids.Select(id => Send<CommandState>(HttpMethod.Get, "/staff/admin-commands/" + id).Applied));
            // One frame delivers the results to the client side before the gold, bag, message and
            // connection checks.
            _w.Run(1);
            Assert.Equal(gold, stats.Gold);
            Assert.Equal(bag + 2, inventory.ServerCountInBag(130));
            Assert.Contains("[GM] Bakım on dakika sonra.", _said);
            Assert.Contains("Bir GM seni oyundan çıkardı.", _said);
            Assert.False(connection.IsActive);
        }

        [Fact]
        public void A_live_rates_row_changes_the_rates_and_the_load_log_reports_each_minute()
        {
            // Putting the rates row changes the live experience and gold rates, and the server
            // applies them within a few seconds.
            string rates(float exp) => JsonConvert.SerializeObject(new RewardRates { Exp = exp, Gold = 1.5f });
            Send<GameConfigEntry>(HttpMethod.Put, "/staff/config/rates", new { Value = rates(2.5f) });
            var log = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is captured so the apply message and the per-minute load line can be
            // matched. The original writer is restored first in the finally block.
            Console.SetOut(log);
            try
            {
                Assert.True(Until(() => LiveConfig.Rates.Exp == 2.5f, step: 1f));
                Assert.Equal(1.5f, LiveConfig.Rates.Gold);
                // 61 simulated seconds give at least one load report, which lists fps, awake and
                // total monsters, and players.
                Advance(61, step: 1f);
            }
            finally
            {
                Console.SetOut(console);
                // The default rates go back in the finally block, and the wait confirms they are 1
                // for both experience and gold before the next test.
                Send<GameConfigEntry>(HttpMethod.Put, "/staff/config/rates", new { Value = JsonConvert.SerializeObject(RewardRates.Default) });
                Assert.True(Until(() => LiveConfig.Rates.Exp == 1f && LiveConfig.Rates.Gold == 1f, step: 1f));
            }
            Assert.Contains("[Valberex] Live config 'rates' applied", log.ToString());
            Assert.Matches(@"\[Valberex\] Load: [\d.]+ fps .*monsters awake \d+/\d+, players \d+\.", log.ToString());
        }

        [Fact]
        public void A_live_loot_row_adds_its_lines_to_the_wolfs_drops()
        {
            PlayerIdentity arda = Login("Arda");
            // The row adds item 130, at chance 1, to the drops of monster type 1.
            Send<GameConfigEntry>(HttpMethod.Put, "/staff/config/loot", new { Value = "{\"1\": [{\"Item\": 130, \"Chance\": 1}]}" });
            try
            {
                Assert.True(Until(() => LiveConfig.Loot.ContainsKey("1"), step: 1f));
                var wolf = MonsterBrain.ServerAll.First(m => m.Definition.TypeId == 1 && m.GetComponent<Health>().IsAlive);
                // A fixed die, so the wolf's own lines never fill the box before the live one.
                World.Set(wolf, "_rng", new System.Random(1));
                wolf.GetComponent<Health>().ServerApplyDamage(int.MaxValue, arda.NetworkObject);
                // The newest box owned by Arda must contain the live line's item.
                Assert.Contains(LootBox.All.Last(b => b.OwnerName == "Arda").Items, i => i.ItemId == 130);
            }
            finally
            {
                // An empty object clears every live loot line; the wait confirms the table is
                // empty before the next test.
                Send<GameConfigEntry>(HttpMethod.Put, "/staff/config/loot", new { Value = "{}" });
                Assert.True(Until(() => LiveConfig.Loot.Count == 0, step: 1f));
            }
        }
    }
}
