/*
 * Draws the HUD minimap and message log with UI Toolkit. On each call, Minimap.Refresh takes the
 * local player and positions the zone's map texture so the player's spot is at the centre. It then
 * places a pooled dot for each marker from MapMarkers.Collect that falls inside the view, and
 * turns a MapArrow at the centre to the player's heading. MessageLog keeps at most ten labels in a
 * queue, and Tick fades and removes them by age. Chat lines get a later timestamp, so they stay on
 * screen longer.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;

namespace Valberex.Client.UI
{
    /// <summary>
    /// Vector arrow drawn with Painter2D. Its tip is at top centre, a notch sits at 72% of the
    /// height, and the base corners are at the bottom, so a rotation of 0 points up.
    /// </summary>
    internal sealed class MapArrow : VisualElement
    {
        private readonly float _size;

        public MapArrow(float size)
        {
            _size = size;
            // Absolute positioning lets Place set left and top directly inside the viewport.
            // Ignoring picking keeps the arrow from catching clicks.
            style.position = Position.Absolute;
            style.width = size;
            style.height = size;
            pickingMode = PickingMode.Ignore;
            generateVisualContent += context =>
            {
                Painter2D painter = context.painter2D;
                float w = contentRect.width, h = contentRect.height;
                painter.fillColor = new Color(1f, 0.92f, 0.55f);
                painter.strokeColor = new Color(0.10f, 0.08f, 0.05f);
                painter.lineWidth = 1.5f;
                painter.BeginPath();
                painter.MoveTo(new Vector2(w * 0.5f, 0));
                painter.LineTo(new Vector2(w, h));
                painter.LineTo(new Vector2(w * 0.5f, h * 0.72f));
                painter.LineTo(new Vector2(0, h));
                painter.ClosePath();
                painter.Fill();
                painter.Stroke();
            };
        }

        // CSS rotate birim = derece.
        public void Place(Vector2 center, float yaw)
        {
            // Offsets by half the size so the given point becomes the arrow's centre. With size 14
            // and center (90, 90), left and top are both 83.
            style.left = center.x - _size * 0.5f;
            style.top = center.y - _size * 0.5f;
            // Unity's euler yaw is also in degrees, so it is passed through unchanged.
            style.rotate = new Rotate(new Angle(yaw));
        }
    }

    internal sealed class MessageLog
    {
        /// <summary>
        /// An eleventh line removes the oldest one from both the queue and the hierarchy, whatever
        /// its age.
        /// </summary>
        private const int MaxLines = 10;
        private const float Visible = 7f;      // yazılar
        private const float ChatVisible = 30f; // sohbet bu kadar ekranda kalır
        private const float Fade = 1.5f;
        private readonly VisualElement _container;

        public void AddChat(ChatChannel channel, string sender, string text)
        {
            string tag = channel switch
            {
                ChatChannel.Alliance => "[Alliance] ",
                ChatChannel.Party => "[Parti] ",
                ChatChannel.Whisper => "[Fısıltı] ",
                ChatChannel.Clan => "[Klan] ",
                _ => ""
            };
            var line = new Label(tag + sender + ": " + text);
            line.enableRichText = false;   // "<..>" kullanıcı verisi
            UiKit.Add(_container, line, "v-log__line", "v-log__chat", "v-log__chat--" + channel.ToString().ToLowerInvariant());
            line.pickingMode = PickingMode.Ignore;
            // Chat is enqueued with a timestamp set ChatVisible - Visible (23 s) in the future.
            // Tick therefore keeps it opaque for 30 s before the same 1.5 s fade.
            _lines.Enqueue((line, Time.time + ChatVisible - Visible));
            while (_lines.Count > MaxLines) _lines.Dequeue().Label.RemoveFromHierarchy();
        }

        /// <summary>
        /// Each entry pairs the label with its reference time, and Tick treats Time.time minus that
        /// value as the line's age.
        /// </summary>
        private readonly System.Collections.Generic.Queue<(Label Label, float Expires)> _lines
            = new System.Collections.Generic.Queue<(Label, float)>();

        public MessageLog(VisualElement root)
        {
            _container = UiKit.Add(root, new VisualElement(), "v-log");
            _container.pickingMode = PickingMode.Ignore;
        }

        public void Add(string text)
        {
            // Localises the text first, so ClassFor picks the style from the translated wording.
            text = Loc.T(text);
            var line = UiKit.Add(_container, new Label(text), "v-log__line", ClassFor(text));
            line.pickingMode = PickingMode.Ignore;
            _lines.Enqueue((line, Time.time));
            while (_lines.Count > MaxLines)
            {
                _lines.Dequeue().Label.RemoveFromHierarchy();
            }
        }

        public void AddWorld(string text)
        {
            // World messages always get the pvp style and skip ClassFor.
            var line = UiKit.Add(_container, new Label(Loc.T(text)), "v-log__line", "v-log__line--pvp");
            line.pickingMode = PickingMode.Ignore;
            _lines.Enqueue((line, Time.time));
            while (_lines.Count > MaxLines)
            {
                _lines.Dequeue().Label.RemoveFromHierarchy();
            }
        }

        public void Tick()
        {
            foreach ((Label label, float expires) in _lines)
            {
                float age = Time.time - expires;
                // Opacity stays at 1 for the first 7 s of age, then falls linearly over 1.5 s. At
                // an age of 7.75 it is 0.5.
                label.style.opacity = age < Visible ? 1f : Mathf.Clamp01(1f - (age - Visible) / Fade);
            }
            // Removes lines only from the front of the queue, once their age passes 8.5 s. Removal
            // stops at the first line that is still young enough.
            while (_lines.Count > 0 && Time.time - _lines.Peek().Expires > Visible + Fade)
            {
                _lines.Dequeue().Label.RemoveFromHierarchy();
            }
        }

        private static string ClassFor(string text)
        {
            // Checks run in this order and the first match wins; text that matches none gets the
            // info style.
            if (text.EndsWith("EXP")) return "v-log__line--exp";
            if (text.EndsWith("Altın")) return "v-log__line--gold";
            if (text.StartsWith("Seviye")) return "v-log__line--level";
            if (text.EndsWith("aldın.")) return "v-log__line--item";
            return "v-log__line--info";
        }
    }

    internal sealed class Minimap
    {
        /// <summary>
        /// View radii in world units, one per zoom level. The default index 1 shows 60 units from
        /// the player to the edge.
        /// </summary>
        private static readonly float[] ViewRadii = { 35f, 60f, 100f };
        /// <summary>
        /// Half the minimap's drawing size in pixels; the player sits at (Half, Half).
        /// </summary>
        private const float Half = 90f;
        private const float DotMargin = 3f;

        private readonly VisualElement _map;
        private readonly VisualElement _dots;
        private readonly MapArrow _arrow;
        private readonly Label _zone;
        private readonly Label _coords;
        private ZoneMap _shown;
        public VisualElement Root { get; }
        private readonly System.Collections.Generic.List<VisualElement> _pool
            = new System.Collections.Generic.List<VisualElement>();
        private int _zoom = 1;

        public Minimap(VisualElement root)
        {
            Root = UiKit.Add(root, new VisualElement(), "v-panel", "v-minimap");

            VisualElement header = UiKit.Add(Root, new VisualElement(), "v-minimap__header");
            _zone = UiKit.Add(header, new Label(), "v-minimap__zone");
            // The "-" button steps to a larger radius, which zooms out, and "+" steps to a smaller
            // one.
            UiKit.Add(header, new Button(() => Zoom(1)) { text = "-" }, "v-button", "v-minimap__zoom");
            UiKit.Add(header, new Button(() => Zoom(-1)) { text = "+" }, "v-button", "v-minimap__zoom");

            VisualElement viewport = UiKit.Add(Root, new VisualElement(), "v-minimap__viewport");
            _map = UiKit.Add(viewport, new VisualElement(), "v-minimap__map");
            _dots = UiKit.Add(viewport, new VisualElement(), "v-minimap__dots");
            _arrow = new MapArrow(14f);
            viewport.Add(_arrow);

            _coords = UiKit.Add(Root, new Label(), "v-minimap__coords");

            // Tüm çocuklar tıklamayı yutmasın; yalnızca başlıktaki Button'lar yakınlaştırır.
            UiKit.IgnorePicking(Root);
            foreach (Button button in header.Query<Button>().ToList())
            {
                button.pickingMode = PickingMode.Position;
            }
        }

        private void Zoom(int step)
        {
            // Clamped to 0..2, so further presses at either end do nothing.
            _zoom = Mathf.Clamp(_zoom + step, 0, ViewRadii.Length - 1);
        }

        public void Refresh(PlayerController player)
        {
            Vector3 position = player.transform.position;
            Zone zone = Zone.At(position);
            // With no zone or no map catalog, map stays null. That clears the background and skips
            // map placement.
            ZoneMap map = zone != null && MapCatalog.Instance != null ? MapCatalog.Instance.For(zone.Id) : null;
            _zone.text = zone != null ? zone.DisplayName : "";
            // Coordinates are shown relative to the zone's origin on x and z, and outside any zone
            // they read "0, 0".
            Vector2 local = zone != null
                ? new Vector2(position.x - zone.transform.position.x, position.z - zone.transform.position.z)
                : Vector2.zero;
            _coords.text = $"{local.x:0}, {local.y:0}";

            float radius = ViewRadii[_zoom];
            // Pixels per world unit: at radius 60, 90 / 60 gives 1.5.
            float scale = Half / radius;
            // The reference comparison means the background image is reassigned only when the map
            // object changes.
            if (!ReferenceEquals(map, _shown))
            {
                _shown = map;
                _map.style.backgroundImage = map != null
                    ? new StyleBackground(map.Texture)
                    : new StyleBackground(StyleKeyword.None);
            }

            if (map != null)
            {
                // Sizes the map to its world extents at the current scale. Half-extents of 100 at
                // scale 1.5 make it 300 px wide.
                float w = 2f * map.HalfExtents.x * scale;
                float h = 2f * map.HalfExtents.y * scale;
                Vector2 uv = MapRules.ToMap(position, map.Center, map.HalfExtents);
                _map.style.width = w;
                _map.style.height = h;
                // Shifts the image so the player's fractional map position lands at the centre. A
                // uv.x of 0.5 with width 300 gives left = 90 - 150 = -60.
                _map.style.left = Half - uv.x * w;
                _map.style.top = Half - (1f - uv.y) * h;         // v=1 → üst
            }

            int shown = 0;
            foreach (MapMarker marker in MapMarkers.Collect(player, true))
            {
                // Offsets are in minimap pixels from the centre, and markers outside the drawable
                // area are skipped without using a dot.
                Vector2 offset = MapRules.MinimapOffset(position, marker.Position, radius, Half);
                if (!MapRules.InsideMinimap(offset, Half, DotMargin))
                {
                    continue;
                }
                // Dots are reused by index, and ClearClassList drops the kind class a reused dot
                // kept from its previous marker.
                VisualElement dot = Dot(shown++);
                dot.ClearClassList();
                dot.AddToClassList("v-map__dot");
                dot.AddToClassList(MapMarkers.ClassFor(marker.Kind));
                dot.style.left = Half + offset.x;
                dot.style.top = Half - offset.y; // kuzey = üst
                dot.style.display = DisplayStyle.Flex;
            }
            // Pool entries left over from an earlier call with more markers are hidden, not
            // removed.
            for (int i = shown; i < _pool.Count; i++)
            {
                _pool[i].style.display = DisplayStyle.None;
            }

            // The arrow sits at the centre and turns with the player's y rotation, in the same
            // north-up layout as the dots.
            _arrow.Place(new Vector2(Half, Half), player.transform.eulerAngles.y);
        }

        private VisualElement Dot(int index)
        {
            // Grows the pool one element at a time until the index exists; elements are never
            // removed.
            while (_pool.Count <= index)
            {
                var dot = new VisualElement { pickingMode = PickingMode.Ignore };
                _dots.Add(dot);
                _pool.Add(dot);
            }
            return _pool[index];
        }
    }
}
