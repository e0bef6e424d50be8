/*
 * Builds the character window and fills it from the local player's components on each Refresh call
 * while it is open. The five stat rows are indexed 0 to 4 and cast to StatKind, and each row has a
 * value label, an effect hint and a plus button that asks the server to spend a point. The hints
 * depend only on the character class, so they are rebuilt only when the class differs from the one
 * cached in _effectsFor.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Data;
using Valberex.Network;
using Valberex.Shared;

namespace Valberex.Client.UI
{
    /// <summary>
    /// The character window: level, health and mana, the derived numbers, and the five stats with
    /// their free points to spend.
    /// </summary>
    internal sealed class StatsWindow
    {
        public bool IsOpen => UiKit.IsShown(_window);

        readonly VisualElement _window;
        readonly Label _name;
        readonly Label _level;
        readonly Label _exp;
        readonly Label _health;
        readonly Label _mana;
        readonly Label _attack;
        readonly Label _defense;
        readonly Label _nationalPoints;
        readonly Label _statPoints;
        /// <summary>
        /// These three arrays are parallel and indexed by (int)StatKind, so they hold the same five
        /// rows.
        /// </summary>
        readonly Label[] _statEffects = new Label[5];
        readonly Label[] _statValues = new Label[5];
        readonly Button[] _statButtons = new Button[5];
        /// <summary>
        /// Nullable so that the first Refresh always fills in the hints.
        /// </summary>
        CharacterClass? _effectsFor;

        public StatsWindow(VisualElement root)
        {
            _window = UiKit.Add(root, new VisualElement(), "v-panel", "v-window", "v-window--stats");
            var header = UiKit.Add(_window, new VisualElement(), "v-window__header");
            UiKit.Add(header, new Label(Loc.T("KARAKTER")), "v-title", "v-window__title");
            UiKit.Add(header, new Button(() => SetOpen(false)) { text = "X" }, "v-window__close");

            _name = UiKit.Add(_window, new Label(), "v-stats__name");
            var rows = UiKit.Add(_window, new VisualElement(), "v-stats");
            _level = StatRow(rows, Loc.T("Seviye"));
            _exp = StatRow(rows, "EXP");
            _health = StatRow(rows, Loc.T("Can"));
            _mana = StatRow(rows, "Mana");
            _attack = StatRow(rows, Loc.T("Saldırı"));
            _defense = StatRow(rows, Loc.T("Savunma"));
            _nationalPoints = StatRow(rows, Loc.T("Ulusal Puan"));

            var head = UiKit.Add(rows, new VisualElement(), "v-stat", "v-stat--header");
            UiKit.Add(head, new Label(Loc.T("STAT")), "v-title", "v-stat__name");
            _statPoints = UiKit.Add(head, new Label(), "v-stat__value", "v-stat__points");

            for (int i = 0; i < 5; i++)
            {
                // The kind is declared inside the loop, so each plus button's lambda captures its
                // own stat.
                var kind = (StatKind)i;
                var row = UiKit.Add(rows, new VisualElement(), "v-stat");
                var text = UiKit.Add(row, new VisualElement(), "v-stat__text");
                UiKit.Add(text, new Label(Loc.T(PlayerStats.StatName(kind))), "v-muted", "v-stat__name");
                _statEffects[i] = UiKit.Add(text, new Label(), "v-stat__effect");
                _statValues[i] = UiKit.Add(row, new Label(), "v-stat__value");
                _statButtons[i] = UiKit.Add(row, new Button(() => AddStat(kind)) { text = "+" },
                    "v-button", "v-stat__plus");
            }

            _window.pickingMode = PickingMode.Position;
            UiKit.Show(_window, false);
        }

        public void SetOpen(bool open)
        {
            UiKit.Show(_window, open);
            if (open) _window.BringToFront();
        }

        public void Toggle() => SetOpen(!IsOpen);

        public void Refresh(PlayerController player)
        {
            if (!IsOpen || player == null) return;
            var stats = player.GetComponent<PlayerStats>();
            var identity = player.GetComponent<PlayerIdentity>();

            _name.text = identity.DisplayName + "  ·  " + UiKit.ClassName(identity.Class);
            _level.text = stats.Level.ToString();
            // At the maximum level the progress numbers are replaced by a single max label.
            _exp.text = stats.Level >= Valberex.Core.LevelRules.MaxLevel ? Loc.T("MAKS")
                : UiKit.Thousands(stats.Exp) + " / " + UiKit.Thousands(stats.ExpToNext);
            _health.text = $"{player.Health.Current} / {player.Health.Max}";
            _mana.text = $"{stats.Mana} / {stats.MaxMana}";
            // Shows the weapon damage range shifted by the stat damage bonus. For example, 10 to
            // 14 with a bonus of 5 reads "15 – 19", followed by the attack power.
            _attack.text = $"{player.Combat.MinDamage + stats.DamageBonus} – {player.Combat.MaxDamage + stats.DamageBonus}  "
                + Loc.F("(güç {0})", stats.AttackPower);
            _defense.text = stats.Defense.ToString();
            _nationalPoints.text = stats.NationalPoints.ToString();

            int available = stats.StatPointsAvailable;
            // With no free points the counter is blank, and the plus buttons below are hidden.
            _statPoints.text = available > 0 ? Loc.F("{0} puan", available) : "";
            if (_effectsFor != identity.Class)
            {
                _effectsFor = identity.Class;
                for (int i = 0; i < 5; i++)
                {
                    var kind = (StatKind)i;
                    _statEffects[i].text = StatHint(kind, identity.Class);
                    // Highlights the class's primary stat row by toggling a style class.
                    _statEffects[i].EnableInClassList("v-stat__effect--main", kind == ClassRules.PrimaryStat(identity.Class));
                }
            }

            for (int i = 0; i < 5; i++)
            {
                _statValues[i].text = stats.Stat((StatKind)i).ToString();
                UiKit.Show(_statButtons[i], available > 0);
            }
        }

        /// <summary>
        /// Sends the stat as a byte to the server and does nothing when there is no local player.
        /// </summary>
        static void AddStat(StatKind kind)
        {
            var player = PlayerController.Local;
            if (player != null) player.GetComponent<PlayerStats>().ServerAddStat((byte)kind);
        }

        /// <summary>
        /// Builds the hint text shown under a stat. For the class's primary stat, the attack and
        /// skill power line goes first, and Dexterity and Intelligence append their own effect to
        /// it. A non-primary Strength says it gives no benefit. Vitality's hint never includes the
        /// primary line. The final arm covers every kind not listed.
        /// </summary>
        static string StatHint(StatKind kind, CharacterClass characterClass)
        {
            string main = kind == ClassRules.PrimaryStat(characterClass)
                ? Loc.F("+{0} saldırı, +%{1:0.0} skill gücü (ana stat)", ClassRules.AttackPerPrimaryPoint, 0.3f) : null;
            return kind switch
            {
                StatKind.Strength => main ?? Loc.T("Bu sınıfa saldırı / skill gücü vermez"),
                StatKind.Vitality => Loc.F("+{0} maks can", 15),
                StatKind.Dexterity => main == null ? Loc.T("2 puan = +1 savunma") : main + Loc.T(" · 2 puan = +1 savunma"),
                StatKind.Intelligence => main == null ? Loc.F("+%{0:0} iyileştirme gücü", 2f)
                    : main + " · " + Loc.F("+%{0:0} iyileştirme gücü", 2f),
                _ => Loc.F("+{0} maks mana", 10),
            };
        }

        /// <summary>
        /// Adds a name and value row and returns the value label, which Refresh writes into.
        /// </summary>
        static Label StatRow(VisualElement parent, string name)
        {
            var row = UiKit.Add(parent, new VisualElement(), "v-stat");
            UiKit.Add(row, new Label(name), "v-muted", "v-stat__name");
            return UiKit.Add(row, new Label(), "v-stat__value");
        }
    }
}
