// The host world's HUD windows: each job starts where the game starts it (an NPC talked to, a click or
// drag in the element tree; a key's job at the method its action calls) and ends in what the client
// holds or the server got.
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

namespace Valberex.Tests;

/// <summary>Reaching the HUD as a player would: elements by name or text, clicks, drags.</summary>
static class Ui
{
    /// <summary>
    /// Set by Enter and read by Root and every helper built on it. Enter must run before any of
    /// them, or W is null and the first query throws.
    /// </summary>
    static WorldFixture W;

    /// <summary>
    /// Every query below starts from this root, so elements outside the HUD's UIDocument are never
    /// found.
    /// </summary>
    public static VisualElement Root => W.World.Hud.GetComponent<UIDocument>().rootVisualElement;

    /// <summary>
    /// Reads a private instance field by reflection. Only fields declared on the object's runtime
    /// type are searched, not private fields of its base classes. A wrong name makes GetField
    /// return null, so GetValue throws, and a wrong T throws InvalidCastException.
    /// </summary>
    public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

    /// <summary>
    /// Pulls a HUD window object out of the Hud component's private field; for example,
    /// "_inventory" gives the InventoryWindow whose IsOpen the tests check.
    /// </summary>
    public static T Hud<T>(string name) => Field<T>(W.World.Hud, name);

    /// <summary>
    /// Finds the first element under Root carrying the class "v-window--" + kind, so Window("shop")
    /// matches "v-window--shop". It returns null when no such element exists.
    /// </summary>
    public static VisualElement Window(string kind) => Root.Q(null, "v-window--" + kind);

    /// <summary>
    /// ToList runs the query once, before the texts are projected.
    /// </summary>
    public static IEnumerable<string> Labels(VisualElement e) => e.Query<Label>().ToList().Select(l => l.text);

    /// <summary>
    /// Only a button with this exact text and its own enabled flag set is taken, so a disabled
    /// button with the same caption is skipped. No match throws here, so the test fails at the tap
    /// and not at a later assert.
    /// </summary>
    public static Button Button(VisualElement scope, string text) =>
        scope.Query<Button>().ToList().FirstOrDefault(b => b.text == text && b.enabledSelf)
        ?? throw new InvalidOperationException("no button " + text);

    /// <summary>
    /// The ClickEvent goes straight to the element with no pointer events before it, so only click
    /// handlers react.
    /// </summary>
    public static void Click(VisualElement e) => e.SendEvent(new ClickEvent());

    public static void Tap(VisualElement scope, string text) => Click(Button(scope, text));

    /// <summary>
    /// Slot names come from the enum's name and the index: Slot(SlotArea.Inventory, 3) looks up
    /// "slot-Inventory-3".
    /// </summary>
    public static VisualElement Slot(SlotArea area, int index) => Root.Q("slot-" + area + "-" + index);

    /// <summary>
    /// Button 0 is a left press and 1 a right press; the tests use right presses to take off, put
    /// on, store and cast.
    /// </summary>
    public static void Press(VisualElement slot, int button = 0)
    {
        // Down and up share the pointer id with no move in between, so the slot sees a press
        // rather than a drag.
        slot.SendEvent(new PointerDownEvent { pointerId = 1, button = button });
        slot.SendEvent(new PointerUpEvent { pointerId = 1, button = button });
    }

    /// <summary>Drags from a slot onto the target, or into the world (null).</summary>
    public static void Drag(VisualElement from, VisualElement to)
    {
        // Unlike Press, a move comes between down and up, so the slot sees motion and treats the
        // gesture as a drag.
        from.SendEvent(new PointerDownEvent { pointerId = 1 });
        from.SendEvent(new PointerMoveEvent { pointerId = 1, position = new Vector2(12, 0) });
        // The enter on the target marks where the drop lands. With no target, a leave on Root
        // stands for the pointer leaving the HUD, which the tests treat as a drop into the world.
        if (to != null) to.SendEvent(new PointerEnterEvent { pointerId = 1 });
        else Root.SendEvent(new PointerLeaveEvent { pointerId = 1 });
        // The up goes to the source slot, not the target, so the drop is resolved from the target
        // recorded by the enter or leave.
        from.SendEvent(new PointerUpEvent { pointerId = 1, position = new Vector2(12, 0) });
    }

