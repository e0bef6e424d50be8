/*
 * Builds a hidden window with two toggles and a cycling gear button that edit the pet's pickup
 * filter stored in PlayerPet.ClientFilter. Opening the window copies the stored filter into the
 * controls without firing their change callbacks. After that, each toggle change or gear click
 * writes a whole new LootFilter built from both toggle values and a gear mode. The gear mode is
 * never kept in a field; it is read back from PlayerPet.ClientFilter every time it is needed.
 */
using System;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;

namespace Valberex.Client.UI
{
    /// <summary>Perinin "topla" çizelgesi penceresi. Seçimler
    /// PlayerPet.ClientFilter'a yazılır; pencere açılınca onu yansıtır.</summary>
    internal sealed class LootFilterWindow
    {
        /// <summary>Ekipman seçenekleri; düğme bunlar arasında sırayla döner.</summary>
        private static readonly (LootGear Mode, string Label)[] GearChoices =
        {
            (LootGear.Normal, "Ekipman: hepsi"),
            (LootGear.Magic, "Ekipman: büyülü ve üstü"),
            (LootGear.Rare, "Ekipman: sadece nadir"),
            (LootGear.None, "Ekipman: hiçbiri"),
        };
        private readonly VisualElement _window;
        private readonly Toggle _potions;
        private readonly Toggle _materials;
        /// <summary>
        /// The gear button holds no value of its own; its text, set by ShowGear, is the only
        /// visible trace of the chosen mode.
        /// </summary>
        private readonly Button _gear;

        public bool IsOpen => UiKit.IsShown(_window);

        public LootFilterWindow(VisualElement root)
        {
            _window = UiKit.Add(root, new VisualElement(), "v-panel", "v-window", "v-window--filter");

            VisualElement header = UiKit.Add(_window, new VisualElement(), "v-window__header");
            UiKit.Add(header, new Label(Loc.T("TOPLAMA FİLTRESİ")), "v-title", "v-window__title");
            UiKit.Add(header, new Button(() => SetOpen(false)) { text = "X" }, "v-window__close");

            UiKit.Add(_window, new Label(
                Loc.T("Peri sadece seçtiklerini toplar.")), "v-filter__hint");

            _potions = UiKit.Add(_window, new Toggle(Loc.T("İksirler")), "v-autohunt__check");
            _materials = UiKit.Add(_window, new Toggle(Loc.T("Malzemeler, parşömenler, görev eşyaları")),
                "v-autohunt__check");
            // The button gets no text here; ShowGear sets it each time the window opens, which
            // happens before it can first be seen.
            _gear = UiKit.Add(_window, new Button(NextGear), "v-button", "v-filter__gear");

            // Both callbacks ignore the new value, because Save reads both toggles itself and
            // keeps the stored gear mode.
            _potions.RegisterValueChangedCallback(_ => Save());
            _materials.RegisterValueChangedCallback(_ => Save());
            _window.pickingMode = PickingMode.Position;
            UiKit.Show(_window, false);
        }

        public void Toggle() => SetOpen(!IsOpen);

        public void SetOpen(bool open)
        {
            UiKit.Show(_window, open);
            if (!open) return;
            // Öndeki panelden sonra açılan da öne gelsin.
            _window.BringToFront();
            // Pencere PlayerPet.ClientFilter'ı yansıtır.
            LootFilter filter = PlayerPet.ClientFilter;
            // SetValueWithoutNotify keeps this mirroring step from triggering Save and writing the
            // filter straight back.
            _potions.SetValueWithoutNotify(filter.Potions);
            _materials.SetValueWithoutNotify(filter.Materials);
            ShowGear(filter.Gear);
        }

        private void NextGear()
        {
            LootGear current = PlayerPet.ClientFilter.Gear;
            // Worked example: if the stored mode is Rare (index 2), the next index is 3, which is
            // None; from None, (3 + 1) % 4 wraps to 0, which is Normal. A mode missing from the
            // table gives -1, and (-1 + 1) % 4 also lands on Normal.
            int i = Array.FindIndex(GearChoices, c => c.Mode == current);
            LootGear next = GearChoices[(i + 1) % GearChoices.Length].Mode;
            ShowGear(next);
            // The new mode is passed explicitly, because ClientFilter still holds the old one
            // until this Save writes it.
            Save(next);
        }

        private void ShowGear(LootGear gear)
        {
            // Array.Find returns a default tuple when nothing matches, so its null label falls
            // back to the first entry. Labels are kept untranslated and only go through Loc.T
            // here.
            var (_, label) = Array.Find(GearChoices, c => c.Mode == gear);
            _gear.text = Loc.T(label ?? GearChoices[0].Label);
        }

        /// <summary>Geçerli ekipman seçimini koruyarak kaydet.</summary>
        private void Save() => Save(PlayerPet.ClientFilter.Gear);

        /// <summary>
        /// Replaces the stored filter with a fresh LootFilter each time rather than changing the
        /// old one in place.
        /// </summary>
        private void Save(LootGear gear) => PlayerPet.ClientFilter =
            new LootFilter(_potions.value, _materials.value, gear);
    }
}
