/*
 * Builds the inventory window once in the constructor: a twelve-slot equipment grid, stat labels
 * with five "+" buttons, a bag grid, a gold label and a trash slot, all hidden at the start.
 * Equipment and bag views share one dictionary keyed by inventory slot index. Each view in that
 * dictionary is registered with the drag handler. Refresh copies the player's inventory and stats
 * components into these views, and DimSlots and SetSellView draw sale markers and prices over
 * them. All three return at once while the window is closed, so what shows after opening depends
 * on a later call.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Network;
using Valberex.Shared;

namespace Valberex.Client.UI
{
    /// <summary>
    /// Oyuncu menüsü: solda takılı parçalar ve stat paneli, altta çanta, footer'da altın ve çöp kutusu.
    /// </summary>
    internal sealed class InventoryWindow
    {
        public const int Columns = 7;

        // Takılı parçalar: üç sütunlu yerleşim, satır satır.
        private static readonly (int index, string name)[] EquipLayout =
        {
            (Inventory.EarringLeftSlot, "Küpe"), (Inventory.HelmetSlot, "Kask"), (Inventory.EarringRightSlot, "Küpe"),
            (Inventory.NecklaceSlot, "Kolye"), (Inventory.ArmorSlot, "Zırh"), (Inventory.GlovesSlot, "Eldiven"),
            (Inventory.WeaponSlot, "Sağ El"), (Inventory.BeltSlot, "Kemer"), (Inventory.OffhandSlot, "Sol El"),
            (Inventory.RingLeftSlot, "Yüzük"), (Inventory.BootsSlot, "Çizme"), (Inventory.RingRightSlot, "Yüzük"),
        };

        private readonly VisualElement _window;
        /// <summary>
        /// Equipment and bag views share this map. Refresh and DimSlots look slots up by these
        /// keys, while SetSellView reads only keys 0 to BagSize-1.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, ItemSlotView> _slots = new();
        private readonly Label _level, _exp, _health, _attack, _defense, _nationalPoints, _gold, _statPoints;
        /// <summary>
        /// Both arrays are indexed by the int value of StatKind, with five entries for values 0
        /// through 4.
        /// </summary>
        private readonly Label[] _statValues = new Label[5];
        private readonly Button[] _statButtons = new Button[5];

        public bool IsOpen => UiKit.IsShown(_window);
        public System.Collections.Generic.IEnumerable<ItemSlotView> Slots => _slots.Values;
        public ItemSlotView Trash { get; }

        public InventoryWindow(VisualElement root, DragDrop drag)
        {
            _window = UiKit.Add(root, new VisualElement(), "v-panel", "v-window", "v-window--inventory");

            // Başlık + kapat düğmesi.
            var header = UiKit.Add(_window, new VisualElement(), "v-window__header");
            UiKit.Add(header, new Label("ENVANTER"), "v-title", "v-window__title");
            UiKit.Add(header, new Button(() => SetOpen(false)) { text = "X" }, "v-window__close");

            var body = UiKit.Add(_window, new VisualElement(), "v-inventory__top");

            // ─── Sol: 12 takılı parça; yanında istatistikler + stat puanları ───
            var left = UiKit.Add(body, new VisualElement(), "v-equipment");
            // Each equipment view is stored under its Inventory slot constant, so Refresh fills it
            // from the same key in ClientSlots.
            foreach (var (index, name) in EquipLayout) _slots[index] = new ItemSlotView(left, SlotArea.Inventory, index, name, "v-item--equip");

            var stats = UiKit.Add(body, new VisualElement(), "v-stats");
            _level         = StatRow(stats, "Seviye");
            _exp           = StatRow(stats, "EXP");
            _health        = StatRow(stats, "Can");
            _attack        = StatRow(stats, "Saldırı");
            _defense       = StatRow(stats, "Savunma");
            _nationalPoints = StatRow(stats, "Ulusal Puan");

            var statHead = UiKit.Add(stats, new VisualElement(), "v-stat", "v-stat--header");
            UiKit.Add(statHead, new Label("STAT"), "v-title", "v-stat__name");
            _statPoints = UiKit.Add(statHead, new Label(), "v-stat__value", "v-stat__points");
            for (int i = 0; i < 5; i++)
            {
                // kind is a new local on each pass, so each "+" button's lambda sends its own stat
                // and not the last one.
                var kind = (StatKind)i;
                var row = UiKit.Add(stats, new VisualElement(), "v-stat");
                UiKit.Add(row, new Label(Valberex.Network.PlayerStats.StatName(kind)), "v-muted", "v-stat__name");
                _statValues[i] = UiKit.Add(row, new Label(), "v-stat__value");
                _statButtons[i] = UiKit.Add(row, new Button(() => AddStat(kind)) { text = "+" }, "v-button", "v-stat__plus");
                _statButtons[i].tooltip = StatHint(kind);
            }

            // ─── Ayırıcı + envanter çantası ───
            UiKit.Add(_window, new VisualElement(), "v-divider");
            var bagGrid = UiKit.Add(_window, new VisualElement(), "v-bag");
            // Bag views use indices 0 to BagSize-1 directly as their keys.
            for (int i = 0; i < Inventory.BagSize; i++) _slots[i] = new ItemSlotView(bagGrid, SlotArea.Inventory, i);

            // ─── Footer: altın + çöp kutusu ───
            var footer = UiKit.Add(_window, new VisualElement(), "v-inventory__footer");
            var gold = UiKit.Add(footer, new VisualElement(), "v-gold");
            UiKit.Add(gold, new VisualElement(), "v-gold__coin");
            _gold = UiKit.Add(gold, new Label(), "v-gold__amount");
            Trash = new ItemSlotView(footer, SlotArea.Trash, 0, "Sil", "v-item--trash");

            foreach (var slot in _slots.Values) drag.Register(slot);
            // Trash is not in _slots, so the loop above does not register it. Here only its root
            // is set to be hit by pointer position.
            Trash.Root.pickingMode = PickingMode.Position;

            _window.pickingMode = PickingMode.Position;    // duvar — pencere arkasını tutar
            UiKit.Show(_window, false);
        }

        public void SetOpen(bool open)
        {
            UiKit.Show(_window, open);
            // BringToFront draws the window above its siblings under the same root.
            if (open) _window.BringToFront();
        }

        public void Toggle() => SetOpen(!IsOpen);

        public void Refresh(PlayerController player)
        {
            if (!IsOpen || player == null) return;
            var inventory = player.GetComponent<PlayerInventory>();
            var stats = player.GetComponent<PlayerStats>();
            foreach (var kv in _slots)
                kv.Value.Set(inventory.ClientSlots.TryGetValue(kv.Key, out var stack) ? stack : ItemStack.Empty);

            _level.text = stats.Level.ToString();
            // At or above LevelRules.MaxLevel the text becomes "MAKS" instead of an Exp /
            // ExpToNext fraction.
            _exp.text = stats.Level >= LevelRules.MaxLevel ? "MAKS" : $"{UiKit.Thousands(stats.Exp)} / {UiKit.Thousands(stats.ExpToNext)}";
            _health.text = $"{player.Health.Current} / {player.Health.Max}";
            // The same DamageBonus is added to both ends. For example, combat damage 10–15 with a
            // bonus of 3 shows "13 – 18".
            _attack.text = $"{player.Combat.MinDamage + stats.DamageBonus} – {player.Combat.MaxDamage + stats.DamageBonus}";
            _defense.text = stats.Defense.ToString();
            _nationalPoints.text = stats.NationalPoints.ToString();
            int pts = stats.StatPointsAvailable;
            _statPoints.text = pts > 0 ? $"{pts} puan" : "";
            for (int i = 0; i < 5; i++)
            {
                _statValues[i].text = stats.Stat((StatKind)i).ToString();
                // With no points left, the label text is empty and all five "+" buttons are
                // hidden.
                UiKit.Show(_statButtons[i], pts > 0);
            }
            _gold.text = UiKit.Thousands(stats.Gold);
        }

        private static void AddStat(StatKind kind)
        {
            var player = PlayerController.Local;
            // The stat index goes as a byte to ServerAddStat on the local player, and nothing
            // happens when there is none. The shown value changes only on a later Refresh.
            if (player != null) player.GetComponent<PlayerStats>().ServerAddStat((byte)kind);
        }

        /// <summary>
        /// Any kind other than the four named ones falls to the last arm, "+8 mana".
        /// </summary>
        private static string StatHint(StatKind kind) => kind switch
        {
            StatKind.Strength => "+1 saldırı",
            StatKind.Vitality => "+10 can",
            StatKind.Dexterity => "2 puan = +1 savunma",
            StatKind.Intelligence => "+%2 skill gücü",
            _                 => "+8 mana",
        };

        /// <summary>Pazara konan parçalar çantada gri görünür.</summary>
        public void DimSlots(int[] slots)
        {
            if (!IsOpen || slots == null || slots.Length == 0) return;
            // Indices with no view in the map, or whose view holds no item, are skipped.
            foreach (int s in slots)
                if (_slots.TryGetValue(s, out var view) && view.Item != null)
                {
                    // Yeniden atama artı değerini sıfırlar — önce saklanıp sonra geri yazılır.
                    int plus = view.Plus;
                    view.Set(view.Item, view.Count, forSale: true);
                    view.SetPlus(plus);
                }
        }

        // ─── Satış görünümü: çanta slotlarında toplam satış fiyatı ve seçim ───
        public void SetSellView(bool on, System.Collections.Generic.ICollection<int> selected)
        {
            if (!IsOpen) return;
            for (int i = 0; i < Inventory.BagSize; i++)
            {
                var view = _slots[i];
                // Casting to long before multiplying keeps large totals exact. For example,
                // 2,000,000 × 2,000 = 4,000,000,000, which is beyond int's range.
                long total = on && view.Item != null ? (long)view.Item.SellValue * view.Count : 0;
                // A null price clears the label when the view is off. An item whose total is 0
                // shows "—".
                view.SetPrice(on && view.Item != null ? (total > 0 ? UiKit.Thousands(total) : "—") : null);
                // Because of the && short-circuit, selected is read only when on is true.
                view.SetSelected(on && selected.Contains(i));
            }
        }

        // ─── Stat satırı: etiket + değer ───
        private static Label StatRow(VisualElement parent, string name)
        {
            // Only the value label is returned, and the name label stays fixed.
            var row = UiKit.Add(parent, new VisualElement(), "v-stat");
            UiKit.Add(row, new Label(name), "v-muted", "v-stat__name");
            return UiKit.Add(row, new Label(), "v-stat__value");
        }
    }
}
