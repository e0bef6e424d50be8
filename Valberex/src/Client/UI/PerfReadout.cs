/*
 * Shows an optional FPS and ping label that is refreshed about twice a second from a per-frame
 * Tick. FPS is the number of frames counted since the last refresh divided by the unscaled seconds
 * that passed. Ping is FishNet's round-trip time, shown only while the client is started, and it
 * also sets a colour tier class. While both displays are off, the counter keeps resetting, so
 * turning one on starts a fresh measuring window.
 */
using FishNet;
using FishNet.Managing.Timing;
using FishNet.Managing.Client;
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Data;

namespace Valberex.Client.UI
{
    /// <summary>FPS + ping etiketi. Tercihlerde açık/kapalı; ping kademesine
    /// göre sınıf (renk) değiştirir.</summary>
    internal sealed class PerfReadout
    {
        /// <summary>
        /// The length of one measuring window, measured in unscaled time so that changes to the
        /// game's time scale do not skew it.
        /// </summary>
        private const float RefreshSeconds = 0.5f;
        private readonly Label _label;
        private int _frames;
        private float _since;

        public PerfReadout(VisualElement root)
        {
            _label = UiKit.Add(root, new Label(), "v-perf");
            _label.pickingMode = PickingMode.Ignore;
            UiKit.Show(_label, false);
        }

        public void Tick()
        {
            bool on = GameSettings.ShowFps || GameSettings.ShowPing;
            UiKit.Show(_label, on);
            if (!on)
            {
                // Resetting while hidden keeps a long hidden stretch from being averaged into the
                // first reading after the label is turned back on.
                _frames = 0;
                _since = Time.unscaledTime;
                return;
            }
            _frames++;
            float span = Time.unscaledTime - _since;
            if (span < RefreshSeconds) return;
            // Worked example: 31 frames over 0.52 s gives 59.6, which rounds to 60 FPS.
            int fps = Mathf.RoundToInt(_frames / span);
            _frames = 0;
            _since = Time.unscaledTime;

            string text = GameSettings.ShowFps ? Loc.F("{0} FPS", fps) : "";
            // Removes the tier classes v-perf--0 through v-perf--2, so at most the current ping
            // tier stays applied; with ping hidden, none is applied.
            for (int i = 0; i < 3; i++)
                _label.RemoveFromClassList("v-perf--" + i);
            TimeManager tm = InstanceFinder.TimeManager;
            ClientManager client = InstanceFinder.ClientManager;
            if (GameSettings.ShowPing && tm != null && client != null && client.Started)
            {
                long rtt = tm.RoundTripTime;
                // The separator is added only when FPS text is already present.
                if (text.Length > 0) text += "  ·  ";
                text += Loc.F("{0} ms", rtt);
                _label.AddToClassList("v-perf--" + GraphicsRules.PingTier(rtt));
            }
            if (PowerSaver.Idle) text += "  ·  " + Loc.T("tasarruf");
            _label.text = text;
        }
    }
}
