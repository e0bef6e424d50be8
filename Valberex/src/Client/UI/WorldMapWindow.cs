/*
 * Draws a zone map window. While the window is open, Refresh finds the zone under the local
 * player, fetches its ZoneMap from MapCatalog and sizes a background image so that its longer side
 * is LongSide pixels. Markers from MapMarkers.Collect are converted to map UV by MapRules.ToMap,
 * culled outside 0 to 1, and placed as pooled dot and label pairs. Unused pool entries are hidden
 * rather than removed. The player arrow is placed last and brought to the front, and a notice
 * label replaces the map when the zone has none.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;

namespace Valberex.Client.UI
{
    /// <summary>
    /// Bölge haritası. İşaretçiler mini haritayla aynı kaynaktan (MapMarkers) gelir.
    /// </summary>
    internal sealed class WorldMapWindow
    {
        /// <summary>Harita dokusunun en uzun kenarı (piksel) — haritayı taşıyan tek ayar.</summary>
        private const float LongSide = 560f;
        private readonly VisualElement _window;
        private readonly Label _title;
        private readonly VisualElement _map, _markers;
        private readonly MapArrow _arrow;
        private readonly Label _empty;
        /// <summary>
        /// The pool grows on demand and never shrinks; entry i is reused by the i-th drawn marker
        /// on each Refresh.
        /// </summary>
        private readonly List<(VisualElement dot, Label label)> _pool = new();
        /// <summary>
        /// The last map laid out, compared by reference so that size and texture are reset only
        /// when the map changes.
        /// </summary>
        private ZoneMap _shown;
        private Vector2 _size;                          // piksel boyut

        /// <summary>
        /// Open state is just the element's visibility, and Refresh does nothing while the window
        /// is hidden.
        /// </summary>
        public bool IsOpen => UiKit.IsShown(_window);

        public WorldMapWindow(VisualElement root)
        {
            _window = root.Add(new VisualElement(), Css.Panel, Css.Window, Css.WindowMap);
            VisualElement header = _window.Add(new VisualElement(), Css.WindowHeader);
            _title = header.Add(new Label("HARİTA"), Css.Title, Css.WindowTitle);
            header.Add(new Button(() => SetOpen(false)) { text = "X" }, Css.WindowClose);

            _map = _window.Add(new VisualElement(), Css.WorldMap);
            _markers = _map.Add(new VisualElement(), Css.WorldMapMarkers);
            _arrow = new MapArrow(18f);                 // büyük haritada işaretçi de büyük
            _map.Add(_arrow);
            _empty = _window.Add(new Label("Bu bölgenin haritası yok."), Css.Muted);

            _window.pickingMode = PickingMode.Position;
            UiKit.Show(_window, false);
        }

        public void Toggle() => SetOpen(!IsOpen);

        public void SetOpen(bool open)
        {
            UiKit.Show(_window, open);
            if (open) _window.BringToFront();
        }

        public void Refresh(PlayerController player)
        {
            if (!IsOpen || player == null) return;
            Vector3 world = player.transform.position;
            Zone zone = Zone.At(world);
            ZoneMap map = zone != null && MapCatalog.Instance != null ? MapCatalog.Instance.For(zone.Id) : null;

            _title.text = zone != null ? UiKit.Upper(zone.DisplayName) : "HARİTA";
            UiKit.Show(_map, map != null);
            UiKit.Show(_empty, map == null);
            if (map == null) return;
            if (!ReferenceEquals(_shown, map))
            {
                _shown = map;
                // Both sides are scaled by the longer half extent, which keeps the aspect ratio.
                // For example, half extents of 200 by 100 give 560 by 280 pixels.
                float longest = Mathf.Max(map.HalfExtents.x, map.HalfExtents.y);
                _size = new Vector2(LongSide * map.HalfExtents.x / longest, LongSide * map.HalfExtents.y / longest);
                _map.style.width = _size.x;
                _map.style.height = _size.y;
                _map.style.backgroundImage = new StyleBackground(map.Texture);
            }

            // İsim etiketi sadece önemli olanlara.
            int used = 0;
            foreach (MapMarker marker in MapMarkers.Collect(player, false))
            {
                Vector2 uv = Core.MapRules.ToMap(marker.Position, map.Center, map.HalfExtents);
                // Out-of-range markers are skipped before a pool entry is taken, so used counts
                // only drawn markers.
                if (uv.x < 0f || uv.x > 1f || uv.y < 0f || uv.y > 1f) continue;
                var (dot, label) = Marker(used++);
                // Classes are reset each time because a pooled dot may have shown a different
                // marker kind before.
                dot.ClearClassList();
                dot.AddToClassList(Css.MapDot);
                dot.AddToClassList(Css.MapDotLarge);
                dot.AddToClassList(MapMarkers.ClassFor(marker.Kind));
                Vector2 at = ToPixels(uv);
                dot.style.left = at.x;
                dot.style.top = at.y;
                dot.style.display = DisplayStyle.Flex;
                // Only NPC, portal and party member markers keep a visible name label; the others
                // get their text set but stay hidden.
                bool named = marker.Kind == MarkerKind.Npc || marker.Kind == MarkerKind.Portal || marker.Kind == MarkerKind.PartyMember;
                label.text = marker.Label;
                label.style.left = at.x;
                label.style.top = at.y + 6f;
                label.style.display = named ? DisplayStyle.Flex : DisplayStyle.None;
            }
            // Hides the leftover entries from an earlier Refresh that drew more markers.
            for (int i = used; i < _pool.Count; i++)
            {
                _pool[i].dot.style.display = DisplayStyle.None;
                _pool[i].label.style.display = DisplayStyle.None;
            }

            // The arrow is not culled, so a player outside the map's rectangle is placed beyond
            // its edges. Its rotation is the player's yaw.
            _arrow.Place(ToPixels(Core.MapRules.ToMap(world, map.Center, map.HalfExtents)), player.transform.eulerAngles.y);
            _arrow.BringToFront();
        }

        /// <summary>UV (v aşağı doğru artar, resim yukarı doğru büyür) → piksel konum.</summary>
        private Vector2 ToPixels(Vector2 uv) => new Vector2(uv.x * _size.x, (1f - uv.y) * _size.y);

        private (VisualElement, Label) Marker(int index)
        {
            // Adds pairs until the requested index exists. Both elements ignore picking, so clicks
            // pass through them.
            while (_pool.Count <= index)
            {
                var dot = new VisualElement { pickingMode = PickingMode.Ignore };
                var label = new Label { pickingMode = PickingMode.Ignore };
                label.AddToClassList(Css.WorldMapLabel);
                _markers.Add(dot);
                _markers.Add(label);
                _pool.Add((dot, label));
            }
            return _pool[index];
        }
    }
}
