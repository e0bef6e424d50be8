// The host world's HUD panels, the player controller's actions, settings kept in PlayerPrefs and the
// client's own systems in the frame loop. A job a key starts begins at the method its action calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet.Connection;
using UnityEngine;
using UnityEngine.InputSystem;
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

/// <summary>
/// Drives the client HUD end to end against a shared world. Each test enters characters with
/// Ui.Enter, then sets off server calls, UI taps or key actions. It advances time with _w.Run or
/// single EngineLoop.Frame steps and asserts on labels, slots and component state read from the UI
/// root. Enter is handed _used, and the loot box count is taken when the instance is built, so
/// Dispose can pass both to Ui.Leave after every test. Tests that write PlayerPrefs replay a fresh
/// start through NextStart and delete or reset the keys they set before returning. The "World"
/// collection keeps these tests from running in parallel with each other.
/// </summary>
[Collection("World")]
public sealed class GameHudTests : IDisposable
{
    /// <summary>
    /// One fixture is shared by every test in the collection, so a level, buff or pref one test
    /// changes is still there for the next unless it is put back.
    /// </summary>
    readonly WorldFixture _w;
    /// <summary>
    /// Ui.Enter appends each connection it opens, so _used.Last() is the most recently entered
    /// client's connection.
    /// </summary>
    readonly List<NetworkConnection> _used = new List<NetworkConnection>();
    /// <summary>
    /// xUnit builds a new instance per test, so this count is taken just before each test and
    /// serves as the baseline handed to Ui.Leave.
    /// </summary>
    readonly int _boxes = LootBox.All.Count;

    public GameHudTests(WorldFixture world) => _w = world;

    /// <summary>
    /// Called once per test, after the test body, whether it passed or failed.
    /// </summary>
    public void Dispose() => Ui.Leave(_w, _used, _boxes);

    VisualElement Bag(int i) => Ui.Slot(SlotArea.Inventory, i);

    VisualElement Root => Ui.Root;

    /// <summary>The texts of the labels of that class that are shown, their panels too.</summary>
    IEnumerable<string> Texts(string cls) => Root.Query<Label>(null, cls).ToList().Where(Shown).Select(l => l.text);

    /// <summary>
    /// An element counts as shown only if it and every ancestor are shown. The walk ends at the
    /// null above the root, which returns true, so a label inside a hidden panel is left out.
    /// </summary>
    static bool Shown(VisualElement e) => e == null || (UiKit.IsShown(e) && Shown(e.parent));

    /// <summary>
    /// Returns the living monster horizontally nearest (706, 0, 20); First throws if no monster is
    /// alive.
    /// </summary>
    static Targetable Wolf() => Targetable.All.Where(t => t.GetComponent<MonsterBrain>() != null && t.Health.IsAlive)
        .OrderBy(t => Geometry.HorizontalDistance(t.transform.position, new Vector3(706, 0, 20))).First();

    /// <summary>
    /// Sums the stacks whose catalog item is a potion; an id the catalog does not know gives a null
    /// Kind and is skipped.
    /// </summary>
    static int Potions(PlayerIdentity body) =>
        body.GetComponent<PlayerInventory>().ClientSlots.Values.Where(s => ItemCatalog.Instance.Get(s.ItemId)?.Kind == ItemKind.Potion).Sum(s => s.Count);

    /// <summary>What a new start does with the settings: the prefs file read again, then GameSettings' load hook.</summary>
    static void NextStart()
    {
        // Writes pending prefs first, so the reload below reads back what the test just set.
        PlayerPrefs.Save();
        // Assigning the path again is what makes the prefs file be read anew.
        PlayerPrefs.FilePath = PlayerPrefs.FilePath;
        // Calls GameSettings' private static Load by name; if that method is renamed, GetMethod
        // returns null and Invoke throws.
        typeof(GameSettings).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    }

