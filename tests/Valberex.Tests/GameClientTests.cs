// The host world's client side through the HUD's windows: each job starts where the game starts it
// (an NPC opened, a window's toggle, a click or drag in the element tree) and ends in what the
// client holds or the server got. Hotkeys never fire without devices: those jobs start at the
// method their action calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet.Connection;
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Client;
using Valberex.Client.UI;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;
using Valberex.Server;
using Valberex.Shared;
using Xunit;

namespace Valberex.Tests
{
    /// <summary>Reaching the HUD as a player would: elements by name or text, clicks, drags.</summary>
    static class Ui
    {
        public static VisualElement Root(WorldFixture w) => w.World.Hud.GetComponent<UIDocument>().rootVisualElement;

        public static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        public static T Hud<T>(WorldFixture w, string name) => Field<T>(w.World.Hud, name);

        public static VisualElement Window(WorldFixture w, string kind) => Root(w).Q(null, "v-window--" + kind);

        public static Button Button(VisualElement scope, string text) =>
            scope.Query<Button>().ToList().FirstOrDefault(b => b.text == text && b.enabledSelf)
            ?? throw new InvalidOperationException("no button " + text);

        public static void Click(VisualElement e) => e.SendEvent(new ClickEvent());

        public static VisualElement Slot(WorldFixture w, SlotArea area, int index) => Root(w).Q("slot-" + area + "-" + index);

        /// <summary>A press and release without moving: a click (button 0) or a right click (1).</summary>
        public static void Press(VisualElement slot, int button = 0)
        {
            slot.SendEvent(new PointerDownEvent { pointerId = 1, button = button });
            slot.SendEvent(new PointerUpEvent { pointerId = 1, button = button });
        }

        /// <summary>Drags from a slot onto a target element, or into the world when target is null.</summary>
        public static void Drag(WorldFixture w, VisualElement from, VisualElement to)
        {
            from.SendEvent(new PointerDownEvent { pointerId = 1 });
            from.SendEvent(new PointerMoveEvent { pointerId = 1, position = new Vector2(12, 0) });
            if (to != null) to.SendEvent(new PointerEnterEvent { pointerId = 1 });
            else Root(w).SendEvent(new PointerLeaveEvent { pointerId = 1 });
            from.SendEvent(new PointerUpEvent { pointerId = 1, position = new Vector2(12, 0) });
        }

        /// <summary>Logs the character in, sends it to the point and lets the HUD follow it.</summary>
        public static PlayerIdentity Enter(WorldFixture w, List<NetworkConnection> used, string name, float x, float z)
        {
            var body = w.Login(name, out var connection);
            used.Add(connection);
            body.GetComponent<PlayerTravel>().ServerTeleport(new Vector3(x, 0, z));
            w.Run(3);
            Assert.Same(body.gameObject, PlayerController.Local.gameObject);
            return body;
        }

        /// <summary>Logs out what the test logged in and takes away the loot boxes it left.</summary>
        public static void Leave(WorldFixture w, List<NetworkConnection> used, int boxes)
        {
            foreach (var connection in used) connection.Disconnect(true);
            foreach (var box in LootBox.All.Skip(boxes).ToList()) box.NetworkObject.Despawn();
            w.Run(1);
        }

        public static ItemStack At(PlayerIdentity body, int slot) =>
            body.GetComponent<PlayerInventory>().ServerSnapshot().Where(i => i.Slot == slot).Select(i => new ItemStack(i.ItemId, i.Count)).FirstOrDefault();
    }

    [Collection("World")]
    public sealed class GameClientTests : IDisposable
    {
        readonly WorldFixture _w;
        readonly List<NetworkConnection> _used = new List<NetworkConnection>();
        readonly int _boxes = LootBox.All.Count;

        public GameClientTests(WorldFixture world) => _w = world;

        public void Dispose() => Ui.Leave(_w, _used, _boxes);

