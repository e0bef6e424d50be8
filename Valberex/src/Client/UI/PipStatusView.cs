/*
 * Builds a hidden, non-clickable status card and refreshes it on each Tick. The card shows only
 * while AndroidPip.InPip is true and a player is given. While visible, it reads the player's
 * identity, stats, health and auto-hunt components on every tick and caches none of them.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Data;
using Valberex.Network;

namespace Valberex.Client.UI
{
    /// <summary>Android PiP penceresindeki mini durum kartı. Kendi
    /// oyuncunun canı, seviyesi, EXP'si ve oto av durumu; dokunma kabul etmez.</summary>
    internal sealed class PipStatusView
    {
        private readonly VisualElement _card;
        private readonly Label _name;
        private readonly Label _level;
        private readonly VisualElement _healthFill;
        private readonly Label _health;
        private readonly Label _exp;
        private readonly Label _hunt;

        public PipStatusView(VisualElement root)
        {
            _card = UiKit.Add(root, new VisualElement(), "v-pip");
            // Ignore lets touches pass through the card to whatever is underneath it.
            _card.pickingMode = PickingMode.Ignore;
            _name = UiKit.Add(_card, new Label(), "v-pip__name");
            _level = UiKit.Add(_card, new Label(), "v-pip__line");
            VisualElement bar = UiKit.Add(_card, new VisualElement(), "v-pip__bar");
            // The fill is a child of the bar, so its percent width is relative to the bar.
            _healthFill = UiKit.Add(bar, new VisualElement(), "v-pip__fill");
            _health = UiKit.Add(_card, new Label(), "v-pip__line");
            _exp = UiKit.Add(_card, new Label(), "v-pip__line");
            _hunt = UiKit.Add(_card, new Label(), "v-pip__line");
            UiKit.Show(_card, false);
        }

        public void Tick(PlayerController player)
        {
            // Yalnızca Android PiP kipindeyken ve oyuncu varken görünür.
            bool show = AndroidPip.InPip && player != null;
            UiKit.Show(_card, show);
            if (!show) return;
            // This is done on every visible tick, so the card stays above panels that are brought
            // forward after it appears.
            _card.BringToFront();

            PlayerIdentity identity = player.GetComponent<PlayerIdentity>();
            PlayerStats st = player.GetComponent<PlayerStats>();
            Health hp = player.GetComponent<Health>();
            // AutoHunt may be missing; the hunt line treats a missing component as switched off.
            AutoHunt hunt = player.GetComponent<AutoHunt>();

            _name.text = identity.DisplayName;
            _level.text = Loc.F("Lv {0}", st.Level);
            // Worked example: 45 / 60 gives 0.75, so the fill is 75% wide. When Max is 0 the bar
            // is empty, and the clamp keeps health above Max at a full bar.
            float fraction = hp.Max > 0 ? Mathf.Clamp01((float)hp.Current / hp.Max) : 0f;
            _healthFill.style.width = Length.Percent(fraction * 100f);
            _health.text = $"{hp.Current} / {hp.Max}";
            // Worked example: Exp 250 with ExpToNext 1000 shows "25.0". Mathf.Max(1, ...) keeps an
            // ExpToNext of 0 from causing a division by zero.
            _exp.text = st.Level >= Valberex.Core.LevelRules.MaxLevel ? Loc.T("MAKS")
                : Loc.F("EXP %{0}", (100f * st.Exp / Mathf.Max(1f, st.ExpToNext)).ToString("0.0"));
            _hunt.text = hunt != null && hunt.Enabled ? Loc.T("oto av açık") : Loc.T("oto av kapalı");
        }
    }
}
