using System.Globalization;
using UnityEngine.UIElements;
using Valberex.Data;
using Valberex.Shared;

namespace Valberex.Client.UI
{
    /// <summary>Arayüzü kuran küçük yardımcılar: sınıflı ekleme, göster/gizle, tıklanmazlık ve metin biçimleri.</summary>
    internal static class UiKit
    {
        /// <summary>Adds the child with the given USS classes and returns it, so a build reads as one line.</summary>
        public static T Add<T>(this VisualElement parent, T child, params string[] classes) where T : VisualElement
        {
            if (classes != null)
                foreach (var cls in classes) child.AddToClassList(cls);
            parent.Add(child);
            return child;
        }

        /// <summary>
        /// Shows or hides through the inline display, so <see cref="IsShown"/> reads the new state
        /// at once (the resolved style only follows on the next layout pass).
        /// </summary>
        public static void Show(this VisualElement element, bool visible) =>
            element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;

        public static bool IsShown(this VisualElement element) =>
            element.style.display.value != DisplayStyle.None;

        /// <summary>Switches picking off for the element and everything under it.</summary>
        public static void IgnorePicking(VisualElement element)
        {
            element.pickingMode = PickingMode.Ignore;
            foreach (var child in element.Children()) IgnorePicking(child);
        }

        /// <summary>Upper case in the display language's culture ("i" → "İ" in Turkish).</summary>
        public static string Upper(string text) => text?.ToUpper(Loc.Culture(Loc.Current));

        /// <summary>12.345.678 in Turkish, 12,345,678 in English.</summary>
        public static string Thousands(long value) => value.ToString("#,0", Loc.Culture(Loc.Current));

        public static string RarityClass(ItemRarity rarity) => rarity switch
        {
            ItemRarity.Magic => "v-rarity--magic",
            ItemRarity.Rare => "v-rarity--rare",
            _ => "v-rarity--normal",
        };

        public static string ClassName(CharacterClass characterClass) => Loc.T(characterClass switch
        {
            CharacterClass.Warrior => "Savaşçı",
            CharacterClass.Rogue => "Suikastçı",
            CharacterClass.Mage => "Büyücü",
            CharacterClass.Priest => "Rahip",
            _ => "?",
        });
    }

    /// <summary>USS class names shared by the windows; the window ids start with "v-window--" as WindowDrag expects.</summary>
    internal static class Css
    {
        public const string Panel = "v-panel";
        public const string Window = "v-window";
        public const string WindowHeader = "v-window__header";
        public const string WindowTitle = "v-window__title";
        public const string WindowClose = "v-window__close";
        public const string WindowUpgrade = "v-window--upgrade";
        public const string WindowWarehouse = "v-window--warehouse";
        public const string WindowWaystone = "v-window--waystone";
        public const string WindowMap = "v-window--map";
        public const string Title = "v-title";
        public const string Muted = "v-muted";
        public const string NpcHint = "v-npc__hint";
        public const string Button = "v-button";
        public const string ButtonPrimary = "v-button--primary";
        public const string ItemEquip = "v-item--equip";
        public const string LootName = "v-loot__name";
        public const string Bag = "v-bag";
        public const string MapDot = "v-map__dot";
        public const string MapDotLarge = "v-map__dot--large";
        public const string UpgradeBody = "v-upgrade__body";
        public const string UpgradeInfo = "v-upgrade__info";
        public const string UpgradeLine = "v-upgrade__line";
        public const string UpgradeWarning = "v-upgrade__warning";
        public const string UpgradeResult = "v-upgrade__result";
        public const string UpgradeButton = "v-upgrade__button";
        public const string WarehouseGrid = "v-warehouse__grid";
        public const string WarehouseCount = "v-warehouse__count";
        public const string WaystoneList = "v-waystone__list";
        public const string WaystoneRow = "v-waystone__row";
        public const string WorldMap = "v-worldmap";
        public const string WorldMapMarkers = "v-worldmap__markers";
        public const string WorldMapLabel = "v-worldmap__label";
    }
}