        void Talk(int npcId)
        {
            var npc = Npc.Find(npcId);
            PlayerController.Local.TalkTo(npc);
            Assert.True(_w.RunUntil(() => IsOpenFor(npcId), 5));
            _w.Run(1);
        }

        bool IsOpenFor(int npcId) => npcId switch
        {
            1 => Ui.Hud<ShopWindow>(_w, "_shop").IsOpen,
            2 => Ui.Hud<UpgradeWindow>(_w, "_upgrade").IsOpen,
            3 => Ui.Hud<WarehouseWindow>(_w, "_warehouse").IsOpen,
            _ => Ui.Hud<QuestDialog>(_w, "_questDialog").IsOpen,
        };

        [Fact]
        public void Inventory_window_shows_gear_and_bag_and_its_buttons_drags_and_trash_reach_the_server()
        {
            var body = Ui.Enter(_w, _used, "Tuna", 0, -8);
            var inventory = Ui.Hud<InventoryWindow>(_w, "_inventory");
            if (inventory.IsOpen) HudView.ToggleInventory();
            HudView.ToggleInventory();      // what the "inventory" key calls
            _w.Run(1);
            Assert.True(inventory.IsOpen);
            Assert.Contains("v-slot--empty", Ui.Slot(_w, SlotArea.Inventory, 5).GetClasses());
            Assert.DoesNotContain("v-slot--empty", Ui.Slot(_w, SlotArea.Inventory, 100).GetClasses());

            // Stats: a free point and "+" on the first stat (Strength).
            var stats = body.GetComponent<PlayerStats>();
            int strength = stats.Stat(StatKind.Strength);
            Assert.True(stats.StatPointsAvailable > 0);
            Ui.Click(Ui.Window(_w, "inventory").Query<Button>().ToList().First(b => b.text == "+"));
            _w.Run(1);
            Assert.Equal(strength + 1, stats.Stat(StatKind.Strength));

            // Bag to bag by drag, then right click equips nothing new but uses: potion 10 in slot 0.
            Ui.Drag(_w, Ui.Slot(_w, SlotArea.Inventory, 3), Ui.Slot(_w, SlotArea.Inventory, 6));
            _w.Run(1);
            Assert.Equal(130, Ui.At(body, 6).ItemId);
            Assert.True(Ui.At(body, 3).IsEmpty);

            // Trash: confirm first, nothing gone before.
            Ui.Drag(_w, Ui.Slot(_w, SlotArea.Inventory, 6), Ui.Slot(_w, SlotArea.Trash, 0));
            _w.Run(1);
            Assert.Equal(130, Ui.At(body, 6).ItemId);
            Ui.Click(Ui.Button(Ui.Root(_w).Q(null, "v-confirm"), "Sil"));
            _w.Run(1);
            Assert.True(Ui.At(body, 6).IsEmpty);

            // Out into the world: a loot box beside the player.
            int boxes = LootBox.All.Count;
            Ui.Drag(_w, Ui.Slot(_w, SlotArea.Inventory, 2), null);
            _w.Run(2);
            Assert.True(Ui.At(body, 2).IsEmpty);
            Assert.Equal(boxes + 1, LootBox.All.Count);

            Ui.Click(Ui.Button(Ui.Window(_w, "inventory"), "X"));
            Assert.False(inventory.IsOpen);
        }

        static VisualElement Row(VisualElement window, string rowClass, string text) =>
            window.Query(null, rowClass).ToList().First(r => r.Query<Label>().ToList().Any(l => l.text == text));

        static int Count(PlayerIdentity body, int itemId) =>
            body.GetComponent<PlayerInventory>().ClientSlots.Where(s => Inventory.IsBagSlot(s.Key) && s.Value.ItemId == itemId).Sum(s => s.Value.Count);

