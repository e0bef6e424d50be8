/*
 * Builds one tooltip panel up front and refills it on each Show from whatever the slot view holds.
 * An item fills the name (with its plus), a rarity class, a rarity-kind-level line, stat lines
 * that include the upgrade bonus, and a sell price. A skill fills level, mana and cooldown, then a
 * generated description followed by its own text. The panel is placed to the right of the slot and
 * raised to the front. An empty or null view hides it instead.
 */
using System.Collections.Generic;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Data;

namespace Valberex.Client.UI
{
    /// <summary>
    /// Yuvanın üzerine gelince çıkan bilgi kutusu: eşyada ad, nadirlik, değerler ve satış fiyatı;
    /// skill'de seviye, mana, bekleme ve ne yaptığı. En altta HudView'in eylem ipucu.
    /// </summary>
    internal sealed class ItemTooltip
    {
        private readonly VisualElement _panel;
        private readonly Label _name;
        private readonly Label _meta;
        private readonly Label _body;
        private readonly Label _hint;
        /// <summary>
        /// Keeps the rarity class last added to the name label, so the next Show can remove it
        /// before adding another; without this, classes would pile up on the label.
        /// </summary>
        private string _rarityClass;

        public ItemTooltip(VisualElement root)
        {
            _panel = root.Add(new VisualElement(), "v-panel", "v-tooltip");
            _panel.style.position = Position.Absolute;
            _name = _panel.Add(new Label(), "v-title", "v-tooltip__name");
            _meta = _panel.Add(new Label(), "v-muted", "v-tooltip__meta");
            _body = _panel.Add(new Label(), "v-tooltip__body");
            _hint = _panel.Add(new Label(), "v-muted", "v-tooltip__hint");
            // The box never takes the pointer, or it would steal the hover from the slot under it.
            UiKit.IgnorePicking(_panel);
            _panel.Show(false);
        }

        public void Show(ItemSlotView view, string hint)
        {
            // Nothing to describe, so the panel is hidden rather than left showing the previous
            // slot.
            if (view == null || view.IsEmpty) { Hide(); return; }

            // A skill never sets a new class here, so skill names carry no rarity colour.
            if (_rarityClass != null) _name.RemoveFromClassList(_rarityClass);
            _rarityClass = null;
            if (view.Item != null) ShowItem(view.Item, view.Count, view.Plus);
            else ShowSkill(view.Skill);

            _hint.text = hint ?? "";
            _hint.Show(!string.IsNullOrEmpty(hint));

            // Beside the slot; with no layout (zero rects) it simply sits at the corner.
            var slot = view.Root.worldBound;
            // The point is 8 pixels past the slot's right edge, level with its top. It is
            // converted into the panel parent's local space because left and top are read relative
            // to that parent.
            var at = _panel.parent.WorldToLocal(new UnityEngine.Vector2(slot.x + slot.width + 8f, slot.y));
            _panel.style.left = at.x;
            _panel.style.top = at.y;
            _panel.Show(true);
            _panel.BringToFront();
        }

        public void Hide() => _panel.Show(false);

        private void ShowItem(ItemDefinition item, int count, int plus)
        {
            _name.text = plus > 0 ? $"{item.DisplayName} +{plus}" : item.DisplayName;
            _rarityClass = UiKit.RarityClass(item.Rarity);
            _name.AddToClassList(_rarityClass);
            // The level part is added only for equipment that needs more than level 1, so a
            // level-1 sword shows just rarity and kind.
            _meta.text = RarityName(item.Rarity) + "  ·  " + KindName(item.Kind)
                + (item.IsEquipment && item.RequiredLevel > 1 ? $"  ·  Lv.{item.RequiredLevel}" : "");

            var lines = new List<string>();
            if (item.Damage > 0) lines.Add(Stat("Saldırı", item.Damage, plus));
            if (item.Defense > 0) lines.Add(Stat("Savunma", item.Defense, plus));
            if (item.Health > 0) lines.Add(Stat("Can", item.Health, plus));
            if (item.Heal > 0) lines.Add(Loc.F("{0} can yeniler", item.Heal));
            if (!string.IsNullOrEmpty(item.Description)) lines.Add(item.Description);
            // The count is raised to at least 1, so a stack with zero count still shows one
            // piece's price. A result of zero or less shows the unsellable text instead.
            long value = ShopRules.SellPrice(item.SellValue, System.Math.Max(1, count));
            lines.Add(value > 0 ? Loc.F("Satış: {0} altın", UiKit.Thousands(value)) : Loc.T("Satılamaz"));
            _body.text = string.Join("\n", lines);
        }

        private void ShowSkill(SkillDefinition skill)
        {
            _name.text = skill.DisplayName;
            // The cooldown prints with at most one decimal, so 2.5 stays "2.5" and 3.0 shows as
            // "3".
            _meta.text = Loc.F("Lv.{0}  ·  Mana {1}  ·  {2:0.#} sn", skill.RequiredLevel, skill.ManaCost, skill.Cooldown);
            var text = SkillText.Describe(skill);
            // The description goes on a new line after the generated text, or stands alone when
            // that text is empty.
            if (!string.IsNullOrEmpty(skill.Description)) text = string.IsNullOrEmpty(text) ? skill.Description : text + "\n" + skill.Description;
            _body.text = text;
        }

        /// <summary>Base value plus the upgrade bonus, e.g. "Saldırı 40 (+8)".</summary>
        private static string Stat(string name, int value, int plus)
        {
            // The shown number is the total; the bracketed bonus appears only when it is positive.
            int bonus = UpgradeRules.StatBonus(value, plus);
            return Loc.T(name) + " " + (value + bonus) + (bonus > 0 ? $" (+{bonus})" : "");
        }

        /// <summary>
        /// Any rarity other than Magic or Rare gets the ordinary label.
        /// </summary>
        private static string RarityName(ItemRarity rarity) => Loc.T(rarity switch
        {
            ItemRarity.Magic => "Büyülü",
            ItemRarity.Rare => "Nadir",
            _ => "Sıradan",
        });

        /// <summary>
        /// Any kind not listed falls through to the ticket label.
        /// </summary>
        private static string KindName(ItemKind kind) => Loc.T(kind switch
        {
            ItemKind.Material => "Malzeme",
            ItemKind.Potion => "İksir",
            ItemKind.Weapon => "Silah",
            ItemKind.Helmet => "Kask",
            ItemKind.Armor => "Zırh",
            ItemKind.Gloves => "Eldiven",
            ItemKind.Boots => "Çizme",
            ItemKind.Shield => "Kalkan",
            ItemKind.Necklace => "Kolye",
            ItemKind.Earring => "Küpe",
            ItemKind.Ring => "Yüzük",
            ItemKind.Belt => "Kemer",
            ItemKind.Pet => "Evcil hayvan",
            _ => "Bilet",
        });
    }
}
