using System.Collections.Generic;
using UnityEngine;
using Valberex.Data;
using Valberex.Network;

namespace Valberex.Client
{
    // When the game window is not focused its frame rate drops, so the game stays alive and
    // cheap in the background; minimized, it drops further and the cameras stop.
    public sealed class BackgroundThrottle : MonoBehaviour
    {
        public const int UnfocusedFps = 20;
        public const int MinimizedFps = 10;
        private const float PollSeconds = 0.5f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            // Batch mode has no window: the host runs at its own pace. The editor is exempt:
            // there the scene sits in the background by design and must play at full speed.
            if (Application.isBatchMode || Application.isEditor || Mobile.IsActive) return;
            // HideAndDontSave keeps the throttle out of the hierarchy and out of saved scenes.
            var go = new GameObject(nameof(BackgroundThrottle)) { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            go.AddComponent<BackgroundThrottle>();
        }

        private readonly List<Camera> _stopped = new List<Camera>();
        private void OnEnable()
        {
            Application.focusChanged += OnFocusChanged;
            WindowsTray.Restored += OnRestored;   // "Show Game" rebuilds the window.
            // A launch that starts unfocused never raises focusChanged, so the unfocused rate is
            // applied here at once.
            if (!Application.isFocused) OnFocusChanged(false);
        }

        private void OnDisable()
        {
            Application.focusChanged -= OnFocusChanged;
            WindowsTray.Restored -= OnRestored;
        }

        // The tray is shut down on quit.
        private void OnApplicationQuit() => WindowsTray.Shutdown();

        private void OnFocusChanged(bool focused)
        {
            // Regaining focus goes through the same restore path as the tray, which reapplies
            // graphics settings.
            if (focused) OnRestored();
            else
            {
                // No VSync, so the target frame rate holds.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = UnfocusedFps;
                // Zeroing the poll time makes the next Update check the window state immediately.
                _nextPoll = 0f;
            }
        }

        // Back from minimize or from the tray: the graphics settings are applied again.
        private void OnRestored()
        {
            SetMinimized(false);
            // Graphics settings are reapplied after SetMinimized, so the user's own frame rate and
            // VSync replace the throttled ones; a window still unfocused is throttled again.
            GameSettings.ApplyGraphics();
            if (!Application.isFocused) OnFocusChanged(false);
        }

        private float _nextPoll, _nextTip;
        private const float TipSeconds = 5f;
        private bool _minimized;

        private void Update()
        {
            WindowsTray.Tick();   // the tray icon's double click, on the main thread

            // Hidden in the tray the tooltip keeps its story fresh.
            if (WindowsTray.Hidden && Time.unscaledTime >= _nextTip)
            {
                _nextTip = Time.unscaledTime + TipSeconds;
                WindowsTray.UpdateTip(Tip());
            }

            // A background-only launch never gets a focusChanged event, so focus cannot be the
            // whole test: ask the OS for the window's state.
            if (Application.isFocused || _minimized || Time.unscaledTime < _nextPoll) return;
            _nextPoll = Time.unscaledTime + PollSeconds;
            if (!WindowsTray.IsMinimized()) return;

            SetMinimized(true);
            // The cameras and frame rate stay throttled even when tray hiding is off.
            if (!GameSettings.MinimizeToTray) return;   // off: the minimized window still sleeps
            WindowsTray.Hide(Tip());
            _nextTip = Time.unscaledTime + TipSeconds;
        }

        // The cameras stop too, not just the CPU: minimized they would still render
        // into buffers nothing shows.
        private void SetMinimized(bool minimized)
        {
            // Repeat calls do nothing, so cameras are never collected twice.
            if (minimized == _minimized) return;
            _minimized = minimized;
            if (minimized)
            {
                Application.targetFrameRate = MinimizedFps;
                foreach (var camera in Camera.allCameras)
                    if (camera.enabled) { camera.enabled = false; _stopped.Add(camera); }
            }
            else
            {
                // Cameras destroyed while minimized are skipped.
                foreach (var camera in _stopped) if (camera != null) camera.enabled = true;
                _stopped.Clear();
                // Restored but still unfocused falls back to the unfocused rate, not full speed.
                if (!Application.isFocused) Application.targetFrameRate = UnfocusedFps;
            }
        }

        // The tooltip's story: who you are and whether auto hunt is on.
        private static string Tip()
        {
            var player = PlayerController.Local;
            // Before the local player exists the tooltip shows only the game name.
            if (player == null) return "Erydor";
            var stats = player.GetComponent<PlayerStats>();
            var health = player.GetComponent<Valberex.Network.Health>();
            var bot = player.GetComponent<AutoHunt>();
            var state = bot != null && bot.Enabled ? Loc.T("oto av açık") : Loc.T("oto av kapalı");
            return Loc.F("Erydor · Lv {0} · Can {1}/{2} · {3}", stats.Level, health.Current, health.Max, state);
        }
    }
}
