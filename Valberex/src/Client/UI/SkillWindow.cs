/*
 * Shows the local character's class skills as rows, each with a draggable icon, a detail line and
 * an upgrade button. Rows are built lazily: Refresh calls Build when no rows exist yet or when the
 * player's class differs from the class last built for, and then updates every row from the
 * current level, rank and free points. Refresh does nothing while the window is hidden, so player
 * data is read only while it is shown. Rank-ups are sent through PlayerSkills.ServerUpgrade, and
 * the rows change once the client-side rank changes.
 */
using System.Collections.Generic;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;
using Valberex.Shared;

namespace Valberex.Client.UI
{
    /// <summary>
    /// The character's class skill tree. Skills are ranked up with skill points and
    /// dragged onto the shortcut bar.
    /// </summary>
    internal sealed class SkillWindow
    {
        private readonly VisualElement _window;
        private readonly VisualElement _list;
        private readonly DragDrop _drag;
        private readonly Label _points;
        /// <summary>
        /// Each tuple keeps the widgets that Refresh rewrites next to the definition they show, in
        /// the order the catalog returns them.
        /// </summary>
        private readonly List<(ItemSlotView Icon, Label Text, Button Plus, SkillDefinition Definition)> _rows = new();
        /// <summary>
        /// The class the current rows belong to; comparing it with the player's class triggers a
        /// rebuild after a class change.
        /// </summary>
        private CharacterClass _builtFor;

        public bool IsOpen => UiKit.IsShown(_window);

        public SkillWindow(VisualElement root, DragDrop drag)
        {
            _drag = drag;
            _window = root.Add(new VisualElement(), "v-panel", "v-window", "v-window--skills");

            VisualElement header = _window.Add(new VisualElement(), "v-window__header");
            header.Add(new Label("SKİLLER"), "v-title", "v-window__title");
            header.Add(new Button(() => SetOpen(false)) { text = "X" }, "v-window__close");

            _points = _window.Add(new Label(), "v-skill__points");
            _list = _window.Add(new ScrollView(), "v-skill__list");
            _window.Add(new Label("Kısayol çubuğuna sürükle, 1–8 ile kullan. Her seviye: +%15 güç, +%10 mana."),
                "v-muted", "v-clan__hint");

            _window.pickingMode = PickingMode.Position;
            UiKit.Show(_window, false);
        }

        public void SetOpen(bool open)
        {
            UiKit.Show(_window, open);
            if (open) { _window.BringToFront(); }
        }

        public void Toggle() => SetOpen(!IsOpen);

        public void Refresh(PlayerController player)
        {
            if (!IsOpen || player == null) { return; }
            var identity = player.GetComponent<PlayerIdentity>();
            var skills = player.GetComponent<PlayerSkills>();
            int level = player.GetComponent<PlayerStats>().Level;

            // The empty-rows check makes the first Refresh build, even when the class equals the
            // field's default value.
            if (identity.Class != _builtFor || _rows.Count == 0)
            {
                Build(identity.Class);
            }

            // Free points are read once per Refresh and shared by every row's upgrade check.
            int points = skills.ClientAvailablePoints(level);
            _points.text = $"Skill puanı: {points}";

            foreach ((ItemSlotView icon, Label text, Button plus, SkillDefinition definition) in _rows)
            {
                // A skill is locked below its RequiredLevel. At level 9 with RequiredLevel 10, the
                // row shows the unlock text and the icon gets the locked flag.
                bool unlocked = level >= definition.RequiredLevel;
                int rank = skills.ClientRank(definition.Id);
                icon.SetSkill(definition, !unlocked);
                text.text = unlocked
                    ? $"Sv. {rank}/5  ·  Mana {PlayerSkills.ManaCostAt(definition, rank)}  ·  {definition.Cooldown:0.#} sn"
                    : $"Seviye {definition.RequiredLevel}'de açılır";
                // The plus button is shown only when SkillRankRules.CanUpgrade allows it for this
                // level, required level, rank and point count.
                UiKit.Show(plus, SkillRankRules.CanUpgrade(level, definition.RequiredLevel, rank, points));
            }
        }

        private void Build(CharacterClass characterClass)
        {
            _builtFor = characterClass;
            _list.Clear();
            _rows.Clear();

            foreach (SkillDefinition definition in SkillCatalog.Instance.ForClass(characterClass))
            {
                VisualElement row = _list.Add(new VisualElement(), "v-skill__row");
                // The skill id serves as the slot index, so a drag identifies which skill is being
                // placed.
                var icon = new ItemSlotView(row, SlotArea.Skill, definition.Id);
                _drag.Register(icon);   // drag it to the shortcut bar

                VisualElement text = row.Add(new VisualElement(), "v-skill__text");
                text.Add(new Label(definition.DisplayName), "v-title", "v-skill__name");
                Label detail = text.Add(new Label(), "v-muted");
                UiKit.IgnorePicking(text);

                int id = definition.Id;
                // The id is copied per row for the lambda. The null-conditional means nothing is
                // sent when there is no local player.
                Button plus = row.Add(new Button(() => PlayerController.Local?.GetComponent<PlayerSkills>().ServerUpgrade(id)) { text = "+" },
                    "v-button", "v-skill__plus");
                // The stored label is the detail line, not the name, because only the detail line
                // changes on Refresh.
                _rows.Add((icon, detail, plus, definition));
            }
        }
    }
}
