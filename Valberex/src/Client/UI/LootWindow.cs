/*
 * Builds and drives the window that lists one loot box's contents for the local player. The
 * constructor creates a hidden panel, and Open points it at a box. Refresh, called every frame,
 * closes the window once the box is gone or out of reach, and it rebuilds the rows only when the
 * item list has changed. Clicking a row or the take-all button sends a take request through the
 * local player's inventory, and the window never edits the box itself.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Data;
using Valberex.Network;

namespace Valberex.Client.UI
{
    // Oyuncunun açtığı tek bir ganimet sandığının içeriği. Liste değiştiyse yeniden
    // kurulur.
    internal sealed class LootWindow
    {
        private readonly VisualElement _window;
        private readonly Label _owner;
        private readonly VisualElement _list;
        private readonly Label _empty;
        private readonly DragDrop _drag;
        /// <summary>
        /// Holds the slot views for the current rows; they are cleared and refilled along with the
        /// list on each rebuild.
        /// </summary>
        private readonly List<ItemSlotView> _views = new List<ItemSlotView>();
        private LootBox _box;
        /// <summary>
        /// Comma-joined "id x count" text of the last list that was built; Refresh compares against
        /// it to skip rebuilding when nothing changed.
        /// </summary>
        private string _signature;

        /// <summary>
        /// The window counts as open exactly while a box is assigned, and Close clears that box.
        /// </summary>
        public bool IsOpen => _box != null;

        public LootWindow(VisualElement root, DragDrop drag)
        {
            _drag = drag;
            _window = UiKit.Add(root, new VisualElement(), "v-panel", "v-window", "v-window--loot");

            VisualElement header = UiKit.Add(_window, new VisualElement(), "v-window__header");
            UiKit.Add(header, new Label("GANİMET"), "v-title", "v-window__title");
            UiKit.Add(header, new Button(() => Close()) { text = "X" }, "v-window__close");

            _owner = UiKit.Add(_window, new Label(), "v-muted", "v-loot__owner");
            _list = UiKit.Add(_window, new VisualElement(), "v-loot__list");
            _empty = UiKit.Add(_window, new Label("Sandık boş."), "v-muted");
            UiKit.Add(_window, new Button(() => TakeAll()) { text = "Hepsini Al" },
                "v-button", "v-button--primary");
            // Lets the panel receive pointer events; it stays hidden until Open is called.
            _window.pickingMode = PickingMode.Position;
            UiKit.Show(_window, false);
        }

        public void Open(LootBox box)
        {
            _box = box;
            _signature = null; // ilk Refresh doldursun
            UiKit.Show(_window, true);
            _window.BringToFront();
        }

        public void Close()
        {
            _box = null;
            UiKit.Show(_window, false);
        }

        // Her karede kutunun hâlâ var ve menzilde olup olmadığı yoklanır.
        public void Refresh(PlayerController player)
        {
            if (_box == null)
            {
                return;
            }
            // The !_box test uses Unity's destroyed-object check. The window closes for a
            // destroyed or despawned box, for a missing player, or when the distance is over 5.5
            // units.
            if (!_box || !_box.IsSpawned || player == null
                || Vector3.Distance(player.transform.position, _box.transform.position) > 5.5f)
            {
                Close();
                return;
            }

            IReadOnlyList<LootSlot> items = _box.Items;
            // For items (12, 3) and (40, 1) the signature is "12x3,40x1". Any change in id, count
            // or order makes it differ and triggers a rebuild.
            string signature = string.Join(",", items.Select(i => i.ItemId + "x" + i.Count));
            if (signature == _signature)
            {
                return;
            }
            _signature = signature;

            // An empty owner name is shown as a public box.
            _owner.text = string.IsNullOrEmpty(_box.OwnerName) ? "Herkese açık" : "Sahibi: " + _box.OwnerName;
            _list.Clear();
            _views.Clear();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDefinition definition = ItemCatalog.Instance.Get(items[i].ItemId);
                VisualElement row = UiKit.Add(_list, new VisualElement(), "v-loot__row");
                // Stores the loot area and row index on the element, so handlers that read
                // userData can map the row back to its slot.
                row.userData = new SlotTag { Area = SlotArea.Loot, Index = i };
                var slot = new ItemSlotView(row, SlotArea.Loot, i, null, System.Array.Empty<string>());
                slot.Set(definition, items[i].Count, false);
                slot.SetPlus(items[i].Plus);
                _views.Add(slot);
                _drag.RegisterHover(slot);
                Label name = UiKit.Add(row,
                    new Label(definition != null ? definition.DisplayName : "?"), "v-loot__name");
                if (definition != null)
                {
                    name.AddToClassList(UiKit.RarityClass(definition.Rarity));
                }
                name.pickingMode = PickingMode.Ignore;

                // Copies the loop index. Without the copy, the lambda would capture the single
                // shared loop variable, and every row would use its final value.
                int index = i;
                row.pickingMode = PickingMode.Position;
                row.RegisterCallback<ClickEvent>(_ => Take(index));
            }
            UiKit.Show(_empty, items.Count == 0);
        }

        public void Take(int index)
        {
            PlayerController player = PlayerController.Local;
            if (_box != null && player != null)
            {
                // The index is the row's position when the list was built, and it goes to the
                // server call together with the box's network object.
                player.GetComponent<PlayerInventory>().ServerTakeLoot(_box.NetworkObject, index);
            }
        }

        private void TakeAll()
        {
            PlayerController player = PlayerController.Local;
            if (_box != null && player != null)
            {
                player.GetComponent<PlayerInventory>().ServerTakeAllLoot(_box.NetworkObject);
            }
        }
    }
}