    /// <summary>Logs the character in, sends it to the point and lets the HUD follow it.</summary>
    public static PlayerIdentity Enter(WorldFixture w, List<NetworkConnection> used, string name, float x, float z)
    {
        // Each Enter overwrites W, so later helpers query the HUD of the world passed most
        // recently.
        W = w;
        var body = w.Login(name, out var connection);
        // The connection is recorded so that Leave disconnects it, including a second login of the
        // same name.
        used.Add(connection);
        body.GetComponent<PlayerTravel>().ServerTeleport(new Vector3(x, 0, z));
        // Three frames let the login and the teleport reach the client before the check below.
        w.Run(3);
        // Each new login becomes the local player; when a test enters several characters, the HUD
        // follows the last one entered.
        Assert.Same(body.gameObject, PlayerController.Local.gameObject);
        return body;
    }

    public static void Leave(WorldFixture w, List<NetworkConnection> used, int boxes)
    {
        Example.World.InFrame(() => used.ForEach(c => c.Disconnect(true)));      // the save awaits in the loop
        w.Run(1);
        // Only boxes beyond the count taken when the test began are despawned. With 4 boxes at the
        // start and 6 now, the last 2 go, so new boxes must be at the end of All.
        foreach (var box in LootBox.All.Skip(boxes).ToList()) box.NetworkObject.Despawn();
        // A further frame lets the despawns finish before the next test starts.
        w.Run(1);
    }

    /// <summary>
    /// Only bag slots are summed, so worn items and storage slots are left out. For example, two
    /// bag stacks of item 10 holding 5 and 3 give 8.
    /// </summary>
    public static int Count(PlayerIdentity body, int itemId) =>
        body.GetComponent<PlayerInventory>().ClientSlots.Where(s => Inventory.IsBagSlot(s.Key) && s.Value.ItemId == itemId).Sum(s => s.Value.Count);

    /// <summary>
    /// Searches every client slot, not only bag slots, and throws when the item is nowhere.
    /// </summary>
    public static int SlotOf(PlayerIdentity body, int itemId) => body.GetComponent<PlayerInventory>().ClientSlots.First(s => s.Value.ItemId == itemId).Key;

    /// <summary>
    /// Returns 0 for a missing slot, so the tests can compare with 0 to show that a slot was
    /// emptied.
    /// </summary>
    public static int Id(PlayerIdentity body, int slot) => body.GetComponent<PlayerInventory>().ClientSlots.TryGetValue(slot, out var s) ? s.ItemId : 0;
}

/// <summary>
/// xUnit runs the tests of one collection one at a time. That ordering is what makes the static
/// Ui.W and the single PlayerController.Local usable here.
/// </summary>
[Collection("World")]
public sealed class GameClientTests : IDisposable
{
    readonly WorldFixture _w;
    readonly List<NetworkConnection> _used = new List<NetworkConnection>();
    /// <summary>
    /// xUnit makes a new instance for each test, so this count is taken at that test's start and
    /// Dispose removes only the boxes the test spawned.
    /// </summary>
    readonly int _boxes = LootBox.All.Count;

    public GameClientTests(WorldFixture world) => _w = world;

    /// <summary>
    /// Runs after each test, whether it passed or failed.
    /// </summary>
    public void Dispose() => Ui.Leave(_w, _used, _boxes);

    /// <summary>
    /// The index is the inventory slot key, the same number space as ClientSlots. The tests use 100
    /// for the worn weapon and 200 to 239 for storage.
    /// </summary>
    VisualElement Bag(int i) => Ui.Slot(SlotArea.Inventory, i);

    /// <summary>Walks up to the NPC and talks, as a click on it does; its window opens.</summary>
    VisualElement Talk(int npcId, string window)
    {
        // The window is opened through the local player's TalkTo, not by clicking the NPC.
        PlayerController.Local.TalkTo(Npc.Find(npcId));
        // Fails the test when the window has not shown within the limit of 5 passed to RunUntil.
        Assert.True(_w.RunUntil(() => UiKit.IsShown(Ui.Window(window)), 5));
        // One more frame after the window shows, before the caller reads its contents.
        _w.Run(1);
        return Ui.Window(window);
    }

    /// <summary>
    /// Takes the first element with rowClass that holds a Label with exactly this text; First
    /// throws when no row matches.
    /// </summary>
    static VisualElement Row(VisualElement window, string rowClass, string text) =>
        window.Query(null, rowClass).ToList().First(r => r.Query<Label>().ToList().Any(l => l.text == text));