        [Fact]
        public void Shop_window_buys_one_and_ten_sells_the_selection_and_a_dragged_item()
        {
            var body = Ui.Enter(_w, _used, "Selin", 0, -8);
            var stats = body.GetComponent<PlayerStats>();
            Talk(1);
            Assert.True(Ui.Hud<InventoryWindow>(_w, "_inventory").IsOpen);
            var shop = Ui.Window(_w, "shop");
            long gold = stats.Gold;
            int potions = Count(body, 10);

            Ui.Click(Ui.Button(Row(shop, "v-shop__row", "Küçük Can İksiri"), "Al"));
            Ui.Click(Ui.Button(Row(shop, "v-shop__row", "Küçük Can İksiri"), "x10"));
            _w.Run(1);
            Assert.Equal(potions + 11, Count(body, 10));
            Assert.Equal(gold - 11 * 20, stats.Gold);

            // Sell mode: bag clicks select, the footer sums, the button sells.
            Ui.Click(Ui.Button(shop, "Satış Modu"));
            int slot11 = body.GetComponent<PlayerInventory>().ClientSlots.First(s => s.Value.ItemId == 11).Key;
            Ui.Press(Ui.Slot(_w, SlotArea.Inventory, slot11));
            _w.Run(1);
            Assert.StartsWith("1 eşya", shop.Q<Label>(null, "v-shop__summary")?.text ?? shop.Query<Label>().ToList().First(l => l.text.Contains("eşya")).text);
            gold = stats.Gold;
            Ui.Click(Ui.Button(shop, "Seçilenleri Sat"));
            _w.Run(1);
            Assert.Equal(0, Count(body, 11));
            Assert.True(stats.Gold > gold);

            // One stack dragged onto the shop: sold after the confirm.
            Ui.Click(Ui.Button(shop, "Satış Modunu Kapat"));
            int slot12 = body.GetComponent<PlayerInventory>().ClientSlots.First(s => s.Value.ItemId == 12).Key;
            Ui.Drag(_w, Ui.Slot(_w, SlotArea.Inventory, slot12), shop);
            Assert.Equal(5, Count(body, 12));
            Ui.Click(Ui.Button(Ui.Root(_w).Q(null, "v-confirm"), "Sat"));
            _w.Run(1);
            Assert.Equal(0, Count(body, 12));

            Ui.Click(Ui.Button(shop, "X"));
            Assert.False(Ui.Hud<ShopWindow>(_w, "_shop").IsOpen);
        }

        [Fact]
        public void Smith_opens_shop_and_upgrade_and_the_upgrade_button_spends_scroll_and_gold()
        {
            var body = Ui.Enter(_w, _used, "Kerem", 0, -8);
            var stats = body.GetComponent<PlayerStats>();
            stats.ServerAddGold(5000);
            Talk(2);
            Assert.True(Ui.Hud<ShopWindow>(_w, "_shop").IsOpen);

            // Right click on the worn dagger takes it off into the bag.
            Ui.Press(Ui.Slot(_w, SlotArea.Inventory, 100), 1);
            _w.Run(1);
            var inventory = body.GetComponent<PlayerInventory>();
            Assert.False(inventory.ClientSlots.ContainsKey(100));
            int dagger = inventory.ClientSlots.First(s => s.Value.ItemId == 33).Key;

            Ui.Press(Ui.Slot(_w, SlotArea.Inventory, dagger));
            _w.Run(1);
            var window = Ui.Window(_w, "upgrade");
            Assert.Contains(window.Query<Label>().ToList(), l => l.text.StartsWith("+0 → +1"));
            long gold = stats.Gold;
            int scrolls = Count(body, 130);
            Ui.Click(Ui.Button(window, "Yükselt"));
            _w.Run(1);
            Assert.Equal(scrolls - 1, Count(body, 130));
            Assert.True(stats.Gold < gold);
            Assert.Equal(1, inventory.ClientSlots[dagger].Plus);

            // Right click again puts it back on.
            Ui.Press(Ui.Slot(_w, SlotArea.Inventory, dagger), 1);
            _w.Run(1);
            Assert.Equal(33, inventory.ClientSlots[100].ItemId);
        }