    [Fact]
    public void Frames_chips_toast_banner_and_exp_bar_follow_the_player()
    {
        var body = Ui.Enter(_w, _used, "Arda", 0, -8);
        var stats = body.GetComponent<PlayerStats>();
        var health = body.GetComponent<Health>();
        var frame = Root.Q(null, "v-frame--player");
        Assert.Equal("Arda", frame.Q<Label>(null, "v-frame__name").text);
        // The meta line starts with the level followed by two spaces and a middle dot.
        Assert.StartsWith($"Lv.{stats.Level}  ·", frame.Q<Label>(null, "v-frame__meta").text);
        Assert.Equal($"{health.Current} / {health.Max}", frame.Q<Label>(null, "v-bar__label").text);
        Assert.StartsWith($"Lv.{stats.Level}  ·  EXP ", Root.Q<Label>(null, "v-exp__label").text);

        // Applying the buff and the experience before a single Run lets both the chip and the
        // level toast be checked in the same frame.
        stats.ServerApplyBuff(BuffKind.Defense, 5, 30);
        int level = stats.Level;
        // Adding exactly ExpToNext raises the level by one, which is why the toast expects level +
        // 1.
        stats.ServerAddExp(stats.ExpToNext);
        _w.Run(1);
        Assert.Equal("SAVUNMA ARTTI", Texts("v-chip--buff").Single());
        Assert.Equal($"Lv.{level + 1}", Texts("v-toast__level").Single());
        // Five one-second frames are enough for the level toast to leave.
        for (int i = 0; i < 5; i++) EngineLoop.Frame(1f);
        Assert.Empty(Texts("v-toast__level"));

        // Each zone change shows its banner; in the hunting grounds the biome under the player.
        void Go(float x, float z) { body.GetComponent<PlayerTravel>().ServerTeleport(new Vector3(x, 0, z)); _w.Run(2); }
        // (700, 10) is in the hunting grounds, so the subtitle carries the area name and a level
        // range.
        Go(700, 10);
        Assert.StartsWith("Avlak · Lv ", Texts("v-zone__subtitle").Single());
        Go(0, -8);
        Assert.Equal("KÖY", Texts("v-zone__title").Single());
        // Back in the hunting grounds, so Wolf() finds a monster near the player.
        Go(700, 10);

        // A monster as target: no invite buttons; attacking lights the auto-attack chip.
        var wolf = Wolf();
        var player = PlayerController.Local;
        player.Selector.Select(wolf);
        player.Combat.RequestAttack(wolf.Health);
        _w.Run(1);
        var target = Root.Q(null, "v-frame--target");
        Assert.Equal($"Lv.{wolf.Level}  {wolf.DisplayName}", target.Q<Label>(null, "v-frame__name").text);
        // With a monster targeted, the trade button on the target frame is hidden.
        Assert.False(UiKit.IsShown(Ui.Button(target, "Takas")));
        Assert.Contains("OTO-ATAK", Texts("v-chip"));
        player.Combat.RequestStop();
        // Puts the level back to its value before the level-up, so later tests that share the
        // world start from the same level.
        stats.ServerSetLevel(level);
    }

