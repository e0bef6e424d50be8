// Logging in through the example's world: ticket check, spawn from the account data, take-over, the save on leaving.
using System.Linq;
using Valberex.Client;
using Valberex.Core;
using Valberex.Example;
using Valberex.Network;
using Valberex.Services;
using Valberex.Shared;
using UnityEngine.UIElements;
using Xunit;

namespace Valberex.Tests
{
    [Collection("World")]
    public sealed class GameLoginTests
    {
        readonly WorldFixture _w;

        public GameLoginTests(WorldFixture world) => _w = world;

        [Fact]
        public void Ticket_login_spawns_the_account_character_and_the_hud_follows_it()
        {
            // Login returns the server-side body built from Kerem's account data, checked here by
            // class, nation, level and two starting slots.
            PlayerIdentity body = _w.Login("Kerem");

            Assert.Equal(("Kerem", CharacterClass.Rogue, Nation.AllianceB), (body.DisplayName, body.Class, body.Nation));
            Assert.Equal(10, body.GetComponent<PlayerStats>().Level);
            var items = body.GetComponent<PlayerInventory>().ServerSnapshot();
            Assert.Contains(items, i => i.Slot == 100 && i.ItemId == 33);
            Assert.Contains(items, i => i.Slot == 0 && i.ItemId == 10 && i.Count == 20);

            // After two runs the client has taken the same body as its local player, and the HUD
            // label with the v-frame__name class shows the character's name.
            _w.Run(2);
            Assert.Same(body.gameObject, PlayerController.Local.gameObject);
            var root = _w.World.Hud.GetComponent<UIDocument>().rootVisualElement;
            Assert.Equal("Kerem", root.Q<Label>(null, "v-frame__name").text);
        }

        [Fact]
        public void A_ticket_used_twice_is_refused()
        {
            // One ticket feeds two connections; the first must have its object before the second
            // one starts.
            string ticket = World.Ticket("Selin").JoinTicket;
            var first = _w.Connect(ticket);
            Assert.True(_w.RunUntil(() => first.FirstObject != null));
            // LastError is static, so it is cleared here; the refusal text asserted below can then
            // only come from the second connection.
            GameSession.LastError = null;

            // The second connection is closed without being authenticated, while the first stays
            // active and Selin keeps a single body on the server.
            var second = _w.Connect(ticket);
            Assert.True(_w.RunUntil(() => !second.IsActive));

            Assert.False(second.IsAuthenticated);
            Assert.Equal("Giriş bileti geçersiz.", GameSession.LastError);
            Assert.True(first.IsActive);
            Assert.Single(PlayerIdentity.ServerPlayers, p => p.DisplayName == "Selin");
        }

        [Fact]
        public void A_second_login_takes_over_the_live_body_state()
        {
            // Gold and slot 5 are changed on the live body only, so the checks below show that the
            // take-over keeps live state instead of reloading the account data.
            PlayerIdentity old = _w.Login("Arda", out var oldConnection);
            var stats = old.GetComponent<PlayerStats>();
            stats.ServerAddGold(250);
            old.GetComponent<PlayerInventory>().ServerSetSlot(5, new ItemStack(130, 2));
            long gold = stats.Gold;

            PlayerIdentity body = _w.Login("Arda");
            _w.Run(1);

            Assert.False(oldConnection.IsActive);
            // Unity's overloaded == reports a destroyed object as null, so this checks that the
            // old body was destroyed.
            Assert.True(old == null);
            Assert.Same(body, PlayerIdentity.ServerFind(body.CharacterId));
            Assert.Equal(gold, body.GetComponent<PlayerStats>().Gold);
            Assert.Contains(body.GetComponent<PlayerInventory>().ServerSnapshot(), i => i.Slot == 5 && i.ItemId == 130 && i.Count == 2);
        }

        [Fact]
        public void Progress_made_before_a_logout_comes_back_at_the_next_login_and_in_the_rankings()
        {
            // Each change below touches a different saved part: inventory, quests, level, national
            // points, skill rank, dungeon ledger, friends and position.
            PlayerIdentity selin = _w.Login("Selin", out var connection);
            var stats = selin.GetComponent<PlayerStats>();
            selin.GetComponent<PlayerShop>().ServerBuy(1, 50, 1);
            selin.GetComponent<PlayerQuests>().ServerAccept(4, 1);
            stats.ServerSetLevel(9);
            stats.ServerAddNationalPoints(7);
            selin.GetComponent<PlayerSkills>().ServerUpgrade(301);
            selin.GetComponent<PlayerDungeon>().ServerLedger.TryUse(DungeonKind.Daily, System.DateTime.UtcNow);
            // The friend add runs inside a frame, and the test waits until the friend list holds
            // that one name.
            World.InFrame(() => selin.GetComponent<PlayerFriends>().ServerAdd("Tuna"));
            Assert.True(_w.RunUntil(() => selin.GetComponent<PlayerFriends>().ServerSnapshot().Count == 1));
            selin.GetComponent<PlayerTravel>().ServerTeleport(new UnityEngine.Vector3(12, 0, -20));

            // Leaving saves the character; the account service's rankings are polled until Selin
            // shows with level 9 and 7 national points.
            connection.Disconnect(true);
            var rankings = new AccountApi(World.AccountServiceUrl);
            Assert.True(_w.RunUntil(() => rankings.GetRankingsAsync().GetAwaiter().GetResult().Value.ByNationalPoints
                .Exists(r => r.Name == "Selin" && r.Level == 9 && r.NationalPoints == 7)));

            // fromSeed: false logs in from the saved account data instead of the seed data, so
            // everything asserted below came back through the save.
            selin = _w.Login("Selin", out _, fromSeed: false);
            stats = selin.GetComponent<PlayerStats>();
            var position = selin.transform.position;
            Assert.Equal((2450L, 9, 7, 12f, -20f), (stats.Gold, stats.Level, stats.NationalPoints, position.x, position.z));
            Assert.Contains(selin.GetComponent<PlayerInventory>().ServerSnapshot(), i => i.ItemId == 50);
            Assert.Equal(new[] { "Tuna" }, selin.GetComponent<PlayerFriends>().ServerSnapshot());
            Assert.Equal(QuestState.Active, selin.GetComponent<PlayerQuests>().ClientQuests[1].State);
            Assert.Equal(2, selin.GetComponent<PlayerSkills>().ClientRank(301));
            Assert.Equal(2, selin.GetComponent<PlayerDungeon>().ServerLedger.EntriesLeft(DungeonKind.Daily, System.DateTime.UtcNow));
        }
    }
}
