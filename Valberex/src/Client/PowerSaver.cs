using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Valberex.Core;

namespace Valberex.Client
{
    /// <summary>
    /// Quieting the game down while nothing is happening, so the fan stops.
    /// </summary>
    public sealed class PowerSaver : MonoBehaviour
    {
        static readonly Dictionary<Camera, float> SceneFar = new();
        static readonly Dictionary<
            UnityEngine.SceneManagement.Scene, (float Start, float End)> SceneFog = new();
        static readonly Dictionary<Terrain, (float Trees, float Detail)>
            SceneTerrain = new();

        const float CameraPollSeconds = 1f;

        public static bool Idle { get; private set; }

        float _lastInput;
        // Set when focus is lost while idle, so the user's frame pacing comes back on return.
        bool _leftIdle;

        static Camera _applied;
        float _nextCameraPoll;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            // Never in a headless world: nothing draws, and the renderer is gone.
            if (Application.isBatchMode) return;

            // The snapshots are cleared on each start, since statics can outlive a play session in
            // the editor.
            SceneFar.Clear();
            SceneFog.Clear();
            SceneTerrain.Clear();
            _applied = null;
            Idle = false;

            var host = new GameObject("PowerSaver")
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            Object.DontDestroyOnLoad(host);
            host.AddComponent<PowerSaver>();
        }

        void Update()
        {
            var now = Time.unscaledTime;
            GameSettings.TickStability();

            if (now >= _nextCameraPoll)
            {
                _nextCameraPoll = now + CameraPollSeconds;
                // Checked once a second so a new main camera gets the view distance too.
                if (Camera.main != _applied) ApplyViewDistance();
            }

            if (AnyInput()) _lastInput = now;

            // In the background the idle saver stays off.
            if (!Application.isFocused)
            {
                // While unfocused the idle timer is reset, so coming back starts a full idle wait.
                _leftIdle |= Idle;
                Idle = false;
                _lastInput = now;
                return;
            }

            var quiet = GraphicsRules.IsIdle(_lastInput, now, GameSettings.IdleSaver);
            if (quiet == Idle && !_leftIdle) return;

            Idle = quiet;
            _leftIdle = false;
            if (quiet)
            {
                // Fifteen frames a second is enough while nothing moves.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = GraphicsRules.IdleFps;
            }
            else
            {
                // Leaving idle puts back the user's frame pacing, not a fixed rate.
                GameSettings.ApplyFramePacing();
            }
        }

        static bool AnyInput()
        {
            var touchscreen = Touchscreen.current;
            if (touchscreen != null && touchscreen.primaryTouch.press.isPressed)
                return true;

            var mouse = Mouse.current;
            if (mouse != null && (mouse.leftButton.isPressed || mouse.rightButton.isPressed
                || mouse.delta.ReadValue().sqrMagnitude > 0f
                || mouse.scroll.ReadValue().sqrMagnitude > 0f))
                return true;

            var keyboard = Keyboard.current;
            return keyboard != null && keyboard.anyKey.isPressed;
        }

        /// <summary>
        /// Pushes the chosen view in closer, and with it the fog that hides its edge.
        ///
        /// The fog and the terrain's own draw distance follow the camera's clip plane, so
        /// drawing less of everything costs nothing in what the player can see.
        ///
        /// The camera's, the scene's fog and each terrain's own values are snapshotted the
        /// first time they are seen, so they come back if the setting is turned up again.
        /// </summary>
        public static void ApplyViewDistance()
        {
            var camera = Camera.main;
            _applied = camera;
            if (camera == null) return;

            // Snapshots are keyed by camera, scene and terrain, so each keeps its own value and a
            // lower setting never becomes the base for a higher one.
            if (!SceneFar.TryGetValue(camera, out var far))
                SceneFar[camera] = far = camera.farClipPlane;
            var scene = SceneManager.GetActiveScene();
            if (!SceneFog.TryGetValue(scene, out var fog))
                SceneFog[scene] = fog = (RenderSettings.fogStartDistance,
                    RenderSettings.fogEndDistance);

            GraphicsRules.Clip(far, fog.Start, fog.End,
                GraphicsRules.ViewDistances[GameSettings.ViewDistance],
                out var clipPlane, out var fogStart, out var fogEnd);

            camera.farClipPlane = clipPlane;
            // Only linear fog uses start and end distances, so other fog modes are left alone.
            if (RenderSettings.fog && RenderSettings.fogMode == FogMode.Linear)
            {
                RenderSettings.fogStartDistance = fogStart;
                RenderSettings.fogEndDistance = fogEnd;
            }

            foreach (var terrain in Terrain.activeTerrains)
            {
                if (terrain == null) continue;

                if (!SceneTerrain.TryGetValue(terrain, out var drawn))
                    SceneTerrain[terrain] = drawn = (terrain.treeDistance,
                        terrain.detailObjectDistance);

                terrain.treeDistance = Mathf.Min(drawn.Trees, clipPlane);
                // Detail objects draw to at most 40% of the clip distance; at 1000 that is 400.
                terrain.detailObjectDistance = Mathf.Min(drawn.Detail, clipPlane * 0.4f);
            }
        }
    }
}