    [Fact]
    public void Message_log_takes_server_lines_and_chat_from_the_chat_box()
    {
        var body = Ui.Enter(_w, _used, "Selin", 0, -8);
        // One message goes to this player only; the announcement below goes to all players and is
        // logged with the pvp line class.
        body.GetComponent<PlayerStats>().ServerMessage("150 EXP");
        PlayerStats.ServerAnnounceAll("Sınır savaşı başladı!");
        _w.Run(1);
        var log = Root.Q(null, "v-log");
        Assert.Contains(log.Query<Label>(null, "v-log__line--exp").ToList(), l => l.text == "150 EXP");
        Assert.Contains(log.Query<Label>(null, "v-log__line--pvp").ToList(), l => l.text.Contains("Sınır savaşı başladı!"));
        // A packed line whose argument is itself a packed line with its own arguments.
        body.GetComponent<PlayerStats>().ServerMessage(Loc.Fmt("{0} satın alındı ({1} altın).", Loc.Fmt("{0} ×{1}", "Kılıç", 2), 300));
        _w.Run(1);
        // The inner Fmt fills "{0} ×{1}" to give "Kılıç ×2". The outer one puts that in {0} and
        // 300 in {1}.
        Assert.Contains("Kılıç ×2 satın alındı (300 altın).", Ui.Labels(log));

        var chat = Ui.Hud<ChatBox>("_chat");
        chat.Open();                    // what Enter calls
        _w.Run(1);
        // IsTyping stays true from Open until the input is sent or cancelled.
        Assert.True(HudView.IsTyping);
        var input = Root.Q<TextField>(null, "v-chat__input");
        input.value = "selam millet";
        // Return sends the text, ends typing and hides the input.
        input.SendEvent(new KeyDownEvent { keyCode = KeyCode.Return });
        _w.Run(1);
        Assert.False(HudView.IsTyping);
        Assert.False(UiKit.IsShown(input));
        Assert.Contains(log.Query<Label>(null, "v-log__chat").ToList(), l => l.text.Contains("Selin") && l.text.Contains("selam millet"));
        // Baseline count of chat lines. Neither the cancelled text nor the blank one below may add
        // to it.
        int lines = log.Query<Label>(null, "v-log__chat").ToList().Count;
        // Escape drops typed text, and Return on whitespace alone sends nothing; both still end
        // typing.
        foreach (var (text, end) in new[] { ("duyulmasın", KeyCode.Escape), ("   ", KeyCode.Return) })
        {
            chat.Open();
            _w.Run(1);
            input.value = text;
            input.SendEvent(new KeyDownEvent { keyCode = end });
            Assert.False(HudView.IsTyping);
        }
        Assert.Equal(lines, log.Query<Label>(null, "v-log__chat").ToList().Count);

        // Plain lines fade after seconds; chat stays half a minute.
        for (int i = 0; i < 12; i++) EngineLoop.Frame(1f);
        // After twelve seconds the experience line is gone while the chat line remains.
        Assert.Empty(log.Query<Label>(null, "v-log__line--exp").ToList());
        Assert.NotEmpty(log.Query<Label>(null, "v-log__chat").ToList());
    }

    [Fact]
    public void Invite_popups_answer_party_clan_and_trade_and_the_party_frame_follows()
    {
        // The inviter stands two units from the invitee.
        var tuna = Ui.Enter(_w, _used, "Tuna", 2, -8);
        var body = Ui.Enter(_w, _used, "Gozcu", 0, -8);
        // The same popup element is reused for party, clan and trade invites.
        var popup = Root.Q(null, "v-invite");

        tuna.GetComponent<PlayerParty>().ServerInvite(body.NetworkObject);   // Tuna's client asks
        _w.Run(1);
        Assert.Equal("Tuna seni partiye davet ediyor.", popup.Q<Label>().text);
        Ui.Tap(popup, "Kabul Et");
        // Two runs: the answer reaches the server and the new party state comes back to the
        // client.
        _w.Run(2);
        Assert.False(UiKit.IsShown(popup));
        var party = Root.Q(null, "v-party");
        Assert.True(UiKit.IsShown(party));
        Assert.Contains(party.Query<Label>(null, "v-party__name").ToList(), l => l.text.StartsWith("Tuna"));
        // Leaving empties the client's member list and hides the party frame.
        Ui.Tap(party, "Ayrıl");
        _w.Run(2);
        Assert.Empty(body.GetComponent<PlayerParty>().ClientMemberIds);
        Assert.False(UiKit.IsShown(party));

        tuna.GetComponent<PlayerClan>().ServerInvite(body.NetworkObject);
        _w.Run(1);
        Assert.Equal("Tuna seni Safak klanına davet ediyor.", popup.Q<Label>().text);
        Ui.Tap(popup, "Reddet");
        _w.Run(2);
        // A declined clan invite leaves ClanName empty.
        Assert.Equal("", body.GetComponent<PlayerClan>().ClanName);

        tuna.GetComponent<PlayerTrade>().ServerRequest(body.NetworkObject);
        _w.Run(1);
        Assert.Equal("Tuna seninle takas yapmak istiyor.", popup.Q<Label>().text);
        Ui.Tap(popup, "Kabul Et");
        _w.Run(2);
        Assert.True(body.GetComponent<PlayerTrade>().ClientOpen);
        Ui.Tap(Ui.Window("trade"), "İptal");
        _w.Run(1);
        // Cancelling closes both the trade state and the trade window.
        Assert.False(body.GetComponent<PlayerTrade>().ClientOpen || Ui.Hud<TradeWindow>("_trade").IsOpen);

        // Unanswered, an invite goes away after its 20 s and nothing joins.
        tuna.GetComponent<PlayerParty>().ServerInvite(body.NetworkObject);
        // Twenty-one one-second frames take the invite past its 20 s limit.
        for (int i = 0; i < 21; i++) EngineLoop.Frame(1f);
        Assert.False(UiKit.IsShown(popup));
        Assert.Empty(body.GetComponent<PlayerParty>().ClientMemberIds);
    }

