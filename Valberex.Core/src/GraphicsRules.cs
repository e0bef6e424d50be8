using System;

namespace Valberex.Core
{
    /// <summary>
    /// Grafik kalite dilimi tablosu -- istemci pipeline'indan ayri, sunucuya baglanmaz.
    /// Unity'siz denenebilir.
    /// </summary>
    public static class GraphicsRules
    {
        public const int Battery = 0;
        public const int Balanced = 1;
        public const int High = 2;

        public const float IdleSeconds = 45f;
        public const int IdleFps = 15;

        public const int FilterLinear = 0;
        public const int FilterFsr = 1;
        public const int FilterStp = 2;

        public static readonly float[] RenderScales = { 0.5f, 0.6f, 0.7f, 0.8f, 0.9f, 1f };
        public static readonly float[] ViewDistances = { 220f, 380f, 650f };

        public static GraphicsPreset Preset(int id) => id switch
        {
            Battery => new GraphicsPreset { Quality = 0, Shadows = false, FrameLimit = 0, RenderScale = 1, ViewDistance = 0, IdleSaver = true },
            Balanced => new GraphicsPreset { Quality = 0, Shadows = true, FrameLimit = 0, RenderScale = 3, ViewDistance = 1, IdleSaver = true },
            _ => new GraphicsPreset { Quality = 1, Shadows = true, FrameLimit = 1, RenderScale = 5, ViewDistance = 2, IdleSaver = false },
        };

        /// <summary>
        /// Gorus mesafesini sinira gore daraltir, sisi de ona gore ceker.
        /// Sinir sahneyi asmiyorsa sahnenin kendi sis degerleri kalir.
        /// </summary>
        public static void Clip(
            float sceneFar,
            float sceneFogStart,
            float sceneFogEnd,
            float limit,
            out float far,
            out float fogStart,
            out float fogEnd)
        {
            far = Math.Min(sceneFar, limit);
            // Fog ends at 85% of the clipped distance and starts at 30% of that end, e.g. limit
            // 380 gives end 323, start 96.9, unless the scene's own values are nearer.
            fogEnd = Math.Min(sceneFogEnd, far * 0.85f);
            fogStart = Math.Min(sceneFogStart, fogEnd * 0.3f);
            // When the limit does not shorten the view, the scene's fog is restored untouched.
            if (far >= sceneFar)
            {
                // sahnenin gercek degerleri
                fogEnd = sceneFogEnd;
                fogStart = sceneFogStart;
            }
        }

        /// <summary>Tam olcekte hep dogrusal; kucultulmuste secilen buyutucu, FSR desteklenmiyorsa dogrusal.</summary>
        public static int Filter(float scale, int upscaler, bool fsrSupported)
        {
            if (scale >= 1f) return FilterLinear;
            if (upscaler == FilterFsr) return fsrSupported ? FilterFsr : FilterLinear;
            if (upscaler == FilterStp) return FilterStp;
            return FilterLinear;
        }

        /// <summary>
        /// Sinir ekran yenilemesinin altindaysa VSync kapatilir ve hedef kare sayisi sinir olur;
        /// degilse VSync kullanilir.
        /// </summary>
        public static void FramePacing(bool vsync, int limit, double refresh, out int vSyncCount, out int targetFps)
        {
            // The 1 Hz margin keeps a limit equal to a 59.94 Hz display counted as not below it.
            var capBelowScreen = limit > 0 && refresh > 0 && limit < refresh - 1d;
            if (vsync && !capBelowScreen)
            {
                vSyncCount = 1;
                targetFps = -1;
                return;
            }
            vSyncCount = 0;
            // -1 means no target, so with VSync off and no limit the frame rate is uncapped.
            targetFps = limit > 0 ? limit : -1;
        }

        public static bool IsIdle(float lastInput, float now, bool enabled) => enabled && now - lastInput >= IdleSeconds;

        /// <summary>
        /// Ping dilimi: 100 ms ve ustu 1, 200 ms ve ustu 2.
        /// </summary>
        public static int PingTier(long ms) => ms >= 200 ? 2 : ms >= 100 ? 1 : 0;
    }
}
