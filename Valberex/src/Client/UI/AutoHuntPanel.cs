/*
 * Builds the auto-hunt control panel under a given root and links its controls to the local
 * player's AutoHunt component. Every button and toggle acts through With, which does nothing when
 * there is no local player or it has no AutoHunt. Refresh reads state from the player passed in,
 * which can differ from PlayerController.Local. It hides the panel when that player has no
 * AutoHunt and otherwise copies the state onto the controls. Because Refresh writes the toggles
 * with SetValueWithoutNotify, showing state never fires the callbacks that would write it back.
 */
using UnityEngine.UIElements;
using Valberex.Client;

namespace Valberex.Client.UI
{
    /// <summary>
    /// Oto av paneli: başlat/durdur, alan yarıçapı, skill ve iksir seçenekleri.
    /// </summary>
    internal sealed class AutoHuntPanel
    {
        public VisualElement Root { get; }
        private readonly Button _toggle;
        /// <summary>
        /// One button for each entry in AutoHunt.Radii, in the same order, so the button index
        /// equals the RadiusIndex it sets.
        /// </summary>
        private readonly Button[] _radii = new Button[AutoHunt.Radii.Length];
        private readonly Toggle _skills, _potions;

        public AutoHuntPanel(VisualElement root)
        {
            Root = UiKit.Add(root, new VisualElement(), "v-panel", "v-autohunt");
            var head = UiKit.Add(Root, new VisualElement(), "v-autohunt__header");
            UiKit.Add(head, new Label("OTO AV"), "v-title", "v-autohunt__title");
            _toggle = UiKit.Add(head, new Button(Toggle) { text = "Başlat" }, "v-button", "v-autohunt__toggle");

            var radiusRow = UiKit.Add(Root, new VisualElement(), "v-autohunt__row");
            UiKit.Add(radiusRow, new Label("Alan"), "v-muted", "v-autohunt__label");
            for (int i = 0; i < _radii.Length; i++)
            {
                // A for loop shares one variable across all iterations. Without this copy, every
                // lambda would see the final value, _radii.Length.
                int index = i;
                _radii[i] = UiKit.Add(radiusRow, new Button(() => With(h => h.RadiusIndex = index))
                    { text = string.Format("{0:0}m", AutoHunt.Radii[i]) }, "v-button", "v-autohunt__radius");
            }

            _skills = UiKit.Add(Root, new Toggle("Skill kullan"), "v-autohunt__check");
            _potions = UiKit.Add(Root, new Toggle("İksir iç (%40 can)"), "v-autohunt__check");
            _skills.RegisterValueChangedCallback(e => With(h => h.UseSkills = e.newValue));
            _potions.RegisterValueChangedCallback(e => With(h => h.UsePotions = e.newValue));
            // Lets the panel take pointer events over its area.
            Root.pickingMode = PickingMode.Position;
        }

        public void Refresh(PlayerController player)
        {
            AutoHunt hunt = player != null && player.TryGetComponent(out AutoHunt found) ? found : null;
            UiKit.Show(Root, hunt != null);
            if (hunt == null) return;
            _toggle.text = hunt.Enabled ? "Durdur" : "Başlat";
            // Exactly one of the danger or primary classes is on at a time, depending on whether
            // hunting is running.
            _toggle.EnableInClassList("v-button--danger", hunt.Enabled);
            _toggle.EnableInClassList("v-button--primary", !hunt.Enabled);
            for (int i = 0; i < _radii.Length; i++)
                _radii[i].EnableInClassList("v-autohunt__radius--on", i == hunt.RadiusIndex);
            _skills.SetValueWithoutNotify(hunt.UseSkills);
            _potions.SetValueWithoutNotify(hunt.UsePotions);
        }

        private static void Toggle() => With(h => h.SetEnabled(!h.Enabled));

        /// <summary>Yerel oyuncunun oto av bileşeni varsa eylemi ona uygular.</summary>
        private static void With(System.Action<AutoHunt> action)
        {
            var player = PlayerController.Local;
            if (player != null && player.TryGetComponent(out AutoHunt hunt)) action(hunt);
        }
    }
}