    [Fact]
    public void Hotbar_defaults_uses_and_bindings_kept_per_character()
    {
        // Deletes this character's saved bindings so the defaults below are what load; the key is
        // built from the character's name.
        PlayerPrefs.DeleteKey("valberex.hotbar2.Selin");
        // Entering another character first makes the later switches a real change of character.
        Ui.Enter(_w, _used, "Defne", 0, -8);
        var body = Ui.Enter(_w, _used, "Selin", 0, -8);
        var hotbar = Ui.Hud<Hotbar>("_hotbar");
        HudView.OpenInventory();
        // The first five slots hold skill codes and the last three hold item ids; slot 5 holds
        // item 10, which is counted below.
        Assert.Equal(new[] { 10301, 10302, 10303, 10304, 10305, 10, 11, 12 }, Enumerable.Range(0, 8).Select(hotbar.CodeAt));

        var stats = body.GetComponent<PlayerStats>();
        stats.ServerRestoreMana();
        int mana = stats.Mana;
        Ui.Press(Ui.Slot(SlotArea.Hotbar, 2));      // the ring of fire, no target needed
        _w.Run(1);
        // Slot 2 casts without a target, so mana drops at once.
        Assert.True(stats.Mana < mana);

        // The damage makes room for a heal, so pressing slot 5 spends one item 10.
        body.GetComponent<Health>().ServerApplyDamage(100, null);
        _w.Run(1);
        int potions = Ui.Count(body, 10);
        Ui.Press(Ui.Slot(SlotArea.Hotbar, 5), 1);
        _w.Run(1);
        Assert.Equal(potions - 1, Ui.Count(body, 10));

        // A bag item dragged on, a slot dragged off; the bindings stay with Selin.
        Ui.Drag(Bag(Ui.SlotOf(body, 130)), Ui.Slot(SlotArea.Hotbar, 4));
        Ui.Drag(Ui.Slot(SlotArea.Hotbar, 7), null);
        // Switching away and back reloads the bindings saved for this character.
        Ui.Enter(_w, _used, "Defne", 0, -8);
        Ui.Enter(_w, _used, "Selin", 0, -8);
        Assert.Equal((130, 0), (hotbar.CodeAt(4), hotbar.CodeAt(7)));
        // Removes the saved bindings again so no later test starts from them.
        PlayerPrefs.DeleteKey("valberex.hotbar2.Selin");
    }

