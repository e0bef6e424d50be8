/*
 * Runs the NPC merchant panel, whose layout is built once in the constructor. Open fills it with
 * one buy row per shop entry of the given NPC, and Close drops the merchant and leaves sell mode.
 * Refresh is called repeatedly with the local player. It closes the window when the player is gone
 * or too far away, and in sell mode it prunes stale picks and totals their price. Bag clicks reach
 * ToggleSelect, which fills the selection map. SellSelected and Buy only forward requests to the
 * local player's PlayerShop component; inventory changes come back from the server.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;

namespace Valberex.Client.UI
{
    /// <summary>NPC merchant window: buy from the NPC's list and sell the player's items.</summary>
    internal sealed class ShopWindow
    {
        private readonly VisualElement _window;
        private readonly Label _title;
        private readonly Label _greeting;
        private readonly ScrollView _list;
        private readonly Button _sellMode;
        private readonly VisualElement _sellBar;
        private readonly Label _sellSummary;
        private readonly Button _sellButton;
        private readonly DragDrop _drag;

        private Npc _npc;
        /// <summary>
        /// Keeping the item id alongside the bag index lets Refresh notice when a selected slot now
        /// holds something else.
        /// </summary>
        private readonly Dictionary<int, int> _selected = new();   // bag index → item id

        /// <summary>
        /// Being open is tied to the merchant reference, not to visibility, so Close clearing _npc
        /// is what ends the session.
        /// </summary>
        public bool IsOpen => _npc != null;
        public Npc Merchant => _npc;
        public bool SellMode { get; private set; }
        /// <summary>
        /// This is the dictionary's live key view, so callers see later selection changes without
        /// asking again.
        /// </summary>
        public System.Collections.Generic.ICollection<int> Selected => _selected.Keys;

        public ShopWindow(VisualElement root, DragDrop drag)
        {
            _drag = drag;
            _window = root.Add(new VisualElement(), "v-panel", "v-window", "v-window--shop");
            _window.userData = new SlotTag { Area = SlotArea.Sell };   // any bag item may be dropped here

            VisualElement header = _window.Add(new VisualElement(), "v-window__header");
            _title = header.Add(new Label(), "v-title", "v-window__title");
            header.Add(new Button(Close) { text = "X" }, "v-window__close");
            _greeting = _window.Add(new Label(), "v-muted", "v-npc__greeting");

            _list = _window.Add(new ScrollView(), "v-shop__scroll");
            _list.horizontalScrollerVisibility = ScrollerVisibility.Hidden;

            VisualElement footer = _window.Add(new VisualElement(), "v-shop__footer");
            _sellMode = footer.Add(new Button(ToggleSellMode) { text = "Satış Modu" }, "v-button", "v-shop__sellmode");
            footer.Add(new Label("ya da eşyayı bu pencereye sürükle"), "v-muted", "v-npc__hint");

            _sellBar = _window.Add(new VisualElement(), "v-shop__sellbar");
            _sellSummary = _sellBar.Add(new Label(), "v-shop__summary");
            _sellBar.Add(new Button(ClearSelection) { text = "Temizle" }, "v-button");
            _sellButton = _sellBar.Add(new Button(SellSelected) { text = "Seçilenleri Sat" }, "v-button", "v-button--primary");
            // The sell bar starts hidden, and SetSellMode is what shows or hides it afterwards.
            UiKit.Show(_sellBar, false);

            _window.pickingMode = PickingMode.Position;
            UiKit.Show(_window, false);
        }

        public void Open(Npc npc)
        {
            _npc = npc;
            _title.text = UiKit.Upper(npc.Definition.DisplayName);
            _greeting.text = npc.Definition.Greeting;

            // Rows are rebuilt on every Open, so reopening for a different NPC shows only that
            // NPC's stock.
            _list.Clear();
            foreach (ShopEntry entry in npc.Definition.Shop)
            {
                // Entries without a resolved item get no row at all.
                if (entry.Item == null) { continue; }
                VisualElement row = _list.Add(new VisualElement(), "v-shop__row");
                // Shop icons sit in the Sell area with index 0 and are registered for hover only;
                // buying goes through the buttons.
                var icon = new ItemSlotView(row, SlotArea.Sell, 0);
                icon.Set(entry.Item, 1);
                _drag.RegisterHover(icon);

                VisualElement text = row.Add(new VisualElement(), "v-shop__text");
                text.Add(new Label(entry.Item.DisplayName), "v-loot__name").AddToClassList(UiKit.RarityClass(entry.Item.Rarity));
                text.Add(new Label(UiKit.Thousands(entry.Price) + " altın"), "v-shop__price");

                // Copying the id into a per-row local makes each button's lambda send that row's
                // item.
                int itemId = entry.Item.Id;
                row.Add(new Button(() => Buy(itemId, 1)) { text = "Al" }, "v-button", "v-shop__buy");
                // Only stackable items (MaxStack above 1) get the ten-at-once button; an item with
                // MaxStack 1 shows a single buy button.
                if (entry.Item.MaxStack > 1)
                {
                    row.Add(new Button(() => Buy(itemId, 10)) { text = "x10" }, "v-button", "v-shop__buy");
                }
            }
            // Resetting the scroll position makes a newly opened list start at its first entry.
            _list.scrollOffset = Vector2.zero;

            UiKit.Show(_window, true);
            _window.BringToFront();
        }

        public void Close()
        {
            _npc = null;
            // Leaving sell mode also clears the selection and hides the sell bar, so the next Open
            // starts in buy mode.
            SetSellMode(false);
            UiKit.Show(_window, false);
        }

        /// <summary>Keeps sell selections honest and walks away when the player does.</summary>
        public void Refresh(PlayerController player)
        {
            if (_npc == null) { return; }
            // This is a plain world-space distance, so a player standing 6.5 units from the
            // merchant closes the window on the next Refresh.
            if (player == null || Vector3.Distance(player.transform.position, _npc.transform.position) > 6f)
            {
                Close(); return;
            }

            // Outside sell mode the selection is already empty, because SetSellMode clears it.
            if (!SellMode) { return; }
            PlayerInventory inventory = player.GetComponent<PlayerInventory>();
            var slots = inventory.ClientSlots;
            // The keys are copied with ToList because removing entries while enumerating the
            // dictionary itself would throw.
            foreach (int index in _selected.Keys.ToList())
            {
                // A pick is dropped when its slot is missing or now holds another id. For example,
                // index 3 selected with id 120 but now holding id 45 is removed.
                if (!slots.TryGetValue(index, out ItemStack stack) || stack.ItemId != _selected[index])
                {
                    _selected.Remove(index);
                }
            }

            long total = 0;
            // After pruning, every remaining index exists in slots, so the indexer here finds a
            // stack for each one.
            foreach (int index in _selected.Keys) { total += SellPrice(slots[index]); }
            _sellSummary.text = _selected.Count == 0 ? "Satmak istediklerini çantada seç." : $"{_selected.Count} eşya  ·  {UiKit.Thousands(total)} altın";
            // Selling stays disabled until at least one item is picked.
            _sellButton.SetEnabled(_selected.Count > 0);
        }

        /// <summary>Bag click, while selling: toggle an item in the sell list.</summary>
        public void ToggleSelect(ItemSlotView view)
        {
            // Clicks are ignored outside sell mode, on empty slots and on slots that are not bag
            // slots.
            if (!SellMode || view.Item == null || !Inventory.IsBagSlot(view.Tag.Index)) { return; }
            // Items with a SellValue of zero or less cannot be picked, and only a local message is
            // shown.
            if (view.Item.SellValue <= 0) { PlayerStats.ShowLocalMessage("Bu eşya satılamaz."); return; }

            // If Remove finds nothing to remove, the slot was not selected yet, so it is added:
            // one click picks it and the next click unpicks it.
            if (!_selected.Remove(view.Tag.Index))
            {
                _selected[view.Tag.Index] = view.Item.Id;
            }
        }

        public static long SellPrice(ItemStack stack)
        {
            // Empty stacks and ids the catalog does not know are worth 0. Otherwise ShopRules
            // works out the price from the item's SellValue and the stack count.
            var item = stack.IsEmpty ? null : ItemCatalog.Instance.Get(stack.ItemId);
            return item == null ? 0 : ShopRules.SellPrice(item.SellValue, stack.Count);
        }

        private void ToggleSellMode() => SetSellMode(!SellMode);

        private void SetSellMode(bool on)
        {
            SellMode = on;
            // Switching mode in either direction starts from an empty selection.
            _selected.Clear();
            _sellMode.text = on ? "Satış Modunu Kapat" : "Satış Modu";
            _sellMode.EnableInClassList("v-button--primary", on);
            UiKit.Show(_sellBar, on);
            // Turning selling on opens the inventory so the bag is there to click.
            if (on) { HudView.OpenInventory(); }
        }

        /// <summary>
        /// The summary text and button state catch up on the next Refresh.
        /// </summary>
        private void ClearSelection() => _selected.Clear();

        private void SellSelected()
        {
            PlayerController local = PlayerController.Local;
            if (local == null || _npc == null || _selected.Count == 0) { return; }
            // The request carries bag indices, not item ids, together with the merchant's
            // definition id.
            local.GetComponent<PlayerShop>().ServerSellMany(_npc.Definition.Id, _selected.Keys.ToArray());
            // The selection is cleared right away, without waiting for the server's answer.
            _selected.Clear();
        }

        private void Buy(int itemId, int count)
        {
            PlayerController local = PlayerController.Local;
            if (local != null && _npc != null)
            {
                // Nothing changes locally here; the bought items appear only through the server's
                // update.
                local.GetComponent<PlayerShop>().ServerBuy(_npc.Definition.Id, itemId, count);
            }
        }
    }
}
