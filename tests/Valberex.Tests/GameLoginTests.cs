// Logging in through the example's world: ticket check, spawn from the account data, take-over.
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
            PlayerIdentity body = _w.Login("Kerem");

            Assert.Equal(("Kerem", CharacterClass.Rogue, Nation.AllianceB), (body.DisplayName, body.Class, body.Nation));
            Assert.Equal(10, body.GetComponent<PlayerStats>().Level);
            var items = body.GetComponent<PlayerInventory>().ServerSnapshot();
            Assert.Contains(items, i => i.Slot == 100 && i.ItemId == 33);
            Assert.Contains(items, i => i.Slot == 0 && i.ItemId == 10 && i.Count == 20);

            _w.Run(2);
            Assert.Same(body.gameObject, PlayerController.Local.gameObject);
            var root = _w.World.Hud.GetComponent<UIDocument>().rootVisualElement;
            Assert.Equal("Kerem", root.Q<Label>(null, "v-frame__name").text);
        }

        [Fact]
        public void A_ticket_used_twice_is_refused()
        {
            string ticket = World.Ticket("Selin").JoinTicket;
            var first = _w.Connect(ticket);
            Assert.True(_w.RunUntil(() => first.FirstObject != null));
            GameSession.LastError = null;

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
            PlayerIdentity old = _w.Login("Arda", out var oldConnection);
            var stats = old.GetComponent<PlayerStats>();
            stats.ServerAddGold(250);
            old.GetComponent<PlayerInventory>().ServerSetSlot(5, new ItemStack(130, 2));
            long gold = stats.Gold;

            PlayerIdentity body = _w.Login("Arda");
            _w.Run(1);

            Assert.False(oldConnection.IsActive);
            Assert.True(old == null);
            Assert.Same(body, PlayerIdentity.ServerFind(body.CharacterId));
            Assert.Equal(gold, body.GetComponent<PlayerStats>().Gold);
            Assert.Contains(body.GetComponent<PlayerInventory>().ServerSnapshot(), i => i.Slot == 5 && i.ItemId == 130 && i.Count == 2);
        }
    }
}