    [Fact]
    public void Auto_hunt_picks_prey_drinks_casts_and_stops_on_death()
    {
        var body = Ui.Enter(_w, _used, "Baran", 700, 12);
        var hunt = body.GetComponent<AutoHunt>();
        var stats = body.GetComponent<PlayerStats>();
        stats.ServerRestoreMana();
        int mana = stats.Mana;
        var panel = Root.Q(null, "v-autohunt");
        // The second toggle is the potion switch; flipping it changes UsePotions directly.
        var drink = panel.Query<Toggle>().ToList()[1];
        drink.value = false;
        Assert.False(hunt.UsePotions);
        drink.value = true;
        // Picks the 20 m radius before starting the hunt.
        Ui.Tap(panel, "20m");
        Ui.Tap(panel, "Başlat");
        _w.Run(1);
        Assert.True(hunt.Enabled && hunt.UsePotions && hunt.Radius == 20f);

        var player = PlayerController.Local;
        var health = body.GetComponent<Health>();
        // Leaves a fifth of Max health: with Max 200 at full health, the damage is 200 − 40 = 160
        // and 40 is left, low enough for the hunt to drink.
        health.ServerApplyDamage(health.Current - health.Max / 5, null);
        int potions = Potions(body);
        // In 15 s the hunt selects a monster, attacks it, drinks and casts, as the asserts below
        // check.
        _w.Run(15);
        Assert.NotNull(player.Selector.Current?.GetComponent<MonsterBrain>());
        Assert.Same(player.Selector.Current.Health, player.Combat.ClientTarget);
        Assert.True(Potions(body) < potions);
        Assert.True(stats.Mana < mana);

        // Ten times Max health is sure to kill, which must switch the hunt off and show the death
        // panel.
        health.ServerApplyDamage(health.Max * 10, null);
        _w.Run(10);
        Assert.False(hunt.Enabled);
        Assert.True(UiKit.IsShown(Root.Q(null, "v-death")));
        Assert.Equal("Başlat", panel.Q<Button>(null, "v-autohunt__toggle").text);
        // Restores full health for the tests that follow.
        health.ServerRestoreFull();
    }

    [Fact]
    public void Controller_selects_by_preference_picks_an_npc_and_attacks()
    {
        var body = Ui.Enter(_w, _used, "Kerem", 700, 12);
        var player = PlayerController.Local;
        var wolf = Wolf();

        // With the default preference, the nearest target near this spot is a monster.
        player.Selector.SelectNearest(player.transform.position);      // select_nearest
        Assert.NotNull(player.Selector.Current?.GetComponent<MonsterBrain>());
        // One cycle switches to players only, and with no player near, nothing is selected. Two
        // more cycles come back to Any.
        PlayerController.CycleTargetPreference();
        Assert.Equal(TargetPreference.Players, TargetSelector.Preference);
        player.Selector.SelectNearest(player.transform.position);
        Assert.Null(player.Selector.Current);
        PlayerController.CycleTargetPreference();
        PlayerController.CycleTargetPreference();
        Assert.Equal(TargetPreference.Any, TargetSelector.Preference);

        player.Selector.Select(wolf);
        // Attacks whatever is selected, here the chosen monster.
        player.Combat.RequestAttack(player.Selector.Current.Health);   // attack
        _w.Run(1);
        Assert.Same(wolf.Health, player.Combat.ClientTarget);
        player.Combat.RequestStop();

        // select_npc picks the nearest NPC (pressed again, TalkTo: see the NPC windows).
        body.GetComponent<PlayerTravel>().ServerTeleport(new Vector3(-3, 0, 2));
        _w.Run(1);
        var npc = player.Selector.SelectNearestNpc(player.transform.position);
        Assert.Equal((1, npc), (npc.Definition.Id, player.Selector.CurrentNpc));
    }