    [Fact]
    public void Inventory_window_stat_button_drags_trash_and_world_drop()
    {
        // The point (0, -8) is where most tests start, and Talk to NPCs 1 to 4 works from there.
        var body = Ui.Enter(_w, _used, "Tuna", 0, -8);
        var inventory = Ui.Hud<InventoryWindow>("_inventory");
        // Closes an open inventory first, so the toggle below always opens it.
        if (inventory.IsOpen) HudView.ToggleInventory();
        HudView.ToggleInventory();      // what the "inventory" key calls
        _w.Run(1);
        Assert.True(inventory.IsOpen);
        // The worn slot 100 holds an item as soon as the character logs in.
        Assert.DoesNotContain("v-slot--empty", Bag(100).GetClasses());

        // A free stat point spent on the first stat's "+" (Strength).
        var stats = body.GetComponent<PlayerStats>();
        int strength = stats.Stat(StatKind.Strength);
        Assert.True(stats.StatPointsAvailable > 0);
        // Takes the first "+" in the window's tree order, which the assert ties to Strength.
        Ui.Click(Ui.Window("inventory").Query<Button>().ToList().First(b => b.text == "+"));
        _w.Run(1);
        Assert.Equal(strength + 1, stats.Stat(StatKind.Strength));

        // Bag to bag; onto the trash, gone only after the confirm; out into the world, a loot box.
        Ui.Drag(Bag(3), Bag(6));
        _w.Run(1);
        // After the drag, slot 3 is empty and slot 6 holds item 130; the tuple checks both in one
        // assert.
        Assert.Equal((0, 130), (Ui.Id(body, 3), Ui.Id(body, 6)));
        Ui.Drag(Bag(6), Ui.Slot(SlotArea.Trash, 0));
        _w.Run(1);
        // Dropping on the trash alone removes nothing; the item stays until the confirm dialog's
        // button is tapped.
        Assert.Equal(130, Ui.Id(body, 6));
        Ui.Tap(Ui.Root.Q(null, "v-confirm"), "Sil");
        _w.Run(1);
        Assert.Equal(0, Ui.Id(body, 6));
        int boxes = LootBox.All.Count;
        Ui.Drag(Bag(2), null);
        // Two frames let the spawned box reach the client before it is counted.
        _w.Run(2);
        Assert.Equal((0, boxes + 1), (Ui.Id(body, 2), LootBox.All.Count));
    }

    [Fact]
    public void Shop_window_buys_sells_the_selection_and_a_dragged_stack()
    {
        var body = Ui.Enter(_w, _used, "Selin", 0, -8);
        var stats = body.GetComponent<PlayerStats>();
        var shop = Talk(1, "shop");
        // Talking to the shop NPC also opens the inventory, so bag slots can be clicked in sell
        // mode.
        Assert.True(Ui.Hud<InventoryWindow>("_inventory").IsOpen);
        long gold = stats.Gold;
        int potions = Ui.Count(body, 10);

        Ui.Tap(Row(shop, "v-shop__row", "Küçük Can İksiri"), "Al");
        Ui.Tap(Row(shop, "v-shop__row", "Küçük Can İksiri"), "x10");
        _w.Run(1);
        Assert.Equal(potions + 11, Ui.Count(body, 10));
        // One single buy and one ten-buy make 11 potions at 20 gold each, so the gold drops by
        // 220.
        Assert.Equal(gold - 11 * 20, stats.Gold);

        // Sell mode: bag clicks select, the footer sums, the button sells.
        Ui.Tap(shop, "Satış Modu");
        // A left press on a bag slot selects it while sell mode is on, instead of using the item.
        Ui.Press(Bag(Ui.SlotOf(body, 11)));
        _w.Run(1);
        Assert.Contains(shop.Query<Label>().ToList(), l => l.text.StartsWith("1 eşya  ·  "));
        gold = stats.Gold;
        Ui.Tap(shop, "Seçilenleri Sat");
        _w.Run(1);
        // The selected stack of item 11 is sold in full, so none is left in the bag.
        Assert.Equal(0, Ui.Count(body, 11));
        Assert.True(stats.Gold > gold);

        // One stack dragged onto the shop: sold after the confirm.
        Ui.Tap(shop, "Satış Modunu Kapat");
        Ui.Drag(Bag(Ui.SlotOf(body, 12)), shop);
        // Checked without running a frame: the drag alone has not sold anything yet.
        Assert.NotEqual(0, Ui.Count(body, 12));
        Ui.Tap(Ui.Root.Q(null, "v-confirm"), "Sat");
        _w.Run(1);
        Assert.Equal(0, Ui.Count(body, 12));
    }

