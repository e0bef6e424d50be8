/*
 * Builds and drives the in-game HUD on a UI Toolkit document. It shows the player and target
 * frames, experience bar, hotbar, windows, chat, level-up toast and zone banner, and routes keys,
 * drags, clicks and server invites to them. OnEnable clears the root and rebuilds every element,
 * and it subscribes to the player-side events that feed the message log, loot, NPC and invite
 * popups; OnDisable removes those subscriptions. Each frame, Update reads the local
 * PlayerController and pushes its state into every frame and window, or closes them all when there
 * is none. Static helpers read the one enabled instance, so other code can ask whether input is
 * over the UI or open a window without a reference.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;

namespace Valberex.Client.UI
{
    /// <summary>
    /// The static accessors further down act only on the most recently enabled HudView, held in
    /// _instance.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class HudView : MonoBehaviour
    {
        /// <summary>
        /// Seconds the level-up toast stays visible, counted from OnLevelUp. UpdateToast fades it
        /// in over its first 0.25 s and out over its last 0.8 s.
        /// </summary>
        private const float ToastSeconds = 3.2f;

        [SerializeField] private StyleSheet _styleSheet;

        /// <summary>
        /// Set in OnEnable and cleared in OnDisable only if it still points here. Every static
        /// member returns false or does nothing while it is null.
        /// </summary>
        private static HudView _instance;

        private VisualElement _root;

        // Oyuncu çerçevesi.
        private VisualElement _playerFrame;
        private Label _portraitLetter;
        private Label _playerName;
        private Label _playerMeta;
        private HudBar _playerHp;
        private HudBar _playerMana;
        private Label _buffChip;

        // Hedef çerçevesi.
        private VisualElement _targetFrame;
        private Label _targetName;
        private HudBar _targetHp;
        /// <summary>
        /// Target shown in the previous frame. Update compares against it to detect a new selection
        /// and snap the health bar instead of animating it.
        /// </summary>
        private Targetable _shownTarget;

        private VisualElement _attackChip;
        private VisualElement _deathOverlay;

        // Deneyim çubuğu.
        private VisualElement _expFill;
        private Label _expLabel;

        // Seviye atlama gösterimi.
        private VisualElement _toast;
        private Label _toastLevel;
        /// <summary>
        /// Starts far in the past, so Time.time minus this is well above ToastSeconds and the toast
        /// starts hidden until the first level-up.
        /// </summary>
        private float _toastTime = -100f;

        // Bölge değişimi gösterimi.
        private VisualElement _zoneBanner;
        private Label _zoneTitle;
        private Label _zoneSubtitle;
        private float _zoneTime = -100f;
        /// <summary>
        /// -1 matches no real zone id (Update uses 0 for 'no zone') and no region, so the first
        /// UpdateZoneBanner call always counts as a change and sets the banner text.
        /// </summary>
        private int _shownZone = -1;
        private int _shownRegion = -1;

        // Tıklanabilir öğeler.
        private DragDrop _drag;
        private ItemTooltip _tooltip;
        private ConfirmDialog _confirm;
        /// <summary>
        /// Maps a keybind id to the key label in its hint row, so RefreshHints can rewrite only the
        /// rebindable hints when bindings change.
        /// </summary>
        private readonly Dictionary<string, Label> _hintKeys = new Dictionary<string, Label>();

        // Pencereler.
        private InventoryWindow _inventory;
        private LootWindow _loot;
        private SkillWindow _skills;
        private ShopWindow _shop;
        private QuestDialog _questDialog;

        // Paneller.
        private QuestTracker _tracker;
        private PartyFrame _party;
        private InvitePopup _invite;
        private ClanWindow _clan;
        private InputAction _toggleClan;
        private Minimap _minimap;
        private WorldMapWindow _worldMap;
        private InputAction _toggleMap;
        private DungeonWindow _dungeon;
        private InputAction _toggleDungeon;
        private AutoHuntPanel _autoHunt;
        private UpgradeWindow _upgrade;
        private WarehouseWindow _warehouse;
        private WaystoneWindow _waystone;
        private TradeWindow _trade;
        private SettingsWindow _settings;
        private Button _tradeButton;
        private Button _inviteButton;

        // Sohbet.
        private ChatBox _chat;
        private InputAction _openChat;

        private Hotbar _hotbar;
        private MessageLog _log;

        /// <summary>
        /// One action per hotbar slot, created in Awake. HandleKeys uses the array index as the
        /// slot index.
        /// </summary>
        private readonly InputAction[] _hotbarKeys = new InputAction[Hotbar.SlotCount];
        private InputAction _toggleInventory;
        private InputAction _toggleSkills;
        private InputAction _closeWindows;

        /// <summary>
        /// True while chat reports typing, or while the focused UI element is a TextField or sits
        /// inside one. HandleKeys uses it to suspend hotkeys.
        /// </summary>
        public static bool IsTyping
        {
            get
            {
                if (ChatBox.IsTyping)
                {
                    return true;
                }

                if (_instance == null || _instance._root?.panel == null)
                {
                    return false;
                }

                // Walks up from the focused element because focus can land on an inner child of a
                // TextField. Checking the focused element alone would miss that case.
                for (var element = _instance._root.panel.focusController.focusedElement as VisualElement;
                     element != null;
                     element = element.parent)
                {
                    if (element is TextField)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Converts a screen point to panel space and asks the panel to pick. Elements set to
        /// ignore picking are skipped, so null means the point falls through to the world.
        /// </summary>
        public static bool IsScreenPointOverUi(Vector2 screen)
        {
            if (_instance == null || _instance._root?.panel == null)
            {
                return false;
            }

            var panel = _instance._root.panel;
            // Screen coordinates from the input system have their origin at the bottom left. The y
            // is flipped before converting into the panel's top-left space.
            var point = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
            return panel.Pick(point) != null;
        }

        public static bool IsPointerOverUi()
        {
            if (_instance == null || _instance._root?.panel == null || Mouse.current == null)
            {
                return false;
            }

            var drag = _instance._drag;
            // A drag in progress counts as over the UI even when the cursor has left every panel,
            // so world clicks stay blocked until the drop.
            if (drag.IsDragging)
            {
                return true;
            }

            var screen = Mouse.current.position.ReadValue();
            var panel = _instance._root.panel;
            var point = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
            return panel.Pick(point) != null;
        }

        /// <summary>Envanter penceresini açar.</summary>
        public static void OpenInventory()
        {
            // The null-conditional makes these static entry points a no-op while no HUD is
            // enabled.
            _instance?._inventory.SetOpen(true);
        }

        /// <summary>Dünya haritasını açar/kapatır.</summary>
        public static void ToggleMap()
        {
            _instance?._worldMap.Toggle();
        }

        /// <summary>Envanter penceresini açar/kapatır.</summary>
        public static void ToggleInventory()
        {
            _instance?._inventory.Toggle();
        }

        public static void OpenLoot(LootBox box)
        {
            _instance?._loot.Open(box);
        }

        public static void OpenNpc(Npc npc)
        {
            _instance?.OnNpcOpened(npc);
        }

        // ------------------------------------------------------------------
        // Yaşam döngüsü
        // ------------------------------------------------------------------

        private void Awake()
        {
            // Input actions are created once here and only enabled and disabled with the
            // component. The Keybinds-tracked ones follow rebinding; chat, Esc and hotbar keys
            // have fixed bindings.
            _toggleInventory = Keybinds.Track(Keybinds.Inventory);
            _toggleSkills = Keybinds.Track(Keybinds.Skills);
            // Chat opens on either the main Enter key or the numpad Enter, added as a second
            // binding.
            _openChat = new InputAction("Chat", binding: "<Keyboard>/enter");
            _toggleClan = Keybinds.Track(Keybinds.Clan);
            _toggleMap = Keybinds.Track(Keybinds.Map);
            _toggleDungeon = Keybinds.Track(Keybinds.Dungeon);
            _openChat.AddBinding("<Keyboard>/numpadEnter");
            _closeWindows = new InputAction("CloseWindows", binding: "<Keyboard>/escape");

            for (var i = 0; i < _hotbarKeys.Length; i++)
            {
                // For example, index 0 becomes action "Hotbar1" bound to "<Keyboard>/1". Key
                // digits run one above slot indices.
                _hotbarKeys[i] = new InputAction("Hotbar" + (i + 1), binding: "<Keyboard>/" + (i + 1));
            }
        }

        private void OnEnable()
        {
            // Registered before anything is built, so the static accessors see this instance as
            // soon as OnEnable starts.
            _instance = this;
            _root = GetComponent<UIDocument>().rootVisualElement;
            // Clearing first means re-enabling rebuilds a fresh tree instead of stacking a second
            // copy of every element.
            _root.Clear();

            if (_styleSheet != null)
            {
                _root.styleSheets.Add(_styleSheet);
            }

            _root.AddToClassList("v-hud");

            BuildPlayerFrame();
            BuildTargetFrame();

            _attackChip = UiKit.Add<Label>(_root, new Label("OTO-ATAK"), "v-chip");

            _log = new MessageLog(_root);
            _tracker = new QuestTracker(_root);
            BuildToast();
            _zoneBanner = UiKit.Add<VisualElement>(_root, new VisualElement(), "v-zone");
            _zoneTitle = UiKit.Add<Label>(_zoneBanner, new Label(), "v-title", "v-zone__title");
            _zoneSubtitle = UiKit.Add<Label>(_zoneBanner, new Label(), "v-zone__subtitle");
            UiKit.Show(_zoneBanner, false);
            BuildDeathOverlay();

            // Called after the frames, log, tracker, toast, banner and overlay exist but before
            // the drag layer, panels and windows are created, so those later elements are not
            // touched by this call. The two target buttons are set back to Position just after.
            UiKit.IgnorePicking(_root);

            // Davet düğmeleri görünürken tıklanabilsin.
            _inviteButton.pickingMode = PickingMode.Position;
            _tradeButton.pickingMode = PickingMode.Position;

            // Created before BuildHotbar and the windows, because the Hotbar and several windows
            // take _drag in their constructors.
            _drag = new DragDrop(_root);
            _party = new PartyFrame(_root);
            _chat = new ChatBox(_root);
            _invite = new InvitePopup(_root);
            _clan = new ClanWindow(_root);
            _minimap = new Minimap(_root);
            _worldMap = new WorldMapWindow(_root);
            _autoHunt = new AutoHuntPanel(_root);
            BuildHotbar();

            _inventory = new InventoryWindow(_root, _drag);
            _loot = new LootWindow(_root, _drag);
            _skills = new SkillWindow(_root, _drag);
            _shop = new ShopWindow(_root, _drag);
            _upgrade = new UpgradeWindow(_root);
            _warehouse = new WarehouseWindow(_root, _drag);
            _waystone = new WaystoneWindow(_root);
            _trade = new TradeWindow(_root, _drag);
            _settings = new SettingsWindow(_root);
            _dungeon = new DungeonWindow(_root);

            // Her düğme tıklamasında arayüz sesi çalınır.
            _root.RegisterCallback<ClickEvent>(e =>
            {
                // Registered on the root in the trickle-down phase, so this runs for a click on
                // any Button under the HUD before the button's own handler.
                if (e.target is Button)
                {
                    Valberex.Client.Audio.AudioService.Ui("click");
                }
            }, TrickleDown.TrickleDown);

            // Each subscription here has a matching removal in OnDisable, so a disable followed by
            // an enable does not double the handlers.
            Keybinds.Changed += RefreshHints;
            _questDialog = new QuestDialog(_root);
            _tooltip = new ItemTooltip(_root);
            _confirm = new ConfirmDialog(_root);
            _drag.Dropped += OnDropped;
            _drag.Clicked += OnClicked;
            _drag.RightClicked += OnRightClicked;
            // Hover shows the tooltip with the action hint that HintFor computes for that slot at
            // hover time.
            _drag.HoverStarted += view => _tooltip.Show(view, HintFor(view));
            _drag.HoverEnded += _tooltip.Hide;

            // The log, loot window and invite popups are fed by these player-side events. Method
            // groups bound to the current _log and _loot are removed with the same instances in
            // OnDisable.
            PlayerStats.ClientMessage += _log.Add;
            PlayerStats.ClientLevelUp += OnLevelUp;
            PlayerController.LootBoxOpened += _loot.Open;
            PlayerController.NpcOpened += OnNpcOpened;
            PlayerStats.ClientWorldMessage += _log.AddWorld;
            PlayerParty.ClientInvited += OnPartyInvite;
            PlayerClan.ClientInvited += OnClanInvite;
            PlayerTrade.ClientInvited += OnTradeInvite;
            PlayerChat.ClientReceived += _log.AddChat;

            // Actions only report presses while enabled, so HandleKeys sees nothing until this
            // runs.
            _toggleInventory.Enable();
            _toggleSkills.Enable();
            _openChat.Enable();
            _toggleClan.Enable();
            _toggleMap.Enable();
            _toggleDungeon.Enable();
            _closeWindows.Enable();
            foreach (var key in _hotbarKeys)
            {
                key.Enable();
            }
        }

        private void OnDisable()
        {
            // Removes the handlers and disables the actions added in OnEnable, so a disabled HUD
            // no longer receives player events or reacts to keys.
            Keybinds.Changed -= RefreshHints;
            PlayerStats.ClientMessage -= _log.Add;
            PlayerStats.ClientLevelUp -= OnLevelUp;
            PlayerController.LootBoxOpened -= _loot.Open;
            PlayerController.NpcOpened -= OnNpcOpened;
            PlayerStats.ClientWorldMessage -= _log.AddWorld;
            PlayerParty.ClientInvited -= OnPartyInvite;
            PlayerClan.ClientInvited -= OnClanInvite;
            PlayerTrade.ClientInvited -= OnTradeInvite;
            PlayerChat.ClientReceived -= _log.AddChat;

            _toggleInventory.Disable();
            _toggleSkills.Disable();
            _openChat.Disable();
            _toggleClan.Disable();
            _toggleMap.Disable();
            _toggleDungeon.Disable();
            _closeWindows.Disable();
            foreach (var key in _hotbarKeys)
            {
                key.Disable();
            }

            // Clears the shared reference only if no other HUD has taken it since, so the static
            // helpers go quiet once the active HUD is gone.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private void OnDestroy()
        {
            // Only these five came from Keybinds.Track, so only they are untracked. Every action
            // is then disposed.
            foreach (var action in new[] { _toggleInventory, _toggleSkills, _toggleClan, _toggleMap, _toggleDungeon })
            {
                Keybinds.Untrack(action);
            }

            _toggleInventory.Dispose();
            _toggleSkills.Dispose();
            _openChat.Dispose();
            _toggleClan.Dispose();
            _toggleMap.Dispose();
            _toggleDungeon.Dispose();
            _closeWindows.Dispose();
            foreach (var key in _hotbarKeys)
            {
                key.Dispose();
            }
        }

        private void Update()
        {
            // The frames, log, dungeon window and toast are updated before the null check, so they
            // keep updating when there is no local player.
            var player = PlayerController.Local;
            var hasPlayer = player != null;

            UiKit.Show(_playerFrame, hasPlayer);
            UiKit.Show(_minimap.Root, hasPlayer);
            _log.Tick();
            // Also with no player, so the copy and war status lines go with it.
            _dungeon.Tick();
            // The toast keeps fading even without a player, since UpdateToast depends only on
            // time.
            UpdateToast();

            // Without a local player every window is closed and every panel is refreshed with
            // null. The method then returns before key handling, so hotkeys do nothing.
            if (player == null)
            {
                UiKit.Show(_targetFrame, false);
                UiKit.Show(_attackChip, false);
                UiKit.Show(_buffChip, false);
                UiKit.Show(_deathOverlay, false);
                _inventory.SetOpen(false);
                _skills.SetOpen(false);
                _worldMap.SetOpen(false);
                _dungeon.SetOpen(false);
                _loot.Close();
                _shop.Close();
                _upgrade.Close();
                _warehouse.Close();
                _waystone.Refresh(null);
                _trade.Refresh(null);
                _questDialog.Close();
                _tracker.Refresh(null);
                _party.Refresh(null);
                _autoHunt.Refresh(null);
                return;
            }

            // Keys are handled before the refreshes below, so a window toggled this frame is
            // refreshed in the same frame.
            HandleKeys(player);
            UpdateZoneBanner(player);

            // Oyuncu çerçevesi.
            var identity = player.GetComponent<PlayerIdentity>();
            var stats = player.GetComponent<PlayerStats>();

            // An empty display name shows as "...". The portrait letter is then "." rather than
            // failing on Substring of an empty string.
            var playerName = string.IsNullOrEmpty(identity.DisplayName) ? "..." : identity.DisplayName;
            _playerName.text = playerName;
            _portraitLetter.text = UiKit.Upper(playerName.Substring(0, 1));
            _playerMeta.text = $"Lv.{stats.Level}  ·  {UiKit.ClassName(identity.Class)}";
            _playerHp.Set(player.Health.Current, player.Health.Max);
            _playerMana.Set(stats.Mana, stats.MaxMana);

            var buff = stats.ActiveBuff;
            UiKit.Show(_buffChip, buff != BuffKind.None);
            // Any active buff other than Defense shows the attack text. With BuffKind.None the
            // chip is hidden, so its text does not matter.
            _buffChip.text = buff == BuffKind.Defense ? "SAVUNMA ARTTI" : "SALDIRI ARTTI";

            // Hedef çerçevesi.
            var target = player.Selector.Current;
            UiKit.Show(_targetFrame, target != null);

            if (target != null)
            {
                // On a newly selected target the bar jumps to its health at once. Otherwise it
                // would animate from the previous target's value.
                if (target != _shownTarget)
                {
                    _targetHp.Snap(target.Health.Current, target.Health.Max);
                }

                _targetName.text = target.Level > 0 ? $"Lv.{target.Level}  {target.DisplayName}" : target.DisplayName;

                // Yalnız aynı ulustan oyuncuya davet ve takas.
                var targetIdentity = target.GetComponent<PlayerIdentity>();
                // Targets with no PlayerIdentity are not players, so their name keeps the
                // stylesheet colour and the invite and trade buttons stay hidden.
                var ally = targetIdentity != null && targetIdentity.Nation == identity.Nation;
                if (targetIdentity == null)
                {
                    // StyleKeyword.Null removes the inline colour so the stylesheet value applies
                    // again.
                    _targetName.style.color = StyleKeyword.Null;
                }
                else
                {
                    _targetName.style.color = ally ? new Color(0.55f, 0.85f, 1f) : new Color(1f, 0.45f, 0.4f);
                }

                UiKit.Show(_inviteButton, ally);
                UiKit.Show(_tradeButton, ally);
                _targetHp.Set(target.Health.Current, target.Health.Max, showPercent: true);
            }

            // Stored even when null, so reselecting the same target after a deselect snaps the bar
            // again.
            _shownTarget = target;

            UiKit.Show(_attackChip, player.Combat.IsAutoAttacking);
            UiKit.Show(_deathOverlay, !player.Health.IsAlive);

            // Deneyim çubuğu. Üst sınıra (Lv.60) ulaşınca MAKS gösterilir.
            var maxLevel = stats.Level >= LevelRules.MaxLevel;
            // The ratio is capped to 0..1, and ExpToNext is floored at 1 to avoid dividing by
            // zero. For example, Exp 250 of 1000 gives 0.25, a 25% fill and the label "EXP
            // 25.00%". At the level cap the bar stays full.
            float expPercent = maxLevel
                ? 1f
                : Mathf.Clamp01(stats.Exp / Mathf.Max(1f, stats.ExpToNext));
            _expFill.style.width = Length.Percent(expPercent * 100f);
            _expLabel.text = maxLevel ? $"Lv.{stats.Level}  ·  MAKS" : $"Lv.{stats.Level}  ·  EXP {expPercent * 100f:0.00}%";

            _hotbar.Refresh(player);
            _inventory.Refresh(player);
            // Sell view is active only while the shop is open in sell mode, and it passes the
            // shop's current selection.
            _inventory.SetSellView(_shop.IsOpen && _shop.SellMode, _shop.Selected);
            if (_trade.IsOpen)
            {
                // During a trade, slots already offered are dimmed in the inventory, using the
                // slot list PlayerTrade keeps on the client.
                _inventory.DimSlots(player.GetComponent<PlayerTrade>().ClientOfferedSlots);
            }

            _skills.Refresh(player);
            _shop.Refresh(player);
            _upgrade.Refresh(player);
            _warehouse.Refresh(player);
            _waystone.Refresh(player);
            _trade.Refresh(player);
            _questDialog.Refresh(player);
            _tracker.Refresh(player);
            _party.Refresh(player);
            _clan.Refresh(player);
            _minimap.Refresh(player);
            _autoHunt.Refresh(player);
            _worldMap.Refresh(player);
            _invite.Tick();
            _loot.Refresh(player);

            // Set only records new targets. These ticks move the displayed fills toward them by
            // the frame's delta time.
            _playerHp.Tick(Time.deltaTime);
            _targetHp.Tick(Time.deltaTime);
            _playerMana.Tick(Time.deltaTime);
        }

        // ------------------------------------------------------------------
        // Girdi
        // ------------------------------------------------------------------

        private void HandleKeys(PlayerController player)
        {
            // Yazı yazılırken karakter kısayolları durur.
            if (IsTyping)
            {
                // While typing, every hotkey is skipped, including Esc, chat and the hotbar
                // digits.
                return;
            }

            if (_openChat.WasPressedThisFrame())
            {
                _chat.Open();
                // Opening chat ends key handling for this frame, so no other shortcut pressed in
                // the same frame fires.
                return;
            }

            if (_toggleInventory.WasPressedThisFrame())
            {
                _inventory.Toggle();
                // The sound follows the state after the toggle: "open" if the window is now open,
                // "close" otherwise.
                WindowSound(_inventory.IsOpen);
                _tooltip.Hide();
            }

            if (_toggleClan.WasPressedThisFrame())
            {
                _clan.Toggle(player);
                WindowSound(_clan.IsOpen);
            }

            if (_toggleMap.WasPressedThisFrame())
            {
                _worldMap.Toggle();
                WindowSound(_worldMap.IsOpen);
            }

            if (_toggleDungeon.WasPressedThisFrame())
            {
                _dungeon.Toggle();
                WindowSound(_dungeon.IsOpen);
            }

            if (_toggleSkills.WasPressedThisFrame())
            {
                _skills.Toggle();
                WindowSound(_skills.IsOpen);
                _tooltip.Hide();
            }

            if (_closeWindows.WasPressedThisFrame())
            {
                // ESC: açık pencerelerin hepsini kapatır; arayüz tamamen kapalıyken
                // Ayarlar menüsü açılır.
                var anyOpen = _inventory.IsOpen || _skills.IsOpen || _clan.IsOpen ||
                              _worldMap.IsOpen || _shop.IsOpen || _upgrade.IsOpen ||
                              _warehouse.IsOpen || _waystone.IsOpen || _settings.IsOpen ||
                              _loot.IsOpen || _questDialog.IsOpen || _dungeon.IsOpen || _trade.IsOpen;

                // Esc has three outcomes in priority order. An open confirm dialog is cancelled
                // and nothing else changes. With no window open, settings opens. Otherwise every
                // listed window, settings included, is closed.
                if (_confirm.IsOpen)
                {
                    _confirm.Cancel();
                }
                else if (!anyOpen)
                {
                    // Because settings is part of anyOpen, a second Esc with only settings open
                    // takes the close-all branch and closes it.
                    _settings.SetOpen(true);
                    WindowSound(true);
                }
                else
                {
                    _settings.SetOpen(false);
                    _inventory.SetOpen(false);
                    _skills.SetOpen(false);
                    _clan.SetOpen(false);
                    _worldMap.SetOpen(false);
                    _dungeon.SetOpen(false);
                    _loot.Close();
                    _shop.Close();
                    _upgrade.Close();
                    _warehouse.Close();
                    _waystone.Close();
                    _questDialog.Close();
                    // The trade lives on the server, so Esc cancels it there as the window's X does.
                    if (_trade.IsOpen) TradeWindow.Cancel();
                }

                // Runs for all three Esc outcomes, so a tooltip never outlives the window it
                // belonged to.
                _tooltip.Hide();
            }

            // Hotbar digits are still checked after Esc or window toggles in the same frame.
            // Several slots can fire at once.
            for (var i = 0; i < _hotbarKeys.Length; i++)
            {
                if (_hotbarKeys[i].WasPressedThisFrame())
                {
                    _hotbar.Use(i, player);
                }
            }
        }

        private void OnDropped(ItemSlotView source, SlotTag target)
        {
            // Handles a finished drag. A null target means the slot was released outside any slot,
            // and the source area decides what each drop means. Drops from an empty slot or with
            // no local player do nothing.
            var player = PlayerController.Local;
            if (player == null || source.IsEmpty)
            {
                return;
            }

            var inventory = player.GetComponent<PlayerInventory>();
            _tooltip.Hide();

            switch (source.Tag.Area)
            {
                case SlotArea.Inventory:
                    // Releasing an inventory item outside any slot sends a drop request for that
                    // slot to the server.
                    if (target == null)
                    {
                        inventory.ServerDrop(source.Tag.Index);
                    }
                    else if (target.Area == SlotArea.Inventory && target.Index != source.Tag.Index)
                    {
                        inventory.ServerMove(source.Tag.Index, target.Index);
                    }
                    else if (target.Area == SlotArea.Hotbar)
                    {
                        // The hotbar stores the item id, not the inventory slot, so the binding
                        // does not depend on which slot holds the item.
                        _hotbar.Bind(target.Index, source.Item.Id);
                    }
                    else if (target.Area == SlotArea.Trash)
                    {
                        // Slot index and label are captured now, so the confirm callback destroys
                        // the slot that was dragged even if the view is reused before the player
                        // answers.
                        var destroy = source.Tag.Index;
                        var label = source.Count > 1 ? $"{source.Item.DisplayName} x{source.Count}" : source.Item.DisplayName;
                        _confirm.Open(label + " kalıcı olarak silinsin mi?", () => inventory.ServerDestroy(destroy), "Sil");
                    }
                    else if (target.Area == SlotArea.Trade && _trade.IsOpen)
                    {
                        _trade.Offer(source);
                    }
                    else if (target.Area == SlotArea.Sell && _shop.IsOpen && Inventory.IsBagSlot(source.Tag.Index))
                    {
                        // Yuvadaki adedin tamamı satılır.
                        var sell = source.Tag.Index;
                        // The merchant id, slot and price are read at drop time. The sell request
                        // itself is deferred to the dialog's callback.
                        var npcId = _shop.Merchant.Definition.Id;
                        var price = ShopRules.SellPrice(source.Item.SellValue, source.Count);
                        var label = source.Count > 1 ? $"{source.Item.DisplayName} x{source.Count}" : source.Item.DisplayName;
                        _confirm.Open(label + " " + UiKit.Thousands(price) + " altına satılsın mı?", () => player.GetComponent<PlayerShop>().ServerSell(npcId, sell), "Sat");
                    }
                    break;

                case SlotArea.Hotbar:
                    if (target == null)
                    {
                        _hotbar.Clear(source.Tag.Index);
                    }
                    else if (target.Area == SlotArea.Hotbar && target.Index != source.Tag.Index)
                    {
                        // Binds the target hotbar slot to the code held in the source slot. The
                        // source slot is left unchanged here.
                        _hotbar.Bind(target.Index, _hotbar.CodeAt(source.Tag.Index));
                    }
                    break;

                case SlotArea.Trade:
                    // Dragged out of the own offer, into the bag or anywhere outside: taken back.
                    if (target == null || target.Area == SlotArea.Inventory)
                    {
                        _trade.Withdraw(source.Tag.Index);
                    }
                    break;

                case SlotArea.Skill:
                    if (target != null && target.Area == SlotArea.Hotbar)
                    {
                        // Skills are bound through the code Hotbar.SkillCode builds, not an item
                        // id.
                        _hotbar.Bind(target.Index, Hotbar.SkillCode(source.Skill));
                    }
                    break;
            }
        }

        private void OnClicked(ItemSlotView view)
        {
            // Left clicks are checked in order and the first match wins. For an inventory slot,
            // shop sell mode takes precedence over upgrade, and upgrade over trade.
            if (view.Tag.Area == SlotArea.Hotbar)
            {
                _hotbar.Use(view.Tag.Index, PlayerController.Local);
            }
            else if (view.Tag.Area == SlotArea.Inventory && _shop.IsOpen && _shop.SellMode)
            {
                _shop.ToggleSelect(view);
            }
            else if (view.Tag.Area == SlotArea.Inventory && _upgrade.IsOpen)
            {
                _upgrade.Select(view);
            }
            else if (view.Tag.Area == SlotArea.Inventory && _trade.IsOpen)
            {
                _trade.Offer(view);
            }
            else if (view.Tag.Area == SlotArea.Trade)
            {
                _trade.Withdraw(view.Tag.Index);
            }
        }

        private void OnRightClicked(ItemSlotView view)
        {
            // Right clicks act directly rather than through drag state. Every branch ends by
            // hiding the tooltip.
            var player = PlayerController.Local;
            if (player == null)
            {
                return;
            }

            var inventory = player.GetComponent<PlayerInventory>();

            if (view.Tag.Area == SlotArea.Inventory && _warehouse.IsOpen && Inventory.IsBagSlot(view.Tag.Index))
            {
                // Depo açıkken sağ tık: eşyayı ilk boş depo yuvasına taşır.
                var storage = WarehouseWindow.FirstFreeStorageSlot(inventory);
                if (storage < 0)
                {
                    PlayerStats.ShowLocalMessage("Depo dolu.");
                }
                else
                {
                    inventory.ServerMove(view.Tag.Index, storage);
                }
            }
            else if (view.Tag.Area == SlotArea.Inventory)
            {
                // Any other inventory right click, including equip and storage slots, becomes a
                // server use request for that slot.
                inventory.ServerUse(view.Tag.Index);
            }
            else if (view.Tag.Area == SlotArea.Hotbar)
            {
                _hotbar.Use(view.Tag.Index, player);
            }
            else if (view.Tag.Area == SlotArea.Skill)
            {
                // The cast request carries the current selection, which may be null when nothing
                // is selected.
                player.GetComponent<PlayerSkills>().RequestCast(view.Skill.Id, player.Selector.Current);
            }

            // Runs after every branch, including clicks in areas that matched no branch.
            _tooltip.Hide();
        }

        private static string HintFor(ItemSlotView view)
        {
            // Builds the tooltip hint from slot area, slot kind, item kind and which windows are
            // open. It is static and reads window state through _instance, so when no HUD is
            // enabled only the plain item rules apply.
            var item = view.Item;

            switch (view.Tag.Area)
            {
                case SlotArea.Inventory:
                    // Equip and storage slots are tested before window state, so their hints win
                    // even while a shop or trade window is open.
                    if (Inventory.IsEquipSlot(view.Tag.Index))
                    {
                        return "Sağ tık: Çıkar";
                    }

                    if (Inventory.IsStorageSlot(view.Tag.Index))
                    {
                        return "Sağ tık: Çantaya al";
                    }

                    if (_instance != null && _instance._warehouse.IsOpen)
                    {
                        return "Sağ tık: Depoya koy";
                    }

                    if (_instance != null && _instance._shop.SellMode)
                    {
                        return "Tıkla: Satış için seç / bırak";
                    }

                    if (_instance != null && _instance._upgrade.IsOpen && item.IsEquipment)
                    {
                        return "Tıkla: Yükseltmeye koy";
                    }

                    if (_instance != null && _instance._trade.IsOpen && Inventory.IsBagSlot(view.Tag.Index))
                    {
                        return "Tıkla: Takasa koy";
                    }

                    if (item.IsEquipment)
                    {
                        return "Sağ tık: Kuşan";
                    }

                    if (item.Kind == ItemKind.Potion)
                    {
                        return "Sağ tık: İç  ·  Kısayola sürükle";
                    }

                    if (item.Kind == ItemKind.Pet)
                    {
                        return "Sağ tık: Çağır / Gönder";
                    }

                    break;

                case SlotArea.Loot:
                    return "Tıkla: Al";

                case SlotArea.Skill:
                    return "Kısayola sürükle  ·  Sağ tık: Kullan";

                case SlotArea.Hotbar:
                    return $"{view.Tag.Index + 1} veya tık: Kullan  ·  Dışarı sürükle: Kaldır";

                case SlotArea.Trade:
                    return "Tıkla: Takastan geri al";
            }

            // Inventory items that match no rule get an empty hint.
            return "";
        }

        // ------------------------------------------------------------------
        // Pencere yönlendirmeleri
        // ------------------------------------------------------------------

        private void OnPartyInvite(string inviter)
        {
            // The response resolves the local player when the player answers, not when the invite
            // arrives. If the player is gone by then, nothing is sent.
            _invite.Show($"{inviter} seni partiye davet ediyor.", PlayerParty.InviteSeconds, accept =>
                PlayerController.Local?.GetComponent<PlayerParty>().ServerRespond(accept));
        }

        private void OnTradeInvite(string inviter)
        {
            _invite.Show($"{inviter} seninle takas yapmak istiyor.", PlayerTrade.InviteSeconds, accept =>
                PlayerController.Local?.GetComponent<PlayerTrade>().ServerRespond(accept));
        }

        private void OnClanInvite(string inviter, string clanName)
        {
            _invite.Show($"{inviter} seni {clanName} klanına davet ediyor.", PlayerClan.InviteSeconds, accept =>
                PlayerController.Local?.GetComponent<PlayerClan>().ServerRespond(accept));
        }

        private void OnNpcOpened(Npc npc)
        {
            // Any role other than these three opens the quest dialog. Merchant, warehouse and
            // blacksmith also open the inventory so items can be dragged or selected.
            switch (npc.Definition.Role)
            {
                case NpcRole.Merchant:
                    _shop.Open(npc);
                    _inventory.SetOpen(true);   // Eşyaları satmak/seçmek için envanter de açılır.
                    break;

                case NpcRole.Warehouse:
                    _warehouse.Open(npc);
                    _inventory.SetOpen(true);   // Eşyaları depoya göndermek için envanter de açılır.
                    break;

                case NpcRole.Blacksmith:
                    _shop.Open(npc);            // Demirci aynı zamanda satıcıdır.
                    _upgrade.Open(npc);
                    _inventory.SetOpen(true);
                    break;

                default:
                    _questDialog.Open(npc);
                    break;
            }
        }

        // Bölge değişim banner'ı: yeni bölgeye girince adı gösterilir. Bölge 2'de
        // oyuncunun yerel konumundan alt bölge çözülür; sınırda ağırlık 0.65'in
        // altındayken önceki alt bölge korunur.
        private void UpdateZoneBanner(PlayerController player)
        {
            // Outside every zone, id is 0. The region stays -1 everywhere except in the zone whose
            // id is Zone.FieldsId, where it comes from the position relative to that zone's
            // transform.
            var zone = Zone.At(player.transform.position);
            var id = zone != null ? zone.Id : 0;
            var region = -1;
            if (zone != null && zone.Id == Zone.FieldsId)
            {
                var local = player.transform.position - zone.transform.position;
                var biome = AvlakLayout.BiomeAt(local.x, local.z);
                // The previous region is kept when the new biome's weight is below 0.65. For
                // example, with region 2 shown and BiomeAt returning 3 at weight 0.5, the banner
                // stays on 2; at weight 0.7 it switches to 3. Right after entering the zone,
                // _shownRegion is -1 and the biome is taken directly.
                region = _shownRegion >= 0 && (int)biome != _shownRegion && AvlakLayout.Weight(biome, local.x, local.z) < 0.65f ? _shownRegion : (int)biome;
            }

            // The text and timer change only when the zone id or region changes, so the banner
            // does not restart every frame.
            if (id != _shownZone || region != _shownRegion)
            {
                _shownZone = id;
                _shownRegion = region;

                // Leaving all zones still records id 0, so re-entering shows the banner again. No
                // banner is started for the empty zone itself.
                if (zone != null)
                {
                    if (region >= 0)
                    {
                        var biome = (Biome)region;
                        var (lo, hi) = AvlakLayout.Levels(biome);
                        _zoneTitle.text = UiKit.Upper(AvlakLayout.DisplayName(biome));
                        _zoneSubtitle.text = $"{zone.DisplayName} · Lv {lo}-{hi}";
                    }
                    else
                    {
                        _zoneTitle.text = UiKit.Upper(zone.DisplayName);
                        _zoneSubtitle.text = zone.Subtitle;
                    }

                    _zoneSubtitle.EnableInClassList("v-zone__subtitle--pvp", zone.Pvp);
                    _zoneTime = Time.time;
                }
            }

            // The banner stays visible for 4 s. It fades in over 0.4 s and then fades out over the
            // final second. For example, age 0.2 gives opacity 0.5, age 2 is clamped to 1, and age
            // 3.5 gives 0.5.
            var age = Time.time - _zoneTime;
            var visible = age < 4f;
            UiKit.Show(_zoneBanner, visible);
            if (visible)
            {
                _zoneBanner.style.opacity = age < 0.4f ? age / 0.4f : Mathf.Clamp01((4f - age) / 1f);
            }
        }

        private void OnLevelUp(int level)
        {
            // Only stores the text and start time. UpdateToast does the showing and fading each
            // frame.
            _toastLevel.text = $"Lv.{level}";
            _toastTime = Time.time;
        }

        private void UpdateToast()
        {
            // With ToastSeconds 3.2, age 0.1 gives opacity 0.4 and age 2.8 gives (3.2 − 2.8) / 0.8
            // = 0.5. From age 3.2 on, the toast is hidden.
            var age = Time.time - _toastTime;
            var visible = age < ToastSeconds;
            UiKit.Show(_toast, visible);
            if (!visible)
            {
                return;
            }

            _toast.style.opacity = age < 0.25f ? age / 0.25f : Mathf.Clamp01((ToastSeconds - age) / 0.8f);

            // Scale starts at 1.25 and shrinks linearly to 1 over the first 0.3 s. For example,
            // age 0.15 gives 1.125.
            float pop = 1f + 0.25f * Mathf.Clamp01(1f - age / 0.3f);
            _toast.style.scale = new Scale(new Vector3(pop, pop, 1f));
        }

        // ------------------------------------------------------------------
        // Çerçeveler
        // ------------------------------------------------------------------

        private void BuildPlayerFrame()
        {
            // The frame is only built here. Update fills in the name, level, class and both bars
            // each frame.
            _playerFrame = UiKit.Add<VisualElement>(_root, new VisualElement(), "v-panel", "v-frame", "v-frame--player");

            var portrait = UiKit.Add<VisualElement>(_playerFrame, new VisualElement(), "v-portrait");
            _portraitLetter = UiKit.Add<Label>(portrait, new Label(), "v-title", "v-portrait__letter");

            var body = UiKit.Add<VisualElement>(_playerFrame, new VisualElement(), "v-frame__body");
            _playerName = UiKit.Add<Label>(body, new Label(), "v-title", "v-frame__name");
            _playerMeta = UiKit.Add<Label>(body, new Label(), "v-frame__meta");

            _playerHp = new HudBar(body);
            _playerMana = new HudBar(body, "v-bar--mana");

            // The buff chip is a child of the root, not of the player frame, so Update shows and
            // hides it on its own.
            _buffChip = UiKit.Add<Label>(_root, new Label(), "v-chip", "v-chip--buff");
        }

        private void BuildTargetFrame()
        {
            // The invite and trade buttons are built here, but Update shows them only for a
            // same-nation player target.
            _targetFrame = UiKit.Add<VisualElement>(_root, new VisualElement(), "v-panel", "v-frame", "v-frame--target");

            _targetName = UiKit.Add<Label>(_targetFrame, new Label(), "v-title", "v-frame__name");
            _targetName.style.unityTextAlign = TextAnchor.MiddleCenter;
            _targetName.style.marginBottom = 6;
            _targetHp = new HudBar(_targetFrame);

            var row = UiKit.Add<VisualElement>(_targetFrame, new VisualElement(), "v-row", "v-target__buttons");
            // Both button handlers read the current selection when clicked, not the target at
            // build time.
            _inviteButton = UiKit.Add<Button>(row, new Button(InviteTarget) { text = "Partiye Davet Et" },
                "v-button", "v-target__invite");
            _tradeButton = UiKit.Add<Button>(row, new Button(TradeTarget) { text = "Takas" },
                "v-button", "v-target__invite");
        }

        private void TradeTarget()
        {
            // The request goes to the server with the target's NetworkObject. It does nothing if
            // there is no local player or no selection.
            var player = PlayerController.Local;
            var target = player != null ? player.Selector.Current : null;
            if (target != null)
            {
                player.GetComponent<PlayerTrade>().ServerRequest(target.NetworkObject);
            }
        }

        private void InviteTarget()
        {
            var player = PlayerController.Local;
            var target = player != null ? player.Selector.Current : null;
            if (target != null)
            {
                player.GetComponent<PlayerParty>().ServerInvite(target.NetworkObject);
            }
        }

        private void BuildHotbar()
        {
            // The bar container ignores the pointer. Only the slot panel is set back to Position,
            // so clicks between slots reach the world.
            var bar = UiKit.Add<VisualElement>(_root, new VisualElement(), "v-hotbar");
            bar.pickingMode = PickingMode.Ignore;

            var slots = UiKit.Add<VisualElement>(bar, new VisualElement(), "v-panel", "v-hotbar__slots");
            slots.pickingMode = PickingMode.Position;
            _hotbar = new Hotbar(slots, _drag);

            var exp = UiKit.Add<VisualElement>(bar, new VisualElement(), "v-exp");
            _expFill = UiKit.Add<VisualElement>(exp, new VisualElement(), "v-exp__fill");
            _expLabel = UiKit.Add<Label>(exp, new Label(), "v-exp__label");

            var hints = UiKit.Add<VisualElement>(bar, new VisualElement(), "v-hotbar__hints");
            // These ids are stored in _hintKeys and refreshed when bindings change. The AddHint
            // rows below show fixed key text.
            AddBoundHint(hints, "select_nearest", "Hedef seç");
            AddBoundHint(hints, "select_npc", "NPC seç");
            AddBoundHint(hints, "attack", "Saldır");
            AddBoundHint(hints, "inventory", "Envanter");
            AddBoundHint(hints, "skills", "Skiller");
            AddBoundHint(hints, "clan", "Klan");
            AddBoundHint(hints, "map", "Harita");
            AddBoundHint(hints, "dungeon", "Zindan");
            AddHint(hints, "Esc", "Ayarlar");
            AddHint(hints, "1-8", "Skill / iksir");
            AddHint(hints, "Sol tık", "Yürü / Sandık");
            AddHint(hints, "Sağ tık", "Kamera");

            // Çubuğun üzerindeki boşluklar dünyaya tıklamayı engellemez.
            UiKit.IgnorePicking(exp);
            UiKit.IgnorePicking(hints);
        }

        /// <summary>
        /// Returns the key label so a caller can keep it and update its text later.
        /// </summary>
        private Label AddHint(VisualElement parent, string key, string text)
        {
            var hint = UiKit.Add<VisualElement>(parent, new VisualElement(), "v-hint");
            var keyLabel = UiKit.Add<Label>(hint, new Label(key), "v-key");
            UiKit.Add<Label>(hint, new Label(text), "v-muted");
            return keyLabel;
        }

        private void AddBoundHint(VisualElement parent, string id, string text)
        {
            // The key text is what Keybinds.Display returns for the id at build time. A later
            // RefreshHints call replaces it.
            _hintKeys[id] = AddHint(parent, Keybinds.Display(id), text);
        }

        /// <summary>
        /// Tuş atamaları değişince ipuçlarındaki tuş adlarını yeniler.
        /// </summary>
        private void RefreshHints()
        {
            // Subscribed to Keybinds.Changed in OnEnable. It rewrites every bound key label,
            // whichever binding changed.
            foreach (var pair in _hintKeys)
            {
                pair.Value.text = Keybinds.Display(pair.Key);
            }
        }

        private static void WindowSound(bool opened)
        {
            // Plays "open" or "close" depending on the state the caller passes after toggling.
            Valberex.Client.Audio.AudioService.Ui(opened ? "open" : "close");
        }

        private void BuildToast()
        {
            // Created hidden. It becomes visible only after OnLevelUp sets a recent _toastTime.
            _toast = UiKit.Add<VisualElement>(_root, new VisualElement(), "v-toast");
            UiKit.Add<Label>(_toast, new Label("SEVİYE ATLADIN"), "v-title", "v-toast__title");
            _toastLevel = UiKit.Add<Label>(_toast, new Label(), "v-title", "v-toast__level");
            UiKit.Show(_toast, false);
        }

        private void BuildDeathOverlay()
        {
            // Not hidden here. Update shows it only while the local player's Health is not alive.
            _deathOverlay = UiKit.Add<VisualElement>(_root, new VisualElement(), "v-death");
            UiKit.Add<Label>(_deathOverlay, new Label("ÖLDÜN"), "v-title", "v-death__title");
            UiKit.Add<Label>(_deathOverlay, new Label("Yeniden doğuluyor..."), "v-muted");
        }

        // ------------------------------------------------------------------
        // Çubuk
        // ------------------------------------------------------------------

        /// <summary>
        /// Dolgu hedefe yumuşakça yaklaşır; azalmada arkadaki iz kısa bir beklemeden sonra izler.
        /// </summary>
        private sealed class HudBar
        {
            /// <summary>
            /// FillSpeed is an exponential approach rate per second. TrailDelay is the pause in
            /// seconds before the trail starts to follow a drop. TrailSpeed is the trail's movement
            /// in bar fractions per second, so a full-to-empty trail takes about 0.71 s.
            /// </summary>
            private const float FillSpeed = 12f;
            private const float TrailDelay = 0.4f;
            private const float TrailSpeed = 1.4f;

            private readonly VisualElement _fill;
            private readonly VisualElement _trail;
            private readonly Label _label;
            /// <summary>
            /// All values are fractions from 0 to 1 of the bar width. _target is the latest ratio
            /// from Set, _shown is the animated fill, and _trailValue is the lagging trail. They
            /// start full.
            /// </summary>
            private float _trailWait;
            private float _target = 1f;
            private float _shown = 1f;
            private float _trailValue = 1f;

            /// <summary>
            /// The trail is added before the fill, so the fill draws over it and only the part of
            /// the trail past the fill shows. An optional modifier class, such as the mana style,
            /// is added to the bar element.
            /// </summary>
            public HudBar(VisualElement parent, string modifier = null)
            {
                var bar = UiKit.Add<VisualElement>(parent, new VisualElement(), "v-bar");
                if (modifier != null)
                {
                    bar.AddToClassList(modifier);
                }

                _trail = UiKit.Add<VisualElement>(bar, new VisualElement(), "v-bar__trail");
                _fill = UiKit.Add<VisualElement>(bar, new VisualElement(), "v-bar__fill");
                UiKit.Add<VisualElement>(bar, new VisualElement(), "v-bar__shine");
                _label = UiKit.Add<Label>(bar, new Label(), "v-bar__label");
            }

            public void Set(int current, int max, bool showPercent = false)
            {
                // A max of zero or less gives an empty bar instead of dividing by zero. Only a
                // drop below the current target restarts the trail delay; a rise does not.
                var ratio = max > 0 ? Mathf.Clamp01((float)current / max) : 0f;
                if (ratio < _target)
                {
                    _trailWait = TrailDelay;
                }

                _target = ratio;
                // With showPercent the label rounds up. For example, 1 of 300 shows "1%", so a
                // living target never reads 0%. Otherwise it shows, for example, "30 / 120".
                _label.text = showPercent ? $"{Mathf.CeilToInt(ratio * 100f)}%" : $"{current} / {max}";
            }

            public void Snap(int current, int max)
            {
                Set(current, max);
                // Set first, then fill and trail jump to the new ratio and the delay is cleared,
                // so no animation or trail follows the jump.
                _shown = _trailValue = _target;
                _trailWait = 0f;
            }

            public void Tick(float deltaTime)
            {
                // Frame-rate independent smoothing: at 60 fps the factor is 1 − e^−0.2 ≈ 0.18, so
                // the fill covers about 18% of the remaining gap each frame.
                _shown = Mathf.Lerp(_shown, _target, 1f - Mathf.Exp(-FillSpeed * deltaTime));

                if (_trailWait > 0f)
                {
                    _trailWait -= deltaTime;
                }
                else
                {
                    // After the delay, the trail moves toward the shown fill at a fixed speed. At
                    // 60 fps that is about 0.023 of the bar per frame.
                    _trailValue = Mathf.MoveTowards(_trailValue, _shown, TrailSpeed * deltaTime);
                }

                // The trail is never allowed below the fill. On a rise it jumps up with the fill,
                // so the trail only ever shows behind a drop.
                if (_trailValue < _shown)
                {
                    _trailValue = _shown;
                }

                // Widths are set as percentages of the bar element, so a ratio of 0.25 becomes
                // 25%.
                _fill.style.width = Length.Percent(_shown * 100f);
                _trail.style.width = Length.Percent(_trailValue * 100f);
            }
        }
    }
}