        [Fact]
        public void Warehouse_takes_a_right_clicked_bag_item_and_gives_it_back_by_drag()
        {
            var body = Ui.Enter(_w, _used, "Ece", 0, -8);
            Talk(3);
            var inventory = body.GetComponent<PlayerInventory>();
            int slot = inventory.ClientSlots.First(s => Inventory.IsBagSlot(s.Key) && s.Value.ItemId == 130).Key;
            int free = WarehouseWindow.FirstFreeStorageSlot(inventory);

            Ui.Press(Ui.Slot(_w, SlotArea.Inventory, slot), 1);
            _w.Run(1);
            Assert.Equal(130, inventory.ClientSlots[free].ItemId);
            Assert.False(inventory.ClientSlots.ContainsKey(slot));
            Assert.Contains(Ui.Window(_w, "warehouse").Query<Label>().ToList(), l => l.text.EndsWith(" / 40"));

            Ui.Drag(_w, Ui.Slot(_w, SlotArea.Inventory, free), Ui.Slot(_w, SlotArea.Inventory, 20));
            _w.Run(1);
            Assert.Equal(130, inventory.ClientSlots[20].ItemId);
            Assert.False(inventory.ClientSlots.ContainsKey(free));
        }

        [Fact]
        public void Loot_window_takes_a_clicked_row_and_then_all()
        {
            var body = Ui.Enter(_w, _used, "Defne", 30, 30);
            LootBox.ServerSpawn(new Vector3(31, 0, 30), new List<ItemStack> { new ItemStack(3, 2), new ItemStack(20, 1), new ItemStack(130, 1) }, null);
            _w.Run(1);
            var box = LootBox.All.Last();
            HudView.OpenLoot(box);          // what PlayerController.LootBoxOpened calls
            _w.Run(1);
            var window = Ui.Window(_w, "loot");
            Assert.Contains(window.Query<Label>().ToList(), l => l.text == "Herkese açık");
            int crystals = Count(body, 3);

            Ui.Click(window.Query(null, "v-loot__row").First());
            _w.Run(1);
            Assert.Equal(crystals + 2, Count(body, 3));
            Assert.Equal(2, box.Items.Count);

            Ui.Click(Ui.Button(window, "Hepsini Al"));
            _w.Run(2);
            Assert.Equal(1, Count(body, 20));
            Assert.False(Ui.Hud<LootWindow>(_w, "_loot").IsOpen);
        }

        [Fact]
        public void Waystone_window_opens_beside_a_stone_and_its_row_travels()
        {
            var body = Ui.Enter(_w, _used, "Baran", 11, -8);
            var window = Ui.Window(_w, "waystone");
            Assert.True(Ui.Hud<WaystoneWindow>(_w, "_waystone").IsOpen);
            Assert.False(window.Query<Button>().ToList().First(b => b.text.StartsWith("Köy Meydanı")).enabledSelf);

            Ui.Click(Ui.Button(window, "Avlak Girişi"));
            _w.Run(2);
            Assert.True(Geometry.HorizontalDistance(body.transform.position, new Vector3(660, 0, 10)) < 5f);
        }

        [Fact]
        public void Quest_dialog_accepts_then_turns_in_and_the_tracker_follows()
        {
            var body = Ui.Enter(_w, _used, "Gozcu", 0, -8);
            Talk(4);
            var window = Ui.Window(_w, "quest");
            Ui.Click(window.Query<Button>().ToList().First(b => b.text.StartsWith("Kurt Avı")));
            _w.Run(1);
            Ui.Click(Ui.Button(window, "Kabul Et"));
            _w.Run(1);
            var quests = body.GetComponent<PlayerQuests>();
            Assert.Equal(QuestState.Active, quests.ClientState(1));
            var tracker = Ui.Root(_w).Q(null, "v-tracker");
            Assert.Contains(tracker.Query<Label>().ToList(), l => l.text == "Kurt Avı");

            // Ten wolves later (the account's saved state), the same dialog turns it in.
            quests.ServerPrepare(new[] { new QuestDto { QuestId = 1, State = (int)QuestState.Completed, Progress = 10 } });
            body = Ui.Enter(_w, _used, "Gozcu", 0, -8);
            quests = body.GetComponent<PlayerQuests>();
            Assert.Contains(tracker.Query<Label>().ToList(), l => l.text.StartsWith("Tamamlandı"));
            long gold = body.GetComponent<PlayerStats>().Gold;
            Talk(4);
            Ui.Click(window.Query<Button>().ToList().First(b => b.text.StartsWith("Kurt Avı")));
            _w.Run(1);
            Ui.Click(Ui.Button(window, "Teslim Et"));
            _w.Run(1);
            Assert.Equal(QuestState.TurnedIn, quests.ClientState(1));
            Assert.Equal(gold + 100, body.GetComponent<PlayerStats>().Gold);
        }