    [Fact]
    public void Smith_window_upgrades_a_selected_item_taken_off_by_right_click()
    {
        var body = Ui.Enter(_w, _used, "Kerem", 0, -8);
        var stats = body.GetComponent<PlayerStats>();
        // Gold is added on the server, so the upgrade cost is met whatever the character started
        // with.
        stats.ServerAddGold(5000);
        var window = Talk(2, "upgrade");
        Assert.True(Ui.Hud<ShopWindow>("_shop").IsOpen);

        // Right click on the worn dagger takes it off into the bag.
        Ui.Press(Bag(100), 1);
        _w.Run(1);
        var inventory = body.GetComponent<PlayerInventory>();
        // Taking the item off removes key 100 from ClientSlots instead of leaving an empty stack
        // there.
        Assert.False(inventory.ClientSlots.ContainsKey(100));
        int dagger = Ui.SlotOf(body, 33);
        Ui.Press(Bag(dagger));
        _w.Run(1);
        // Selecting the dagger makes the window show its next level, starting "+0 → +1".
        Assert.Contains(window.Query<Label>().ToList(), l => l.text.StartsWith("+0 → +1"));
        long gold = stats.Gold;
        int scrolls = Ui.Count(body, 130);
        Ui.Tap(window, "Yükselt");
        _w.Run(1);
        // One upgrade uses one item 130 and some gold.
        Assert.Equal(scrolls - 1, Ui.Count(body, 130));
        Assert.True(stats.Gold < gold);
        // The dagger stays in the same bag slot, now at plus 1.
        Assert.Equal(1, inventory.ClientSlots[dagger].Plus);

        // Right click again puts it back on.
        Ui.Press(Bag(dagger), 1);
        _w.Run(1);
        Assert.Equal(33, inventory.ClientSlots[100].ItemId);
    }

    [Fact]
    public void Warehouse_takes_a_right_clicked_item_and_gives_it_back_by_drag()
    {
        var body = Ui.Enter(_w, _used, "Ece", 0, -8);
        var window = Talk(3, "warehouse");
        var inventory = body.GetComponent<PlayerInventory>();
        int slot = Ui.SlotOf(body, 130);
        // The free storage slot is computed before the move, so it is where the stored item is
        // expected to land.
        int free = WarehouseWindow.FirstFreeStorageSlot(inventory);

        Ui.Press(Bag(slot), 1);
        _w.Run(1);
        Assert.Equal((0, 130), (Ui.Id(body, slot), Ui.Id(body, free)));
        // The capacity label ends in " / 40", which matches the 40 storage slots 200 to 239 filled
        // below.
        Assert.Contains(window.Query<Label>().ToList(), l => l.text.EndsWith(" / 40"));

        // Dragging from the storage slot back to bag slot 20 empties the storage slot.
        Ui.Drag(Bag(free), Bag(20));
        _w.Run(1);
        Assert.Equal((130, 0), (Ui.Id(body, 20), Ui.Id(body, free)));

        // A full warehouse keeps the item in the bag.
        for (int i = 200; i < 240; i++) inventory.ServerSetSlot(i, new ItemStack(1150, 1));
        _w.Run(1);
        Ui.Press(Bag(20), 1);
        _w.Run(1);
        Assert.Contains(Ui.Root.Q(null, "v-log").Query<Label>().ToList(), l => l.text == "Depo dolu.");
        Assert.Equal(130, Ui.Id(body, 20));
        // Empties the storage slots again before Dispose runs.
        for (int i = 200; i < 240; i++) inventory.ServerSetSlot(i, ItemStack.Empty);
    }

