using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Data;

namespace Valberex.Client.UI
{
    /// <summary>Where a slot lives; DragDrop and HudView route by it.</summary>
    public enum SlotArea { Inventory, Hotbar, Trash, Sell, Skill, Loot, Trade, TradePartner, Upgrade }

    /// <summary>A drop zone's identity, kept in the element's userData.</summary>
    public sealed class SlotTag
    {
        public SlotArea Area { get; set; }
        public int Index { get; set; }
    }

    /// <summary>
    /// Tek bir eşya/skill yuvası: simge, adet, artı, bekleme örtüsü, fiyat ve seçim. Kök öğe
    /// kendi etiketini userData'da taşır; sürükle-bırak hedefi onunla bulunur.
    /// </summary>
    internal sealed class ItemSlotView
    {
        private readonly VisualElement _icon;
        private readonly Label _letter;
        private readonly Label _count;
        private readonly Label _plus;
        private readonly VisualElement _cooldown;
        private readonly Label _price;
        private readonly string _caption;
        private string _rarityClass;

        public VisualElement Root { get; }
        public SlotTag Tag { get; }
        public ItemDefinition Item { get; private set; }
        public int Count { get; private set; }
        public int Plus { get; private set; }
        public SkillDefinition Skill { get; private set; }
        /// <summary>A skill slot holds something too, so it can be dragged.</summary>
        public bool IsEmpty => Item == null && Skill == null;

        public ItemSlotView(VisualElement parent, SlotArea area, int index, string label = null, params string[] slotClasses)
        {
            Tag = new SlotTag { Area = area, Index = index };
            _caption = label ?? "";
            Root = parent.Add(new VisualElement { name = $"slot-{area}-{index}", userData = Tag }, "v-slot");
            if (slotClasses != null)
                foreach (var cls in slotClasses) Root.AddToClassList(cls);
            Root.pickingMode = PickingMode.Position;

            _icon = Root.Add(new VisualElement(), "v-slot__icon");
            _letter = Root.Add(new Label(), "v-slot__caption");
            _cooldown = Root.Add(new VisualElement(), "v-slot__cooldown");
            _count = Root.Add(new Label(), "v-slot__count");
            _plus = Root.Add(new Label(), "v-slot__plus");
            _price = Root.Add(new Label(), "v-slot__price");
            // Only the slot itself takes the pointer, so every press and drop names the slot.
            foreach (var child in Root.Children()) UiKit.IgnorePicking(child);
            Set(null, 0);
            SetPrice(null);
        }

        public void Set(ItemStack stack)
        {
            Set(stack.IsEmpty ? null : ItemCatalog.Instance.Get(stack.ItemId), stack.Count);
            if (Item != null) SetPlus(stack.Plus);
        }

        /// <summary>Shows an item (null empties the slot); resets Plus and any skill.</summary>
        public void Set(ItemDefinition item, int count, bool dim = false, bool forSale = false)
        {
            Item = item;
            Skill = null;
            Count = item != null ? count : 0;
            SetPlus(0);
            Draw(item?.Icon, item?.DisplayName, item != null ? UiKit.RarityClass(item.Rarity) : null);
            _count.text = item != null && count != 1 ? count.ToString() : "";
            Root.EnableInClassList("v-slot--dim", dim);
            Root.EnableInClassList("v-slot--sale", forSale);
            SetCooldown(0f);
        }

        public void SetPlus(int plus)
        {
            Plus = plus;
            _plus.text = plus > 0 ? "+" + plus : "";
        }

        /// <summary>Shows a skill; cooldown is the remaining fraction 0..1.</summary>
        public void SetSkill(SkillDefinition skill, bool dim = false, float cooldown = 0f)
        {
            Item = null;
            Count = 0;
            SetPlus(0);
            Skill = skill;
            Draw(skill?.Icon, skill?.DisplayName, null);
            _count.text = "";
            Root.EnableInClassList("v-slot--dim", dim || skill == null);
            Root.EnableInClassList("v-slot--sale", false);
            SetCooldown(skill != null ? cooldown : 0f);
        }

        /// <summary>A price under the slot; null hides it.</summary>
        public void SetPrice(string price)
        {
            _price.text = price ?? "";
            _price.Show(price != null);
        }

        public void SetSelected(bool selected) => Root.EnableInClassList("v-slot--selected", selected);

        private void Draw(Texture2D icon, string name, string rarityClass)
        {
            bool empty = name == null;
            Root.EnableInClassList("v-slot--empty", empty);
            Root.EnableInClassList("v-slot--skill", Skill != null);
            if (_rarityClass != null) Root.RemoveFromClassList(_rarityClass);
            _rarityClass = rarityClass;
            if (rarityClass != null) Root.AddToClassList(rarityClass);

            // Missing art gets a blank placeholder with the name's first letter.
            _icon.style.backgroundImage = icon != null ? new StyleBackground(icon) : new StyleBackground(StyleKeyword.None);
            _icon.EnableInClassList("v-slot__icon--blank", !empty && icon == null);
            _letter.text = empty ? _caption : icon == null && name.Length > 0 ? UiKit.Upper(name.Substring(0, 1)) : "";
        }

        private void SetCooldown(float fraction)
        {
            fraction = Mathf.Clamp01(fraction);
            _cooldown.style.height = Length.Percent(fraction * 100f);
            _cooldown.Show(fraction > 0f);
        }
    }
}
