/*
 * Clamps HUD placement values and converts named placements plus one global opacity to and from a
 * single text string. Write emits "opacity:v" followed by one ";key:dx,dy,scale" record per entry.
 * Read splits that string back on ';', ':' and ',' and skips any record it cannot parse. Both
 * directions pass opacity and scale through ClampOpacity and ClampScale, so values outside 0.3–1
 * or 0.6–1.5 come back clamped. ClampOffset stands apart from the text form and bounds an offset
 * against the screen size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Valberex.Core
{
    /// <summary>
    /// Global HUD/window placement: an offset and a scale.
    /// </summary>
    public struct HudPlacement
    {
        public float Dx;
        public float Dy;
        public float Scale;

        /// <summary>
        /// A plain new HudPlacement() would have Scale 0; this one has zero offset at Scale 1.
        /// </summary>
        public static HudPlacement Default
        {
            get { return new HudPlacement { Scale = 1f }; }
        }
    }

    public static class HudLayoutRules
    {
        public const float MinScale = 0.6f;
        public const float MaxScale = 1.5f;
        public const float MinOpacity = 0.3f;
        public const float KeepVisible = 40f;

        public static float ClampScale(float scale)
        {
            return Math.Max(MinScale, Math.Min(MaxScale, scale));
        }

        public static float ClampOpacity(float opacity)
        {
            return Math.Max(MinOpacity, Math.Min(1f, opacity));
        }

        /// <summary>A small visible amount must stay reachable on every edge.</summary>
        public static void ClampOffset(float left, float top, float width, float height,
                                       float screenWidth, float screenHeight,
                                       ref float dx, ref float dy)
        {
            // The strip that must stay on screen is KeepVisible, or the whole element when it is
            // narrower. Example: left 100, width 200 and screen 1920 give dx in -260..1780, which
            // leaves exactly 40 px showing at either edge.
            float visibleX = Math.Min(KeepVisible, width);
            float visibleY = Math.Min(KeepVisible, height);
            float minDx = visibleX - left - width;
            float maxDx = screenWidth - visibleX - left;
            float minDy = visibleY - top - height;
            float maxDy = screenHeight - visibleY - top;
            // Max is applied last, so if the screen is too small for both bounds to hold, the
            // lower bound wins.
            dx = Math.Max(minDx, Math.Min(maxDx, dx));
            dy = Math.Max(minDy, Math.Min(maxDy, dy));
        }

        public static string Write(IReadOnlyDictionary<string, HudPlacement> placements,
                                   float opacity)
        {
            StringBuilder s = new StringBuilder();
            s.Append("opacity:").Append(ClampOpacity(opacity)
                .ToString("0.###", CultureInfo.InvariantCulture));
            foreach (KeyValuePair<string, HudPlacement> kv in placements)
            {
                HudPlacement placement = kv.Value;
                // Offsets are written with one decimal (12.34 becomes 12.3) and scale is clamped
                // first, so a write-then-read round trip can change both.
                s.Append(';').Append(kv.Key).Append(':')
                    .Append(placement.Dx.ToString("0.#", CultureInfo.InvariantCulture)).Append(',')
                    .Append(placement.Dy.ToString("0.#", CultureInfo.InvariantCulture)).Append(',')
                    .Append(ClampScale(placement.Scale).ToString("0.###", CultureInfo.InvariantCulture));
            }
            return s.ToString();
        }

        public static Dictionary<string, HudPlacement> Read(string text, out float opacity)
        {
            opacity = 1f;
            Dictionary<string, HudPlacement> result = new Dictionary<string, HudPlacement>();
            // Null or empty text yields no placements and opacity 1.
            if (string.IsNullOrEmpty(text)) return result;

            foreach (string item in text.Split(';'))
            {
                int separator = item.IndexOf(':');
                // Skips items without ':' and items with an empty key before it.
                if (separator <= 0) continue;
                string key = item.Substring(0, separator);
                string[] values = item.Substring(separator + 1).Split(',');
                if (key == "opacity")
                {
                    float parsed;
                    if (values.Length == 1 && TryFloat(values[0], out parsed))
                        opacity = ClampOpacity(parsed);
                    continue;
                }

                float dx, dy, scale;
                if (values.Length == 3 && TryFloat(values[0], out dx) &&
                    TryFloat(values[1], out dy) && TryFloat(values[2], out scale))
                {
                    // A repeated key overwrites the earlier record; Dx and Dy are kept exactly as
                    // parsed.
                    result[key] = new HudPlacement { Dx = dx, Dy = dy, Scale = ClampScale(scale) };
                }
            }
            return result;
        }

        private static bool TryFloat(string text, out float value)
        {
            // Non-finite results are rejected because Math.Min and Math.Max pass NaN through, so
            // the clamps used by Read would not catch it.
            return float.TryParse(text,
                       NumberStyles.Float | NumberStyles.AllowLeadingSign,
                       CultureInfo.InvariantCulture, out value) &&
                   !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
