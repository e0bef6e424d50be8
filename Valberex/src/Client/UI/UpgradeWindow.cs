/*
 * Builds a panel where the local player picks an equipment stack from their bag and asks an NPC to
 * upgrade it, then shows the server's verdict. Open binds the NPC, and Select records a bag slot
 * and its item id. Refresh is called repeatedly: it re-reads the client inventory and redraws the
 * target, chance, gold and material lines, and it enables or disables the button. Upgrade sends
 * the NPC id and slot to PlayerUpgrade.ServerUpgrade, and the PlayerUpgrade.ClientResult event
 * feeds OnResult, which shows a timed banner. The window closes itself once the player is missing
 * or farther than 6 units from the NPC.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;

namespace Valberex.Client.UI
{
    /// <summary>Silah Ustası. Çanta'dan bir ekipmana tıklayıp "Yükselt".</summary>
    internal sealed class UpgradeWindow
    {
        private readonly VisualElement _window;
        private readonly ItemSlotView _target;
        private readonly Label _name, _chance, _cost, _materials, _warning, _result;
        private readonly Button _upgrade;
        private Npc _npc;
        /// <summary>
        /// _slot is -1 while nothing is selected. _itemId is kept so that a slot whose contents
        /// changed to a different item is dropped rather than upgraded.
        /// </summary>
        private int _slot = -1, _itemId;
        /// <summary>
        /// Holds the Time.time until which the result banner stays visible; Refresh compares the
        /// clock against it on every call.
        /// </summary>
        private float _resultUntil;

        public bool IsOpen => _npc != null;

        public UpgradeWindow(VisualElement root)
        {
            _window = root.Add(new VisualElement(), Css.Panel, Css.Window, Css.WindowUpgrade);
            VisualElement header = _window.Add(new VisualElement(), Css.WindowHeader);
            header.Add(new Label("YÜKSELTME"), Css.Title, Css.WindowTitle);
            header.Add(new Button(Close) { text = "X" }, Css.WindowClose);
            _window.Add(new Label("Çantandan yükseltmek istediğin ekipmana tıkla."), Css.Muted, Css.NpcHint);

            VisualElement body = _window.Add(new VisualElement(), Css.UpgradeBody);
            _target = new ItemSlotView(body, SlotArea.Upgrade, 0, "?", Css.ItemEquip);
            VisualElement info = body.Add(new VisualElement(), Css.UpgradeInfo);
            _name = info.Add(new Label(), Css.LootName);
            _chance = info.Add(new Label(), Css.UpgradeLine);
            _cost = info.Add(new Label(), Css.UpgradeLine);
            _materials = info.Add(new Label(), Css.UpgradeLine);
            _warning = _window.Add(new Label(), Css.UpgradeWarning);
            _result = _window.Add(new Label(), Css.UpgradeResult);
            _upgrade = _window.Add(new Button(Upgrade) { text = "Yükselt" }, Css.Button, Css.ButtonPrimary, Css.UpgradeButton);

            _window.pickingMode = PickingMode.Position;
            UiKit.Show(_window, false);

            // Results arrive through this static event. OnResult only updates the banner and the
            // selection, and the next Refresh redraws from those.
            PlayerUpgrade.ClientResult += OnResult;
        }

        /// <summary>
        /// Opening clears any earlier selection, so a slot chosen on a previous visit is not shown.
        /// </summary>
        public void Open(Npc npc) { _npc = npc; _slot = -1; UiKit.Show(_window, true); _window.BringToFront(); }
        public void Close() { _npc = null; _slot = -1; UiKit.Show(_window, false); }

        /// <summary>Çanta'daki bir slot seçildiğinde çağrılır.</summary>
        public void Select(ItemSlotView view)
        {
            // Only bag slots are accepted; clicks on empty views or on non-bag slots are ignored
            // without a message.
            if (view.Item == null || !Inventory.IsBagSlot(view.Tag.Index)) return;
            if (!view.Item.IsEquipment)
            {
                PlayerStats.ShowLocalMessage("Sadece ekipman yükseltilebilir.");
                return;
            }
            _slot = view.Tag.Index;
            _itemId = view.Item.Id;
        }

        public void Refresh(PlayerController player)
        {
            if (_npc == null) return;
            if (player == null || Vector3.Distance(player.transform.position, _npc.transform.position) > 6f)
            { Close(); return; }

            PlayerInventory inventory = player.GetComponent<PlayerInventory>();
            // The selection survives only while the slot still holds the same item id. For
            // example, if slot 12 held item 40 when selected and that stack then moves away,
            // target becomes empty and _slot is reset.
            ItemStack target = _slot >= 0 && inventory.ClientSlots.TryGetValue(_slot, out ItemStack s) && s.ItemId == _itemId ? s : ItemStack.Empty;
            if (target.IsEmpty) _slot = -1;

            _target.Set(target);
            UiKit.Show(_result, Time.time < _resultUntil);

            ItemDefinition definition = target.IsEmpty ? null : ItemCatalog.Instance.Get(target.ItemId);
            if (definition == null)
            {
                _name.text = "Eşya seçilmedi";
                _chance.text = _cost.text = _materials.text = _warning.text = "";
                _upgrade.SetEnabled(false);
                return;
            }

            int plus = target.Plus;
            // Once CanUpgrade fails at the current plus, the window shows the maximum level
            // instead of costs and materials.
            bool canGo = UpgradeRules.CanUpgrade(plus);
            _name.text = plus > 0 ? $"+{plus} {definition.DisplayName}" : definition.DisplayName;

            if (!canGo)
            {
                _chance.text = $"En yüksek seviye (+{UpgradeRules.MaxPlus})";
                _cost.text = _materials.text = _warning.text = "";
                _upgrade.SetEnabled(false);
                return;
            }

            int scrolls = Count(inventory, 130);
            int crystals = Count(inventory, 3);
            bool needsCrystal = UpgradeRules.NeedsCrystal(plus);
            // The gold cost depends on the current plus and the item's sell value, and it is
            // compared against the gold held in PlayerStats.
            long gold = UpgradeRules.GoldCost(plus, definition.SellValue);
            long have = player.GetComponent<PlayerStats>().Gold;

            // SuccessChance is a fraction and is shown as a whole percent, so 0.75 appears as %75.
            _chance.text = $"+{plus} → +{plus + 1}   Başarı: %{UpgradeRules.SuccessChance(plus) * 100f:0}";
            _cost.text = $"Altın: {UiKit.Thousands(gold)}" + (have < gold ? "  (yetersiz)" : "");
            _materials.text = $"Parşömen: {scrolls}/1" + (needsCrystal ? $"   Ruh Kristali: {crystals}/1" : "");
            _warning.text = UpgradeRules.BurnsOnFailure(plus) ? "Dikkat: başarısız olursa eşya YANAR!" : "Başarısız olursa eşya korunur.";
            _warning.EnableInClassList("v-upgrade__warning--risk", UpgradeRules.BurnsOnFailure(plus));
            // The button is enabled only with at least one of the first material, one of the
            // second when NeedsCrystal holds, and enough gold. These checks only gate the button;
            // the request itself goes through ServerUpgrade.
            _upgrade.SetEnabled(scrolls >= 1 && (!needsCrystal || crystals >= 1) && have >= gold);
        }

        /// <summary>
        /// Sums stack counts for one item id across bag slots only, so the same item held in
        /// storage or other slots is not counted.
        /// </summary>
        private static int Count(PlayerInventory inventory, int itemId)
        {
            int total = 0;
            foreach (var pair in inventory.ClientSlots)
                if (Inventory.IsBagSlot(pair.Key) && pair.Value.ItemId == itemId) total += pair.Value.Count;
            return total;
        }

        private void Upgrade()
        {
            PlayerController player = PlayerController.Local;
            // Nothing is sent without a bound NPC and a selected slot.
            if (player == null || _npc == null || _slot < 0) return;
            player.GetComponent<PlayerUpgrade>().ServerUpgrade(_npc.Definition.Id, _slot);
        }

        private void OnResult(bool success, bool burned, int plus)
        {
            _result.text = success ? $"BAŞARILI! +{plus}" : burned ? "EŞYA YANDI!" : "BAŞARISIZ";
            _result.EnableInClassList("v-upgrade__result--good", success);
            _resultUntil = Time.time + 2.5f;
            // A burned item is gone, so the selection is dropped. After a success or a plain
            // failure the slot stays selected, and Refresh shows its current plus.
            if (burned) _slot = -1;
        }
    }
}