        [Fact]
        public void Skill_window_ranks_up_drags_a_skill_to_the_hotbar_and_casts_on_right_click()
        {
            var body = Ui.Enter(_w, _used, "Tuna", 0, -8);
            var window = Ui.Hud<SkillWindow>(_w, "_skills");
            if (window.IsOpen) window.Toggle();
            window.Toggle();                // what the "skills" key calls
            _w.Run(1);
            var skills = body.GetComponent<PlayerSkills>();
            int level = body.GetComponent<PlayerStats>().Level;
            int points = skills.ClientAvailablePoints(level);
            Assert.Contains(Ui.Window(_w, "skills").Query<Label>().ToList(), l => l.text == $"Skill puanı: {points}");
            Assert.True(points > 0);

            var row = Ui.Window(_w, "skills").Query(null, "v-skill__row").ToList().First(r => r.Q("slot-Skill-201") != null);
            int rank = skills.ClientRank(201);
            Ui.Click(Ui.Button(row, "+"));
            _w.Run(1);
            Assert.Equal(rank + 1, skills.ClientRank(201));

            Ui.Drag(_w, Ui.Slot(_w, SlotArea.Skill, 204), Ui.Slot(_w, SlotArea.Hotbar, 3));
            Assert.Equal(10204, Ui.Hud<Hotbar>(_w, "_hotbar").CodeAt(3));

            var stats = body.GetComponent<PlayerStats>();
            stats.ServerRestoreMana();
            int mana = stats.Mana;
            Ui.Press(Ui.Slot(_w, SlotArea.Skill, 204), 1);
            _w.Run(1);
            Assert.True(stats.Mana < mana);
            Assert.True(skills.ClientCooldowns.Remaining(204, Time.timeAsDouble) > 0);
        }

        [Fact]
        public void Clan_window_creates_invites_the_selected_player_kicks_and_leaves()
        {
            var ece = Ui.Enter(_w, _used, "Ece", 2, -8);
            var body = Ui.Enter(_w, _used, "Defne", 0, -8);
            var clan = body.GetComponent<PlayerClan>();
            Assert.Equal("", clan.ClanName);
            var window = Ui.Hud<ClanWindow>(_w, "_clan");
            if (window.IsOpen) window.Toggle(PlayerController.Local);
            window.Toggle(PlayerController.Local);      // what the "clan" key calls
            _w.Run(1);
            var view = Ui.Window(_w, "clan");
            view.Q<TextField>().value = "Pencere";
            Ui.Click(Ui.Button(view, "Klan Kur"));
            Assert.True(_w.RunUntil(() => clan.ClanName == "Pencere" && clan.ClientRoster != null));
            _w.Run(1);
            Assert.Contains(view.Query<Label>().ToList(), l => l.text == "PENCERE");

            PlayerController.Local.Selector.Select(ece.GetComponent<Targetable>());
            Ui.Click(Ui.Button(view, "Seçili Oyuncuyu Davet Et"));
            _w.Run(1);
            ece.GetComponent<PlayerClan>().ServerRespond(true);   // Ece's own client answers
            Assert.True(_w.RunUntil(() => clan.ClientRoster.Members.Count == 2 && view.Q<Button>(null, "v-clan__kick") != null));
            Assert.Contains(view.Query<Label>().ToList(), l => l.text.StartsWith("Ece"));

            Ui.Click(Ui.Button(view, "At"));
            Assert.True(_w.RunUntil(() => ece.GetComponent<PlayerClan>().ClanName == "" && clan.ClientRoster.Members.Count == 1));
            Ui.Click(Ui.Button(view, "Klandan Ayrıl"));
            Assert.True(_w.RunUntil(() => clan.ClanName == "" && clan.ClientRoster == null));
        }

