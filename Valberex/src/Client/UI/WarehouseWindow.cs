/*
 * Shows the player's storage slots as a grid of slot views while an NPC is bound, with each view
 * registered with the shared DragDrop. Refresh re-reads the client inventory on every call, fills
 * every storage view and counts the occupied slots. It closes the window once the player is gone
 * or more than 6 units from the NPC. FirstFreeStorageSlot is a static helper that scans the same
 * slot range for the lowest index with no entry.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Network;

namespace Valberex.Client.UI
{
    /// <summary>
    /// Sandık. 8 sütun × 5 satır; slot numaraları 200-239.
    /// </summary>
    internal sealed class WarehouseWindow
    {
        public const int Columns = 8;
        private readonly VisualElement _window;
        private readonly Label _count;
        /// <summary>
        /// Keyed by absolute slot index (StorageStart + i), matching the keys of
        /// PlayerInventory.ClientSlots.
        /// </summary>
        private readonly Dictionary<int, ItemSlotView> _slots = new();
        private Npc _npc;
        public bool IsOpen => _npc != null;

        public WarehouseWindow(VisualElement root, DragDrop drag)
        {
            _window = root.Add(new VisualElement(), Css.Panel, Css.Window, Css.WindowWarehouse);
            VisualElement header = _window.Add(new VisualElement(), Css.WindowHeader);
            header.Add(new Label("DEPO"), Css.Title, Css.WindowTitle);
            header.Add(new Button(Close) { text = "X" }, Css.WindowClose);
            _window.Add(new Label("Sürükle-bırak ya da sağ tık: çanta ↔ depo."), Css.Muted, Css.NpcHint);

            VisualElement bag = _window.Add(new VisualElement(), Css.Bag, Css.WarehouseGrid);
            for (int i = 0; i < Inventory.StorageSize; i++)
            {
                var view = new ItemSlotView(bag, SlotArea.Inventory, Inventory.StorageStart + i, null);
                _slots[Inventory.StorageStart + i] = view;
                // Registering each view lets the shared DragDrop handle drags from and onto these
                // storage views.
                drag.Register(view);
            }
            _count = _window.Add(new Label(), Css.Muted, Css.WarehouseCount);

            _window.pickingMode = PickingMode.Position;
            UiKit.Show(_window, false);
        }

        public void Open(Npc npc) { _npc = npc; UiKit.Show(_window, true); _window.BringToFront(); }
        public void Close() { _npc = null; UiKit.Show(_window, false); }

        public void Refresh(PlayerController player)
        {
            if (_npc == null) return;
            if (player == null || Vector3.Distance(player.transform.position, _npc.transform.position) > 6f)
            { Close(); return; }

            IReadOnlyDictionary<int, ItemStack> slots = player.GetComponent<PlayerInventory>().ClientSlots;
            int used = 0;
            foreach (var pair in _slots)
            {
                bool has = slots.TryGetValue(pair.Key, out ItemStack stack);
                pair.Value.Set(has ? stack : ItemStack.Empty);
                // A slot counts as used whenever it has an entry in ClientSlots, whatever its
                // stack size.
                if (has) used++;
            }
            _count.text = $"{used} / {Inventory.StorageSize}";
        }

        /// <summary>Art arda sıranın ilk boş depo slotu (yoksa -1).</summary>
        public static int FirstFreeStorageSlot(PlayerInventory inventory)
        {
            // Returns the absolute index, not the offset. For example, when the first three
            // storage slots are occupied and the fourth is not, it returns StorageStart + 3; when
            // every slot is taken it returns -1.
            for (int i = 0; i < Inventory.StorageSize; i++)
                if (!inventory.ClientSlots.ContainsKey(Inventory.StorageStart + i)) return Inventory.StorageStart + i;
            return -1;
        }
    }
}
