/*
 * Draws the weapon tree once, in the constructor. Leaves are stacked in rows, each parent is
 * centred on its children, and every node becomes an absolutely positioned box that can be
 * clicked. Refresh reads the local player's weapon slot to find the held node and its chain of
 * ancestors. It then recolours the boxes and asks the canvas to repaint, so DrawLines redraws the
 * connecting curves in the matching colours. It also fills in the mastery percentages, the weapon
 * EXP bar and one evolve button per next node. Refresh runs on opening, on selection, on mastery
 * changes and on changes to the bound inventory, and returns at once while the window is hidden.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;

namespace Valberex.Client.UI
{
    /// <summary>Silah ağacı penceresi: düğümleri ve bağlantıları çizer, eldeki silahın
    /// durumunu, ustalıkları ve evrim seçeneklerini gösterir.</summary>
    internal sealed class WeaponWindow
    {
        /// <summary>
        /// Each tier is one column. The 215 step minus the 190 box width leaves 25 pixels for the
        /// curves, and the 50 row step minus the 44 box height leaves a 6 pixel gap between rows.
        /// </summary>
        private const float ColumnWidth = 215f;
        private const float BoxWidth = 190f;
        private const float BoxHeight = 44f;
        private const float RowHeight = 50f;
        private const float Margin = 10f;

        /// <summary>
        /// Colours of the node states, in the order State checks them: held weapon, its ancestors,
        /// its direct next choices, and everything else. DrawLines also compares against Locked to
        /// pick a darker line colour.
        /// </summary>
        private static readonly Color Held = new Color(1f, 0.82f, 0.35f);
        private static readonly Color Path = new Color(0.45f, 0.85f, 0.45f);
        private static readonly Color Reachable = new Color(1f, 0.6f, 0.2f);
        private static readonly Color Locked = new Color(0.35f, 0.37f, 0.42f);

        private readonly VisualElement _window;
        private readonly Label _weapon;
        private readonly Label _weaponExp;
        private readonly ProgressBar _weaponBar;
        private readonly Label _masteries;
        private readonly VisualElement _canvas;
        private readonly Label _details;
        private readonly VisualElement _choices;

        /// <summary>
        /// Top-left corner of each node's box, keyed by item id. Layout fills it once and nothing
        /// clears it afterwards.
        /// </summary>
        private readonly Dictionary<int, Vector2> _positions = new Dictionary<int, Vector2>();
        private readonly Dictionary<int, VisualElement> _boxes = new Dictionary<int, VisualElement>();
        /// <summary>
        /// Refresh replaces this set with the ancestors of the held weapon. The held node itself is
        /// not in it.
        /// </summary>
        private HashSet<int> _path = new HashSet<int>();

        private PlayerInventory? _boundInventory;
        /// <summary>
        /// _held is 0 when the weapon slot holds no tree weapon. _selected stays 0 until a box is
        /// clicked.
        /// </summary>
        private int _held;
        private int _selected;

        public bool IsOpen => UiKit.IsShown(_window);

        public WeaponWindow(VisualElement root)
        {
            _window = UiKit.Add(root, new VisualElement(), "v-panel", "v-window", "v-window--filter");
            _window.style.width = 900;
            _window.style.maxHeight = new Length(92, LengthUnit.Percent);

            VisualElement header = UiKit.Add(_window, new VisualElement(), "v-window__header");
            UiKit.Add(header, new Label(Loc.T("SİLAH AĞACI (DEMO)")), "v-title", "v-window__title");
            UiKit.Add(header, new Button(() => SetOpen(false)) { text = "X" }, "v-window__close");

            _weapon = UiKit.Add(_window, new Label(), "v-filter__hint");
            _weaponExp = UiKit.Add(_window, new Label(), "v-filter__hint");
            _weaponBar = UiKit.Add(_window, new ProgressBar { lowValue = 0f, highValue = 100f });
            _masteries = UiKit.Add(_window, new Label(), "v-filter__hint");
            _masteries.style.whiteSpace = WhiteSpace.Normal;

            VisualElement scroll = UiKit.Add(_window, new ScrollView(ScrollViewMode.VerticalAndHorizontal));
            scroll.style.height = 330f;
            scroll.style.backgroundColor = new Color(0.07f, 0.08f, 0.1f, 0.9f);
            _canvas = new VisualElement();
            scroll.Add(_canvas);
            // The curves are the canvas's own content, so its child boxes are drawn over the ends
            // of each curve.
            _canvas.generateVisualContent += DrawLines;
            // Layout needs _canvas to exist, since it sizes the canvas and adds the boxes to it.
            Layout();

            _details = UiKit.Add(_window, new Label(Loc.T("Bir silaha tıkla: ayrıntısı burada görünür.")), "v-filter__hint");
            _details.style.whiteSpace = WhiteSpace.Normal;
            _choices = UiKit.Add(_window, new VisualElement());

            _window.pickingMode = PickingMode.Position;
            // Refresh returns early while the window is hidden, so mastery changes cost nothing
            // then.
            PlayerStats.ClientMasteriesChanged += Refresh;
            UiKit.Show(_window, false);
        }

        public void Toggle() => SetOpen(!IsOpen);

        public void SetOpen(bool open)
        {
            // Show must run before Refresh, because Refresh checks IsOpen and would otherwise do
            // nothing.
            UiKit.Show(_window, open);
            if (!open) return;
            _window.BringToFront();
            Refresh();
        }

        /// <summary>
        /// The first pass puts every leaf on its own row, sorted by Order, with x taken from the
        /// leaf's own tier. The second pass handles inner nodes of tiers 2, 1 and 0, in that order,
        /// so each node's children already have positions. Each inner node gets the average y of
        /// its children. For example, children at y 10 and 60 put the parent at 35.
        /// </summary>
        private void Layout()
        {
            int row = 0;
            foreach (WeaponTreeCatalog.Node leaf in WeaponTreeCatalog.All.Where(n => n.Next.Length == 0).OrderBy(n => Order(n)))
                _positions[leaf.ItemId] = new Vector2(Margin + leaf.Tier * ColumnWidth, Margin + RowHeight * row++);

            for (int tier = 2; tier >= 0; tier--)
            {
                foreach (WeaponTreeCatalog.Node node in WeaponTreeCatalog.All.Where(n => n.Tier == tier && n.Next.Length != 0))
                    _positions[node.ItemId] = new Vector2(Margin + tier * ColumnWidth, node.Next.Average(c => _positions[c].y));
            }

            _canvas.style.width = 880f;
            // Height is 20 plus one row per leaf. With 6 leaves that is 320, and the last box
            // spans 260 to 304.
            _canvas.style.height = 20f + RowHeight * row;

            foreach (WeaponTreeCatalog.Node node in WeaponTreeCatalog.All)
            {
                var box = new VisualElement();
                box.style.position = Position.Absolute;
                box.style.left = _positions[node.ItemId].x;
                box.style.top = _positions[node.ItemId].y;
                box.style.width = BoxWidth;
                box.style.height = BoxHeight;
                box.style.borderTopLeftRadius = box.style.borderTopRightRadius =
                    box.style.borderBottomLeftRadius = box.style.borderBottomRightRadius = 6f;
                box.style.borderTopWidth = box.style.borderBottomWidth =
                    box.style.borderLeftWidth = box.style.borderRightWidth = 2f;
                box.style.paddingLeft = 6f;

                // With picking ignored on the labels, clicks land on the box that holds the
                // callback.
                var name = new Label(node.Name) { pickingMode = PickingMode.Ignore };
                name.style.unityFontStyleAndWeight = FontStyle.Bold;
                name.style.fontSize = 13f;
                name.style.color = node.Tint;

                // For tier 1 the gate shows the staff mastery whatever the node's branch. Higher
                // tiers show the node's own branch.
                var gate = new Label(node.Tier == 0
                    ? Loc.T("K0 · herkes")
                    : Loc.F("K{0} · {1} {2}", node.Tier,
                        WeaponTreeCatalog.BranchName(node.Tier == 1 ? "staff" : node.Branch),
                        WeaponTreeRules.MasteryForTier(node.Tier))) { pickingMode = PickingMode.Ignore };
                gate.style.fontSize = 11f;
                gate.style.color = new Color(0.75f, 0.75f, 0.75f);

                box.Add(name);
                box.Add(gate);
                // Copied so each closure keeps its own node id.
                int id = node.ItemId;
                box.RegisterCallback<ClickEvent>(_ => Select(id));
                _canvas.Add(box);
                _boxes[node.ItemId] = box;
            }
        }

        /// <summary>
        /// Sort key for leaves: branch first (fire 0, ice 1, anything else 2, times 100000), then
        /// the parent id times 10, then the last digit of the item id. For example, a fire leaf 123
        /// under parent 12 gets 0 + 120 + 3 = 123.
        /// </summary>
        private static int Order(WeaponTreeCatalog.Node node)
        {
            int branch = node.Branch == "fire" ? 0 : node.Branch == "ice" ? 1 : 2;
            return branch * 100000 + node.Parent * 10 + node.ItemId % 10;
        }

        /// <summary>
        /// Draws one curve per non-root node whose parent has a position. Each curve runs from the
        /// middle of the parent's right edge to the middle of the child's left edge; 22 is half the
        /// 44 box height. Control points 14 pixels outward give an S shape. The line takes the
        /// child's state colour, and Locked is swapped for a darker grey.
        /// </summary>
        private void DrawLines(MeshGenerationContext context)
        {
            Painter2D painter = context.painter2D;
            painter.lineWidth = 2f;
            foreach (WeaponTreeCatalog.Node node in WeaponTreeCatalog.All)
            {
                if (node.Tier == 0 || !_positions.TryGetValue(node.Parent, out Vector2 parent)) continue;
                Vector2 child = _positions[node.ItemId];
                Color state = State(node.ItemId);
                painter.strokeColor = state == Locked ? new Color(0.3f, 0.32f, 0.36f) : state;
                painter.BeginPath();
                var from = new Vector2(parent.x + BoxWidth, parent.y + 22f);
                var to = new Vector2(child.x, child.y + 22f);
                painter.MoveTo(from);
                painter.BezierCurveTo(new Vector2(from.x + 14f, from.y), new Vector2(to.x - 14f, to.y), to);
                painter.Stroke();
            }
        }

        private Color State(int itemId)
        {
            // Held wins over path, and path wins over reachable. If the held id finds no node,
            // every other box comes out Locked.
            if (itemId == _held) return Held;
            if (_path.Contains(itemId)) return Path;
            WeaponTreeCatalog.Node? held = WeaponTreeCatalog.Get(_held);
            bool reachable = held != null && held.Next.Contains(itemId);
            return reachable ? Reachable : Locked;
        }

        /// <summary>
        /// Stores the selection and writes the detail text, then calls Refresh so the white border
        /// moves to this box. Each material is an item id and count pair. A node with no materials
        /// is shown as the last tier.
        /// </summary>
        private void Select(int itemId)
        {
            _selected = itemId;
            WeaponTreeCatalog.Node node = WeaponTreeCatalog.Get(itemId);
            SkillDefinition? skill = node.SkillId != 0 ? SkillCatalog.Instance.Get(node.SkillId) : null;
            string gate = node.Tier == 0
                ? Loc.T("herkes")
                : Loc.F("{0} ustalığı {1}", WeaponTreeCatalog.BranchName(node.Tier == 1 ? "staff" : node.Branch),
                    WeaponTreeRules.MasteryForTier(node.Tier));
            string materials = node.Materials.Length == 0
                ? Loc.T("bu demoda son kademe")
                : string.Join(", ", node.Materials.Select(m =>
                    string.Format("{0} ×{1}", ItemCatalog.Instance.Get(m.Item1)?.DisplayName, m.Item2)));
            _details.text = Loc.F(
                "{0} · Saldırı {1} · Can +{2} · {3}\nTakmak/evrimleşmek için: {4} · Skill'i: {5} · Bir sonrakine evrim malzemesi: {6}",
                node.Name, node.Damage, node.Health, node.Role, gate, skill != null ? skill.DisplayName : "-", materials);
            Refresh();
        }

        private void Refresh()
        {
            if (!IsOpen) return;
            PlayerController player = PlayerController.Local;
            if (player == null) return;

            PlayerInventory inventory = player.GetComponent<PlayerInventory>();
            PlayerStats stats = player.GetComponent<PlayerStats>();
            // When the local player's inventory component changes, the old subscription is removed
            // before the new one is added, so Refresh is not called twice per change.
            if (_boundInventory != inventory)
            {
                if (_boundInventory != null) _boundInventory.ClientChanged -= Refresh;
                _boundInventory = inventory;
                inventory.ClientChanged += Refresh;
            }

            // If the slot is absent, stack keeps its default value and the catalog lookup runs on
            // that.
            inventory.ClientSlots.TryGetValue(Inventory.WeaponSlot, out ItemStack stack);
            WeaponTreeCatalog.Node? node = WeaponTreeCatalog.Get(stack.ItemId);
            _held = node != null ? node.ItemId : 0;
            _path = new HashSet<int>();
            // Adds the parent of each step until a tier 0 node is reached. For a tier 2 weapon
            // under tier 1 parent A, under root R, this adds A, then R, and then stops at R.
            for (WeaponTreeCatalog.Node? step = node; step != null && step.Tier > 0; step = WeaponTreeCatalog.Get(step.Parent))
                _path.Add(step.Parent);

            foreach (KeyValuePair<int, VisualElement> box in _boxes)
            {
                // The selected box gets a white border instead of its state colour. Only the held
                // box gets the warm background.
                Color border = box.Key == _selected ? Color.white : State(box.Key);
                box.Value.style.borderTopColor = box.Value.style.borderBottomColor =
                    box.Value.style.borderLeftColor = box.Value.style.borderRightColor = border;
                box.Value.style.backgroundColor = box.Key == _held
                    ? new Color(0.25f, 0.2f, 0.08f)
                    : new Color(0.13f, 0.14f, 0.17f);
            }
            // Makes generateVisualContent run again, so DrawLines picks up the new colours.
            _canvas.MarkDirtyRepaint();

            MasteryBook book = stats.ClientMasteries;
            // Shows the level and the floored percentage of EXP toward the next level. For
            // example, 30 of 120 gives 25. When the EXP to next level is not positive, it shows
            // 100.
            string Mastery(string branch)
            {
                int level = book.Level(branch);
                long toNext = WeaponTreeRules.MasteryExpToNext(level);
                return Loc.F("{0} {1} (%{2})", WeaponTreeCatalog.BranchName(branch), level,
                    toNext > 0L ? Mathf.FloorToInt(100f * book.Exp(branch) / toNext) : 100);
            }
            _masteries.text = Loc.F("Ustalıklar (tavan: karakter seviyesi {0}): {1} · {2} · {3} · {4}",
                stats.Level, Mastery("staff"), Mastery("fire"), Mastery("ice"), Mastery("lightning"));

            _choices.Clear();
            ItemDefinition? item = ItemCatalog.Instance.Get(stack.ItemId);
            // Choices were already cleared above, so no evolve buttons remain.
            if (node == null || item == null)
            {
                _weapon.text = Loc.T("Elinde ağaçtan bir silah yok: Çırak Asası ya da ağaçtaki bir asayı tak.");
                _weaponExp.text = "";
                _weaponBar.value = 0f;
                return;
            }

            _weapon.text = Loc.F("Elinde: {0}{1} · Kademe {2} · Saldırı {3}", item.DisplayName,
                stack.Plus > 0 ? " +" + stack.Plus : "", node.Tier,
                item.Damage + UpgradeRules.StatBonus(item.Damage, stack.Plus));
            // A node with no next nodes shows a full bar and offers no evolution.
            if (node.Next.Length == 0)
            {
                _weaponExp.text = Loc.T("Bu demoda en yüksek kademedesin.");
                _weaponBar.value = 100f;
                return;
            }

            // The label floors the percentage while the bar uses the exact ratio. For example, 150
            // of 600 gives 25 in both.
            int expToFull = WeaponTreeRules.WeaponExpToFull(node.Tier);
            _weaponExp.text = Loc.F("Silah EXP: {0} / {1} (%{2})", stack.Exp, expToFull,
                Mathf.FloorToInt(100f * stack.Exp / expToFull));
            _weaponBar.value = 100f * stack.Exp / expToFull;

            // needed and chance are only displayed; CanEvolve alone decides whether the EXP and
            // mastery conditions are met.
            int mastery = book.Level(node.GateBranch);
            int needed = WeaponTreeRules.MasteryForTier(node.Tier + 1);
            float chance = WeaponTreeCatalog.Chance(node, stack.Fails);
            bool canEvolve = WeaponTreeRules.CanEvolve(node.Tier, stack.Exp, mastery);
            // Every material pair must be covered by the count summed from the inventory slots.
            bool hasMaterials = node.Materials.All(x => Count(inventory, x.Item1) >= x.Item2);
            string materials = string.Join(", ", node.Materials.Select(x =>
                string.Format("{0} {1}/{2}", ItemCatalog.Instance.Get(x.Item1)?.DisplayName, Count(inventory, x.Item1), x.Item2)));

            UiKit.Add(_choices, new Label(Loc.F(
                "Evrim: silah EXP'si dolu + {0} ustalığı {1} + malzeme ({2}). Şans %{3}{4}.",
                WeaponTreeCatalog.BranchName(node.GateBranch), needed, materials, Mathf.RoundToInt(chance * 100f),
                stack.Fails > 0 ? Loc.F(", {0} başarısız deneme", stack.Fails) : "")), "v-filter__hint");

            VisualElement row = UiKit.Add(_choices, new VisualElement(), "v-row");
            // All buttons share the same enabled state. A click calls ServerEvolve with the target
            // id, and the window redraws when the inventory raises ClientChanged.
            foreach (int nextId in node.Next)
            {
                WeaponTreeCatalog.Node next = WeaponTreeCatalog.Get(nextId);
                int id = nextId;
                var button = new Button(() => inventory.ServerEvolve(id)) { text = Loc.F("→ {0}", next.Name) };
                UiKit.Add(row, button, "v-button").SetEnabled(canEvolve & hasMaterials);
            }
        }

        /// <summary>
        /// Sums Count over every slot with a key below 42 that holds the item, so split stacks add
        /// up.
        /// </summary>
        private static int Count(PlayerInventory inventory, int itemId)
        {
            return inventory.ClientSlots
                .Where(s => s.Key < 42 && s.Value.ItemId == itemId)
                .Sum(s => s.Value.Count);
        }
    }
}