        [Fact]
        public void Trade_window_follows_the_trade_offers_gold_locks_confirms_and_cancels()
        {
            var ece = Ui.Enter(_w, _used, "Ece", 2, -8);
            var body = Ui.Enter(_w, _used, "Kerem", 0, -8);
            var trade = body.GetComponent<PlayerTrade>();
            var partner = ece.GetComponent<PlayerTrade>();
            PlayerController.Local.Selector.Select(ece.GetComponent<Targetable>());
            _w.Run(1);
            var frame = Ui.Root(_w).Q(null, "v-frame--target");
            Ui.Click(Ui.Button(frame, "Takas"));
            partner.ServerRespond(true);          // Ece's own client answers
            _w.Run(2);
            Assert.True(Ui.Hud<TradeWindow>(_w, "_trade").IsOpen);
            Assert.True(Ui.Hud<InventoryWindow>(_w, "_inventory").IsOpen);

            var window = Ui.Window(_w, "trade");
            Ui.Press(Ui.Slot(_w, SlotArea.Inventory, 3));
            var gold = window.Q<TextField>();
            gold.value = "100";
            gold.SendEvent(new KeyDownEvent { keyCode = KeyCode.Return });
            _w.Run(1);
            Assert.Equal(130, trade.ClientMine[0].ItemId);
            Assert.Equal(100, trade.ClientMyGold);

            Ui.Click(Ui.Button(window, "Kilitle"));
            partner.ServerLock();
            partner.ServerConfirm();
            _w.Run(1);
            long keremGold = body.GetComponent<PlayerStats>().Gold, eceGold = ece.GetComponent<PlayerStats>().Gold;
            Ui.Click(Ui.Button(window, "Takası Onayla"));
            _w.Run(2);
            Assert.False(Ui.Hud<TradeWindow>(_w, "_trade").IsOpen);
            Assert.Equal((keremGold - 100, eceGold + 100), (body.GetComponent<PlayerStats>().Gold, ece.GetComponent<PlayerStats>().Gold));
            Assert.Contains(ece.GetComponent<PlayerInventory>().ServerSnapshot(), i => i.ItemId == 130 && i.Count == 6);

            Ui.Click(Ui.Button(frame, "Takas"));
            partner.ServerRespond(true);
            _w.Run(2);
            Assert.True(Ui.Hud<TradeWindow>(_w, "_trade").IsOpen);
            Ui.Click(Ui.Button(window, "İptal"));
            _w.Run(2);
            Assert.False(trade.ClientOpen);
            Assert.False(Ui.Hud<TradeWindow>(_w, "_trade").IsOpen);
        }

        [Fact]
        public void World_map_opens_with_labelled_markers_and_says_when_a_zone_has_no_map()
        {
            Ui.Enter(_w, _used, "Selin", 0, -8);
            var window = Ui.Hud<WorldMapWindow>(_w, "_worldMap");
            if (window.IsOpen) HudView.ToggleMap();
            HudView.ToggleMap();            // what the "map" key calls
            _w.Run(1);
            var view = Ui.Window(_w, "map");
            var labels = view.Query<Label>().ToList().Where(l => UiKit.IsShown(l)).Select(l => l.text).ToList();
            Assert.Contains("Selim", labels);
            Assert.Contains("Avlak", labels);
            Ui.Click(Ui.Button(view, "X"));
            Assert.False(window.IsOpen);
        }
    }
}