    [Fact]
    public void Loot_window_takes_a_row_then_all()
    {
        var body = Ui.Enter(_w, _used, "Defne", 30, 30);
        // The box is spawned one unit from the character, so the window can be opened without
        // walking.
        LootBox.ServerSpawn(new Vector3(31, 0, 30), new List<ItemStack> { new ItemStack(3, 2), new ItemStack(20, 1), new ItemStack(130, 1) }, null);
        _w.Run(1);
        // The new box is taken as the last entry of All.
        var box = LootBox.All.Last();
        HudView.OpenLoot(box);          // what PlayerController.LootBoxOpened calls
        _w.Run(1);
        var window = Ui.Window("loot");
        Assert.Contains("Herkese açık", Ui.Labels(window));
        int crystals = Ui.Count(body, 3), swords = Ui.Count(body, 20);

        // The first row holds the two items with id 3; taking it leaves 2 stacks in the box.
        Ui.Click(window.Query(null, "v-loot__row").First());
        _w.Run(1);
        Assert.Equal(crystals + 2, Ui.Count(body, 3));
        Assert.Equal(2, box.Items.Count);

        Ui.Tap(window, "Hepsini Al");
        // Taking everything empties the box, and the window closes by itself within the two
        // frames.
        _w.Run(2);
        Assert.Equal(swords + 1, Ui.Count(body, 20));
        Assert.False(Ui.Hud<LootWindow>("_loot").IsOpen);
    }

    [Fact]
    public void Waystone_window_opens_beside_a_stone_and_travels()
    {
        // Entering at (11, -8) puts the character beside a stone, and the window opens with no
        // input.
        var body = Ui.Enter(_w, _used, "Baran", 11, -8);
        var window = Ui.Window("waystone");
        var stone = Ui.Hud<WaystoneWindow>("_waystone");
        Assert.True(stone.IsOpen);
        // The button whose caption starts "Köy Meydanı" is disabled, so Ui.Button would not find
        // it.
        Assert.False(window.Query<Button>().ToList().First(b => b.text.StartsWith("Köy Meydanı")).enabledSelf);
        Ui.Tap(window, "X");            // dismissed: stays shut while beside the stone
        _w.Run(2);
        Assert.False(stone.IsOpen);
        // Going away and coming back clears the dismissal, so the window opens again.
        body.GetComponent<PlayerTravel>().ServerTeleport(new Vector3(30, 0, -8));
        _w.Run(1);
        body.GetComponent<PlayerTravel>().ServerTeleport(new Vector3(11, 0, -8));
        _w.Run(1);
        Assert.True(stone.IsOpen);

        Ui.Tap(window, "Avlak Girişi");
        _w.Run(2);
        // Travel moves the character to within 5 horizontal units of (660, 0, 10).
        Assert.True(Geometry.HorizontalDistance(body.transform.position, new Vector3(660, 0, 10)) < 5f);
    }

    [Fact]
    public void Quest_dialog_accepts_and_turns_in_and_the_tracker_follows()
    {
        var body = Ui.Enter(_w, _used, "Gozcu", 0, -8);
        var window = Talk(4, "quest");
        // Quests are picked by caption prefix, because the button text holds more than the quest
        // name.
        Ui.Click(window.Query<Button>().ToList().First(b => b.text.StartsWith("Kurt Avı")));
        _w.Run(1);
        Ui.Tap(window, "Kabul Et");
        _w.Run(1);
        var quests = body.GetComponent<PlayerQuests>();
        Assert.Equal(QuestState.Active, quests.ClientState(1));
        var tracker = Ui.Root.Q(null, "v-tracker");
        Assert.Contains("Kurt Avı", Ui.Labels(tracker));

        // Ten wolves later (the account's saved state), the same dialog turns it in.
        quests.ServerPrepare(new[] { new QuestDto { QuestId = 1, State = (int)QuestState.Completed, Progress = 10 } });
        body = Ui.Enter(_w, _used, "Gozcu", 0, -8);
        quests = body.GetComponent<PlayerQuests>();
        // The tracker element found before the second login still shows the quest, now as
        // complete.
        Assert.Contains(tracker.Query<Label>().ToList(), l => l.text.StartsWith("Tamamlandı"));
        long gold = body.GetComponent<PlayerStats>().Gold;
        // Its return value is unused, because the window reference from the first Talk still
        // points at the same element.
        Talk(4, "quest");
        Ui.Click(window.Query<Button>().ToList().First(b => b.text.StartsWith("Kurt Avı")));
        _w.Run(1);
        Ui.Tap(window, "Teslim Et");
        _w.Run(1);
        Assert.Equal(QuestState.TurnedIn, quests.ClientState(1));
        // Turning the quest in pays 100 gold.
        Assert.Equal(gold + 100, body.GetComponent<PlayerStats>().Gold);
    }