    [Fact]
    public void Settings_kept_for_the_next_start_language_and_leaving()
    {
        Ui.Enter(_w, _used, "Ece", 0, -8);
        var settings = Ui.Hud<SettingsWindow>("_settings");
        settings.SetOpen(true);         // what Esc calls with nothing open
        var view = Ui.Window("settings");
        // The slider runs 0–100 and Master stores a fraction: 50 becomes 0.5.
        view.Query<Slider>().ToList().First(s => s.label == "Ana ses").value = 50f;
        Assert.Equal(0.5f, GameSettings.Master);

        Ui.Tap(view, "Grafik");
        view.Query<Toggle>().ToList().First(t => t.label == "Gölgeler").value = false;
        // Index 0 of the FPS list is a 30 fps cap. The saved FrameLimit is the index, which is why
        // 0 is read back below.
        view.Query<DropdownField>().ToList().First(d => d.label == "FPS sınırı").index = 0;
        Assert.Equal((false, ShadowQuality.Disable, 30), (GameSettings.Shadows, QualitySettings.shadows, Application.targetFrameRate));

        // Keys: a click waits for a key; the pressed key is bound and the HUD hint follows.
        Ui.Tap(view, "Tuşlar");
        // The fourth key button is the inventory action, as the binding check below shows.
        var key = view.Query<Button>(null, "v-settings__key").ToList()[3];
        void Press(string path)
        {
            Ui.Click(key);
            Assert.Equal("Bir tuşa bas…", key.text);
            // Takes the private rebinding operation from the window, feeds it a control as if that
            // key were pressed, then completes it.
            var capture = Ui.Field<InputActionRebindingExtensions.RebindingOperation>(settings, "_operation");
            capture.AddCandidate(new InputControl(path), 1f);
            capture.Complete();
        }
        Press("<Keyboard>/j");
        Assert.Equal(("J", "<Keyboard>/j"), (key.text, Keybinds.Path(Keybinds.Inventory)));
        Assert.Contains("J", Texts("v-key"));
        // A key another action holds swaps the two; Esc cancels; the mouse is not taken.
        foreach (var path in new[] { "<Keyboard>/k", "<Keyboard>/escape", "<Mouse>/leftButton" })
        {
            Press(path);
            Assert.Equal(("K", "<Keyboard>/j"), (key.text, Keybinds.Path(Keybinds.Skills)));
        }

        // The next start reads them back from the prefs file.
        typeof(GameSettings).GetProperty("Master").SetValue(null, 0.8f);
        NextStart();
        Assert.Equal((0.5f, false, 0), (GameSettings.Master, GameSettings.Shadows, GameSettings.FrameLimit));
        Assert.Equal("<Keyboard>/k", Keybinds.Track(Keybinds.Inventory).bindings[0].effectivePath);

        // The language is kept the same way, and titles follow its casing rules.
        var language = Loc.Current;
        Loc.Set(Language.English);
        // Clears the cached language so Current is read from the saved value.
        typeof(Loc).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Assert.Equal(Language.English, Loc.Current);
        // In English, "giriş" upper-cases with a plain I; under Turkish rules, with a dotted İ.
        Assert.Equal("GIRIŞ", UiKit.Upper("giriş"));
        Loc.Set(Language.Turkish);
        Assert.Equal("GİRİŞ", UiKit.Upper("giriş"));
        Loc.Set(language);

        // Reset puts the inventory key back to I. The next two calls put back the volume and
        // graphics values changed above.
        Ui.Tap(view, "Varsayılana dön");
        Assert.Equal("I", key.text);
        GameSettings.SetVolumes(0.8f, GameSettings.Music, GameSettings.Effects);
        GameSettings.SetGraphics(GameSettings.Quality, true, 1, GameSettings.VSync);

        // Leaving: back to character select closes this client's connection only.
        Ui.Tap(view, "Çıkış");
        // The tap runs inside a world frame, where leaving can act on the network.
        Example.World.InFrame(() => Ui.Tap(view, "Karakter Seçimine Dön"));
        _w.Run(2);
        // Only the latest client's connection is closed.
        Assert.False(_used.Last().IsActive);
        Assert.True(NetworkBootstrap.LeavingOnPurpose);
        // Clears the flag so later tests do not see a purposeful leave.
        NetworkBootstrap.LeavingOnPurpose = false;
    }

