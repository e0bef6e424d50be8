/*
 * Opens a travel list on its own when a living local player stands within Waystone.UseRange of a
 * waystone; there is no Open method. Refresh compares the nearby stone with the one shown and then
 * switches to it or hides the window. It rebuilds one button per waystone only when the player's
 * level or the waystone count changes. Closing remembers the stone as dismissed, so the window
 * stays shut until the player leaves every stone's range. A row click sends the current and target
 * ids to PlayerTravel.ServerUseWaystone.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Network;

namespace Valberex.Client.UI
{
    /// <summary>Işınlanma taşı. Sabit kapı: listeden gideceğin yeri seçersin.</summary>
    internal sealed class WaystoneWindow
    {
        private readonly VisualElement _window;
        private readonly Label _title;
        private readonly VisualElement _list;
        private readonly Dictionary<int, Button> _buttons = new();
        /// <summary>
        /// The stone the window is currently showing for, or null while hidden.
        /// </summary>
        private Waystone _at;
        /// <summary>
        /// The stone whose window the player closed by hand.
        /// </summary>
        private Waystone _dismissed;
        /// <summary>
        /// The level the list was built for; -1 forces a rebuild on the next Refresh.
        /// </summary>
        private int _level = -1;

        public bool IsOpen => _at != null;

        public WaystoneWindow(VisualElement root)
        {
            _window = root.Add(new VisualElement(), Css.Panel, Css.Window, Css.WindowWaystone);
            VisualElement header = _window.Add(new VisualElement(), Css.WindowHeader);
            _title = header.Add(new Label("IŞINLANMA TAŞI"), Css.Title, Css.WindowTitle);
            header.Add(new Button(Close) { text = "X" }, Css.WindowClose);
            _window.Add(new Label("Gitmek istediğin yeri seç."), Css.Muted, Css.NpcHint);
            _list = _window.Add(new ScrollView(ScrollViewMode.Vertical), Css.WaystoneList);
            _window.pickingMode = PickingMode.Position;
            UiKit.Show(_window, false);
        }

        public void Close()
        {
            if (_at != null) _dismissed = _at;            // aynı taşı kapattıysan hemen geri açılmaz
            _at = null;
            UiKit.Show(_window, false);
        }

        public void Refresh(PlayerController player)
        {
            Waystone here = player != null && player.Health.IsAlive ? Waystone.Near(player.transform.position, Waystone.UseRange) : null;
            // Being out of range of every waystone clears the dismissal, so coming back to the
            // same stone reopens the window.
            if (here == null) _dismissed = null;

            if (here != _at)
            {
                // A dismissed stone stays hidden for as long as the player remains near it.
                if (here == null || here == _dismissed)
                {
                    if (_at != null) UiKit.Show(_window, false);
                    _at = null;
                    return;
                }
                _at = here;
                _level = -1;                              // yeniden kur
                _title.text = UiKit.Upper(here.Label);
                UiKit.Show(_window, true);
                _window.BringToFront();
            }
            if (_at == null) return;

            // Liste sadece seviye ya da içerik değişince yeniden kurulur.
            int level = player.GetComponent<PlayerStats>().Level;
            // Comparing the button count with Waystone.All means that adding or removing a stone
            // also triggers a rebuild, even at the same level.
            if (level == _level && _buttons.Count == Waystone.All.Count) return;
            _level = level;

            _list.Clear();
            _buttons.Clear();
            foreach (Waystone w in Waystone.All.OrderBy(s => s.Id))
            {
                bool isHere = w == _at;
                bool unlocked = level >= w.MinLevel;
                string tail = isHere ? "  (buradasın)" : unlocked ? "" : $"  (Lv.{w.MinLevel})";
                // Each closure captures its own row's id.
                int id = w.Id;
                Button row = _list.Add(new Button(() => Travel(id)) { text = w.Label + tail }, Css.Button, Css.WaystoneRow);
                // The current stone and stones above the player's level stay listed but disabled.
                // For example, at level 10 a stone with MinLevel 15 shows "(Lv.15)".
                row.SetEnabled(!isHere && unlocked);
                _buttons[id] = row;
            }
        }

        private void Travel(int toId)
        {
            PlayerController player = PlayerController.Local;
            if (player == null || _at == null) return;
            player.GetComponent<PlayerTravel>().ServerUseWaystone(_at.Id, toId);
            Valberex.Client.Audio.AudioService.Ui("portal");
        }
    }
}