    [Fact]
    public void Skill_window_ranks_up_binds_by_drag_and_casts_on_right_click()
    {
        var body = Ui.Enter(_w, _used, "Tuna", 0, -8);
        var window = Ui.Hud<SkillWindow>("_skills");
        if (window.IsOpen) window.Toggle();
        window.Toggle();                // what the "skills" key calls
        _w.Run(1);
        var skills = body.GetComponent<PlayerSkills>();
        var stats = body.GetComponent<PlayerStats>();
        int points = skills.ClientAvailablePoints(stats.Level), rank = skills.ClientRank(201);
        Assert.True(points > 0);
        // The window's points label matches the client's count for the current level.
        Assert.Contains(Ui.Window("skills").Query<Label>().ToList(), l => l.text == $"Skill puanı: {points}");
        // The rank "+" for skill 201 sits in the same parent as its slot.
        Ui.Tap(Ui.Slot(SlotArea.Skill, 201).parent, "+");
        _w.Run(1);
        Assert.Equal(rank + 1, skills.ClientRank(201));

        var hotbar = Ui.Hud<Hotbar>("_hotbar");
        // Picks a hotbar slot that does not yet hold 10204, the code that skill 204 is checked
        // against.
        int slot = Enumerable.Range(0, 8).First(i => hotbar.CodeAt(i) != 10204);
        Ui.Drag(Ui.Slot(SlotArea.Skill, 204), Ui.Slot(SlotArea.Hotbar, slot));
        // After the drag, exactly one slot holds the code, the target slot.
        Assert.Equal(new[] { slot }, Enumerable.Range(0, 8).Where(i => hotbar.CodeAt(i) == 10204));      // one slot per skill

        // Mana is filled first, so the cast is not refused for lack of mana.
        stats.ServerRestoreMana();
        int mana = stats.Mana;
        // A right press on a skill slot casts the skill: mana drops and its cooldown starts.
        Ui.Press(Ui.Slot(SlotArea.Skill, 204), 1);
        _w.Run(1);
        Assert.True(stats.Mana < mana);
        Assert.True(skills.ClientCooldowns.Remaining(204, Time.timeAsDouble) > 0);
    }

    [Fact]
    public void Clan_window_creates_invites_kicks_and_leaves()
    {
        var ece = Ui.Enter(_w, _used, "Ece", 2, -8);
        // Defne is entered last, so she is the local player whose HUD is driven.
        var body = Ui.Enter(_w, _used, "Defne", 0, -8);
        var clan = body.GetComponent<PlayerClan>();
        // A character with no clan has an empty clan name.
        Assert.Equal("", clan.ClanName);
        var window = Ui.Hud<ClanWindow>("_clan");
        if (window.IsOpen) window.Toggle(PlayerController.Local);
        window.Toggle(PlayerController.Local);      // what the "clan" key calls
        _w.Run(1);
        var view = Ui.Window("clan");
        view.Q<TextField>().value = "Pencere";
        // The account service calls are awaited: clicks go in a frame, as input does, so they resume in one.
        void InFrame(Action action) { Example.World.InFrame(action); _w.Run(1); }
        InFrame(() => Ui.Tap(view, "Klan Kur"));
        Assert.True(_w.RunUntil(() => clan.ClanName == "Pencere" && clan.ClientRoster != null));
        _w.Run(1);
        // The window shows the clan name in upper case.
        Assert.Contains("PENCERE", Ui.Labels(view));

        // The invite goes to the selected target, so Ece is selected first.
        PlayerController.Local.Selector.Select(ece.GetComponent<Targetable>());
        Ui.Tap(view, "Seçili Oyuncuyu Davet Et");
        _w.Run(1);
        InFrame(() => ece.GetComponent<PlayerClan>().ServerRespond(true));   // Ece's own client answers
        // Waits for the roster to reach two and for a kick button to appear.
        Assert.True(_w.RunUntil(() => clan.ClientRoster.Members.Count == 2 && view.Q<Button>(null, "v-clan__kick") != null));
        Assert.Contains(view.Query<Label>().ToList(), l => l.text.StartsWith("Ece"));

        // With one other member, "At" is the only kick button there.
        InFrame(() => Ui.Tap(view, "At"));
        Assert.True(_w.RunUntil(() => ece.GetComponent<PlayerClan>().ClanName == "" && clan.ClientRoster.Members.Count == 1));
        InFrame(() => Ui.Tap(view, "Klandan Ayrıl"));
        Assert.True(_w.RunUntil(() => clan.ClanName == "" && clan.ClientRoster == null));
    }