    [Fact]
    public void Quitting_from_the_settings_page_stores_the_character()
    {
        var body = Ui.Enter(_w, _used, "Ece", 0, -8);
        // A level set just before quitting must reach storage through the quit path.
        body.GetComponent<PlayerStats>().ServerSetLevel(17);
        Ui.Hud<SettingsWindow>("_settings").SetOpen(true);
        var view = Ui.Window("settings");
        Ui.Tap(view, "Çıkış");
        Ui.Tap(view, "Oyundan Çık");

        // The quit ends the network as the engine's does: the server stops and stores the body.
        Assert.True(Application.quitRequested);
        // The world must answer its pending calls within the given bound before it is rebuilt.
        Assert.True(Example.World.CallsAnswered(10000));
        _w.Build();
        // Logging in without the seed loads the stored character, so level 17 shows it was saved.
        Assert.Equal(17, _w.Login("Ece", out _, fromSeed: false).GetComponent<PlayerStats>().Level);
    }

    [Fact]
    public void Power_saver_puts_the_frame_pacing_back_after_an_idle_spell_in_the_background()
    {
        // A phone has no background throttle, so only the power saver brings the pacing back.
        var throttle = UnityEngine.Object.FindAnyObjectByType<BackgroundThrottle>();
        // With the throttle off, only the power saver can set the frame rate.
        throttle.enabled = false;
        PlayerPrefs.SetInt("valberex.settings.idleSaver", 1);
        NextStart();
        // The paced rate in effect before the idle spell.
        int paced = Application.targetFrameRate;
        // Fifty quiet seconds switch the saver to the idle rate.
        for (int i = 0; i < 50; i++) EngineLoop.Frame(1f);
        int idle = Application.targetFrameRate;
        // A trip to the background and back must restore the paced rate.
        Application.SetFocus(false);
        _w.Run(2);
        Application.SetFocus(true);
        _w.Run(2);
        int back = Application.targetFrameRate;
        throttle.enabled = true;
        // Removes the saver pref and reloads, so later tests start with it off.
        PlayerPrefs.DeleteKey("valberex.settings.idleSaver");
        NextStart();
        Assert.Equal((GraphicsRules.IdleFps, paced), (idle, back));
    }

    [Fact]
    public void Camera_atmosphere_visuals_power_saver_and_throttle_in_the_frame_loop()
    {
        var body = Ui.Enter(_w, _used, "Baran", 1000, 300);
        // Visuals on the stand-in renderer: a cast builds its effects; they, a hit's numbers and sparks log no error.
        var log = new System.IO.StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        body.GetComponent<PlayerStats>().ServerRestoreMana();
        body.GetComponent<PlayerSkills>().RequestCast(102, null);
        Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<ParticleSystem>());
        body.GetComponent<Health>().ServerApplyDamage(10, null);
        _w.Run(30);
        // The console is put back before asserting, so a failure does not leave output captured.
        Console.SetOut(console);
        Assert.DoesNotMatch(@"\[(Exception|Error)\]", log.ToString());
        var camera = Camera.main;
        Assert.True(Vector3.Distance(camera.transform.position, body.transform.position) < 40f);
        // BiomeAt takes coordinates relative to the zone's origin, so the zone position is
        // subtracted first.
        var local = body.transform.position - Zone.At(body.transform.position).transform.position;
        Assert.Equal(AvlakLayout.BiomeAt(local.x, local.z), BiomeAtmosphere.Current);

        // The idle saver (a saved setting, read at start) drops to the idle rate after a quiet spell.
        PlayerPrefs.SetInt("valberex.settings.idleSaver", 1);
        NextStart();
        for (int i = 0; i < 50; i++) EngineLoop.Frame(1f);
        Assert.True(PowerSaver.Idle);
        Assert.Equal(GraphicsRules.IdleFps, Application.targetFrameRate);
        PlayerPrefs.DeleteKey("valberex.settings.idleSaver");
        NextStart();