    [Fact]
    public void Trade_window_offers_item_and_gold_locks_and_confirms()
    {
        var ece = Ui.Enter(_w, _used, "Ece", 2, -8);
        var body = Ui.Enter(_w, _used, "Kerem", 0, -8);
        var trade = body.GetComponent<PlayerTrade>();
        var partner = ece.GetComponent<PlayerTrade>();
        PlayerController.Local.Selector.Select(ece.GetComponent<Targetable>());
        _w.Run(1);
        var frame = Ui.Root.Q(null, "v-frame--target");
        // The trade request starts from the target frame's button, so Ece must be selected first.
        Ui.Tap(frame, "Takas");
        partner.ServerRespond(true);          // Ece's own client answers
        _w.Run(2);
        Assert.True(Ui.Hud<TradeWindow>("_trade").IsOpen && Ui.Hud<InventoryWindow>("_inventory").IsOpen);
        var window = Ui.Window("trade");
        int scrolls = Ui.Count(body, 130), theirs = Ui.Count(ece, 130);
        // A left press on a bag slot during a trade puts that stack into the offer.
        Ui.Press(Bag(Ui.SlotOf(body, 130)));
        var field = window.Q<TextField>();
        field.value = "100";
        // The gold amount is taken when Return is pressed in the field.
        field.SendEvent(new KeyDownEvent { keyCode = KeyCode.Return });
        _w.Run(1);
        Assert.Equal(130, trade.ClientMine[0].ItemId);
        Assert.Equal(100, trade.ClientMyGold);

        Ui.Tap(window, "Kilitle");
        // Ece's side locks and confirms on the server, so only the local confirm is left to do.
        partner.ServerLock();
        partner.ServerConfirm();
        _w.Run(1);
        var (mine, hers) = (body.GetComponent<PlayerStats>(), ece.GetComponent<PlayerStats>());
        // The total is kept to show that gold moves and is not created. With 1000 and 500 before,
        // the total stays 1500 and Ece ends with 600.
        long sum = mine.Gold + hers.Gold, gold = hers.Gold;
        Ui.Tap(window, "Takası Onayla");
        _w.Run(2);
        Assert.False(Ui.Hud<TradeWindow>("_trade").IsOpen);
        Assert.Equal((sum, gold + 100), (mine.Gold + hers.Gold, hers.Gold));
        // The whole stack of item 130 moves to Ece.
        Assert.Equal(theirs + scrolls, Ui.Count(ece, 130));
    }

    [Fact]
    public void Minimap_and_world_map_show_markers()
    {
        Ui.Enter(_w, _used, "Selin", 10, -8);
        var mini = Ui.Root.Q(null, "v-minimap");
        // The zone label and the coordinates follow the entry point (10, -8).
        Assert.Equal(("Köy", "10, -8"), (mini.Q<Label>(null, "v-minimap__zone").text, mini.Q<Label>(null, "v-minimap__coords").text));
        // Only dots that are shown count; their classes tell the marker kinds apart.
        var dots = mini.Query(null, "v-map__dot").ToList().Where(UiKit.IsShown).SelectMany(d => d.GetClasses()).ToList();
        Assert.Contains("v-map__dot--npc", dots);
        Assert.Contains("v-map__dot--portal", dots);

        var window = Ui.Hud<WorldMapWindow>("_worldMap");
        if (window.IsOpen) HudView.ToggleMap();
        HudView.ToggleMap();            // what the "map" key calls
        _w.Run(1);
        var view = Ui.Window("map");
        var labels = view.Query<Label>().ToList().Where(UiKit.IsShown).Select(l => l.text).ToList();
        Assert.Contains("Selim", labels);
    }

    [Fact]
    public void Dungeon_window_queues_the_party_and_registers_for_the_border_war()
    {
        var gozcu = Ui.Enter(_w, _used, "Gozcu", 2, -8);
        var body = Ui.Enter(_w, _used, "Tuna", 0, -8);
        // The party is formed on the server, so the queue below covers both members.
        body.GetComponent<PlayerParty>().ServerInvite(gozcu.NetworkObject);
        gozcu.GetComponent<PlayerParty>().ServerRespond(true);      // Gozcu's own client answers
        var window = Ui.Hud<DungeonWindow>("_dungeon");
        if (window.IsOpen) window.Toggle();
        window.Toggle();                // what the "dungeon" key calls
        _w.Run(1);
        var view = Ui.Window("dungeon");
        var log = Ui.Root.Q(null, "v-log");
        // The daily dungeon's card is found by its localized title and tapped through its
        // localized button.
        Ui.Tap(Row(view, "v-dungeon__card", Loc.T("Günlük zindan")), Loc.T("Ara"));
        _w.Run(1);
        // The other party member is queued as well.
        Assert.Equal(DungeonKind.Daily, gozcu.GetComponent<PlayerDungeon>().ClientQueued);
        Assert.Contains(Loc.T("Günlük zindan") + " için sıraya girdin.", Ui.Labels(log));

        // The border war's registration, as its opening tells: level 30 and over are taken, below it refused.
        void WarStartsAt(DateTime start) { BorderWarManager.DebugStart = start; Example.World.Set(_w.World.BorderWar, "_start", start); _w.Run(35); }
        // A start 21 minutes past comes first, then one 5 minutes ahead; the opening message is
        // checked after the second.
        WarStartsAt(DateTime.UtcNow.AddMinutes(-21));
        WarStartsAt(DateTime.UtcNow.AddMinutes(5));
        Assert.Contains(Ui.Labels(log), t => t.StartsWith("[Sınır Savaşı] 10 dakika sonra başlıyor! Lv 30+ oyuncular G penceresinden"));
        Ui.Tap(view, Loc.T("Kaydol"));
        _w.Run(35);
        Assert.True(body.GetComponent<PlayerDungeon>().ClientBorderWar.Registered);
        // Kerem becomes the local player, so the second tap below is his.
        Ui.Enter(_w, _used, "Kerem", 0, -8);
        _w.Run(35);
        Ui.Tap(view, Loc.T("Kaydol"));
        _w.Run(1);
        // His registration is refused, with the level requirement given in the log.
        Assert.Contains("Sınır Savaşı için seviye 30 gerekli.", Ui.Labels(log));
        // Puts the war back into the past and clears the debug start before the test ends.
        WarStartsAt(DateTime.UtcNow.AddMinutes(-21));
        BorderWarManager.DebugStart = null;
    }

    [Fact]
    public void Slot_actions_refused_or_ignored_and_windows_closing_by_themselves()
    {
        var body = Ui.Enter(_w, _used, "Kerem", 0, -8);
        var upgrade = Talk(2, "upgrade");
        int scroll = Ui.SlotOf(body, 130);
        // The press on item 10 and the drag of the scroll come first; the log message checked
        // below appears after all of these actions.
        Ui.Press(Bag(Ui.SlotOf(body, 10)));
        Ui.Drag(Bag(scroll), upgrade);      // a HUD element with no slot
        // This right drag, unlike Ui.Drag, uses button 1 and moves to 30 before the leave on Root.
        Bag(scroll).SendEvent(new PointerDownEvent { pointerId = 1, button = 1 });
        Bag(scroll).SendEvent(new PointerMoveEvent { pointerId = 1, position = new Vector2(30, 0) });
        Ui.Root.SendEvent(new PointerLeaveEvent { pointerId = 1 });
        Bag(scroll).SendEvent(new PointerUpEvent { pointerId = 1, button = 1 });   // right drag: a use
        _w.Run(1);
        Assert.Contains(Ui.Root.Q(null, "v-log").Query<Label>().ToList(), l => l.text == "Sadece ekipman yükseltilebilir.");
        // The scroll is still in its slot.
        Assert.Equal(130, Ui.Id(body, scroll));
        // No loot box was spawned, so the right drag out of the HUD did not drop the scroll.
        Assert.Equal(LootBox.All.Count, _boxes);

        // Walking off closes the NPC windows.
        body.GetComponent<PlayerTravel>().ServerTeleport(new Vector3(20, 0, -8));
        _w.Run(2);
        Assert.False(Ui.Hud<ShopWindow>("_shop").IsOpen || Ui.Hud<UpgradeWindow>("_upgrade").IsOpen);

        // With no player left, the HUD closes and hides what it showed.
        HudView.ToggleInventory();
        Example.World.InFrame(() => _used.Last().Disconnect(true));
        _w.Run(2);
        // Both the inventory and the player frame are hidden once no player is left.
        Assert.False(Ui.Hud<InventoryWindow>("_inventory").IsOpen || UiKit.IsShown(Ui.Root.Q(null, "v-frame--player")));
    }
}