        // Losing focus sets the throttle's unfocused rate and clears the saver's idle state.
        Application.SetFocus(false);
        _w.Run(2);
        Assert.Equal(BackgroundThrottle.UnfocusedFps, Application.targetFrameRate);
        Assert.False(PowerSaver.Idle);
        // Gives focus back so later tests run focused.
        Application.SetFocus(true);
    }

    [Fact]
    public void Thrown_effects_keep_their_glow_on_the_body_worn_weapons_show_and_hidden_characters_stay_hidden()
    {
        // A thrown effect's glow rides on its flying body, wherever the cast starts.
        var mover = typeof(SkillVfx).GetNestedType("ProjectileMover", BindingFlags.NonPublic);
        // Calls FindAnyObjectByType<T> with that type, returning null when no projectile is
        // flying.
        Component Shot() => (Component)typeof(UnityEngine.Object).GetMethod("FindAnyObjectByType").MakeGenericMethod(mover).Invoke(null, null);
        // Waits up to 5 for earlier projectiles to clear, so Shot() finds only the one cast next.
        Assert.True(_w.RunUntil(() => Shot() == null, 5));
        var tuna = Ui.Enter(_w, _used, "Tuna", 700, 14);
        tuna.GetComponent<PlayerStats>().ServerRestoreMana();
        tuna.GetComponent<PlayerSkills>().RequestCast(204, null);   // a smoke globe, lobbed
        var lob = Shot().transform;
        // The smoke globe's glow is child 0 and sits on the projectile's own position.
        Assert.True(Vector3.Distance(lob.GetChild(0).position, lob.position) < 0.01f);
        // Waits for the globe to land before the second cast.
        Assert.True(_w.RunUntil(() => Shot() == null, 5));
        var wolf = Wolf();
        // Enters the caster six units along x from the monster, within reach of a targeted
        // fireball.
        var body = Ui.Enter(_w, _used, "Defne", wolf.transform.position.x - 6, wolf.transform.position.z);
        body.GetComponent<PlayerStats>().ServerRestoreMana();
        body.GetComponent<PlayerSkills>().RequestCast(301, wolf);   // a fireball
        var fireball = Shot().transform;
        // The fireball's glow is its second child.
        Assert.True(Vector3.Distance(fireball.GetChild(1).position, fireball.position) < 0.01f);

        // A preview shows the look of the worn weapon, graded in the class's weapons; a weapon in
        // the off hand shows no shield.
        var look = new GameObject("Preview", typeof(CuteLook)).GetComponent<CuteLook>();
        // Builds count child objects under the preview and writes them into the private array
        // field, so PreviewGear has parts to toggle.
        GameObject[] Looks(string field, int count)
        {
            var parts = Enumerable.Range(0, count).Select(i => new GameObject(field + i)).ToArray();
            foreach (var part in parts) part.transform.SetParent(look.transform, false);
            typeof(CuteLook).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(look, parts);
            return parts;
        }
        var weapons = Looks("_weapons", 2);
        var shields = Looks("_shields", 1);
        // A warrior wearing item 23 shows the second weapon part only.
        look.PreviewGear(CharacterClass.Warrior, 0, 0, 23, 0);
        _w.Run(1);
        Assert.Equal(new[] { false, true }, weapons.Select(w => w.activeSelf));
        // A rogue with items 33 and 35 shows the first weapon part only.
        look.PreviewGear(CharacterClass.Rogue, 0, 0, 33, 35);
        _w.Run(1);
        Assert.Equal(new[] { true, false }, weapons.Select(w => w.activeSelf));
        Assert.False(shields[0].activeSelf);
        // Destroys the preview so it does not carry into later steps.
        UnityEngine.Object.Destroy(look.gameObject);

        // A part shown on a hidden character stays hidden.
        tuna.GetComponent<Health>().ServerSetGmHidden(true);
        _w.Run(1);
        // The renderer is added after the character is hidden and must be switched off on the next
        // frame.
        var cape = new GameObject("Cape", typeof(MeshRenderer)).GetComponent<MeshRenderer>();
        cape.transform.SetParent(tuna.transform, false);
        _w.Run(1);
        Assert.True(cape.forceRenderingOff);
    }
}
