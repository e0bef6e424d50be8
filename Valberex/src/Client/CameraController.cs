using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Valberex.Network;

namespace Valberex.Client
{
    /// <summary>
    /// RuneScape-style orbit camera: holds a fixed distance and pitch behind the local
    /// player and lets the mouse orbit freely. Right drag orbits, wheel zooms. Renderers
    /// of props between camera and character are hidden (occlusion) while still casting
    /// their shadows.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public sealed class CameraController : MonoBehaviour
    {
        public static CameraController Main { get; private set; }

        [SerializeField] private float _rotateSensitivity = 0.2f;
        [SerializeField] private float _minPitch = 5f;
        [SerializeField] private float _maxPitch = 80f;
        [SerializeField] private float _minDistance = 3f;
        [SerializeField] private float _maxDistance = 20f;
        [SerializeField] private float _zoomStep = 1.5f;
        [SerializeField] private float _pivotHeight = 1.6f;
        [SerializeField] private LayerMask _obstacleMask = ~0;

        private Transform _target;
        private Camera _camera;
        private readonly HashSet<Renderer> _hidden = new();
        private readonly HashSet<Renderer> _blocking = new();
        private readonly RaycastHit[] _hits = new RaycastHit[16];
        private readonly Collider[] _near = new Collider[16];
        private const float NearHideRadius = 2.5f;
        private float _pitch = 30f;
        private float _distance = 6.5f;
        private bool _underground;
        private CameraClearFlags _clearFlags;
        private Color _background;
        private bool _fog;
        private FogMode _fogMode;
        private Color _fogColor;
        private float _fogStart;
        private float _fogEnd;
        private float _fogDensity;
        private const int OccluderLayer = 9;
        private const float UndergroundFogStart = 10f;
        private const float UndergroundFogEnd = 26f;

        // Impact shake — small, local and short-lived.
        private float _yaw;
        private float _shakeStrength;
        private float _shakeUntil;
        private float _shakeSeconds;

        /// <summary>Shakes the main camera by a blow landing at a point — falls off with
        /// distance, so your own hits are felt and far-off ones go unnoticed.</summary>
        public static void Shake(Vector3 at, float strength, float seconds)
        {
            if (Main == null || Main._target == null) return;
            // Felt strength falls off linearly to nothing at 30 units. At 15 units away half the
            // strength is felt.
            float felt = Mathf.Clamp01(1f - Vector3.Distance(at, Main._target.position) / 30f);
            if (felt <= 0f) return;
            // A new blow never weakens a shake still running: it keeps the larger of the remaining
            // strength and the new one, and restarts the timer.
            Main._shakeStrength = Mathf.Max(Main._shakeStrength * Main.ShakeLeft, strength * felt);
            Main._shakeSeconds = seconds;
            Main._shakeUntil = Time.time + seconds;
        }

        /// <summary>
        /// Fraction of the shake still to run, from 1 down to 0. It is 0 before the first shake.
        /// </summary>
        private float ShakeLeft => _shakeSeconds > 0f ? Mathf.Clamp01((_shakeUntil - Time.time) / _shakeSeconds) : 0f;

        /// <summary>Horizontal bearing the camera looks along, degrees — the walk direction is steered from it.</summary>
        public float Yaw => _yaw;

        private void Awake()
        {
            Main = this;
            _camera = GetComponent<Camera>();
        }

        private void OnDestroy()
        {
            if (Main == this) Main = null;
            // Restores hidden props and the scene fog, so a destroyed camera never leaves the
            // world altered.
            ShowAll(_hidden);
            SetUnderground(false);
        }

        public void SetTarget(Transform target)
        {
            _target = target;
            // Starts behind the target's own facing.
            _yaw = target.eulerAngles.y;
        }

        private void LateUpdate()
        {
            if (_target == null) return;

            var mouse = Mouse.current;
            if (mouse != null)
            {
                if (mouse.rightButton.isPressed)
                {
                    var delta = mouse.delta.ReadValue();
                    _yaw += delta.x * _rotateSensitivity;
                    _pitch = Mathf.Clamp(_pitch - delta.y * _rotateSensitivity, _minPitch, _maxPitch);
                }
                float scroll = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(scroll) > 0.01f)
                    _distance = Mathf.Clamp(_distance - Mathf.Sign(scroll) * _zoomStep, _minDistance, _maxDistance);
            }

            var pivot = _target.position + Vector3.up * _pivotHeight;
            var rotation = Quaternion.Euler(_pitch, _yaw, 0f);
            var back = rotation * Vector3.back;

            // Pull in front of anything between the character and the desired spot so the
            // camera never sits inside rock or piles parked along its path.
            float dist = _distance;
            // The occluder layer is left out so hideable props hide instead of pulling the camera
            // in. The 0.5 floor stops the camera from collapsing into the pivot.
            if (Physics.SphereCast(pivot, 0.2f, back, out var hit, _distance, _obstacleMask & ~(1 << OccluderLayer), QueryTriggerInteraction.Ignore))
                dist = Mathf.Max(hit.distance, 0.5f);

            // Shake is a short jitter laid on top of the framed position.
            var shake = Vector3.zero;
            float left = ShakeLeft;
            if (left > 0f)
            {
                float t = Time.time * 38f;
                // Two noise samples on separate axes give a jitter that is not correlated between
                // directions, offset by about ±strength at full remaining time.
                shake = (transform.right * (Mathf.PerlinNoise(t, 0.3f) - 0.5f) + transform.up * (Mathf.PerlinNoise(0.7f, t) - 0.5f)) * (2f * _shakeStrength * left);
            }

            transform.SetPositionAndRotation(pivot + back * dist + shake, rotation);

            // Runs after the camera is placed, so the near-overlap check uses this frame's
            // position.
            HideOccluders(pivot, back, dist);

            // Underground: black background and close fog that follows the camera distance.
            var zone = Zone.At(_target.position);
            SetUnderground(zone != null && zone.Underground);
            if (_underground)
            {
                // Fog is measured from the camera, so the offset by the pull-in distance keeps the
                // fog band the same distance from the character.
                RenderSettings.fogStartDistance = dist + UndergroundFogStart;
                RenderSettings.fogEndDistance = dist + UndergroundFogEnd;
            }
        }

        private void HideOccluders(Vector3 pivot, Vector3 back, float distance)
        {
            _blocking.Clear();
            const int occluderMask = 1 << OccluderLayer;

            int hitCount = Physics.SphereCastNonAlloc(pivot, 0.35f, back, _hits, distance, occluderMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hitCount; i++)
                foreach (var renderer in PieceOf(_hits[i].collider.transform).GetComponentsInChildren<Renderer>())
                    _blocking.Add(renderer);

            int nearCount = Physics.OverlapSphereNonAlloc(transform.position, NearHideRadius, _near, occluderMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < nearCount; i++)
                foreach (var renderer in PieceOf(_near[i].transform).GetComponentsInChildren<Renderer>())
                    _blocking.Add(renderer);

            // Release pieces nothing blocks any more.
            _hidden.RemoveWhere(r =>
            {
                if (r == null) return true;
                if (_blocking.Contains(r)) return false;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                return true;
            });

            foreach (var renderer in _blocking)
            {
                // Only newly blocking renderers are switched, so ones already hidden are not
                // written each frame.
                if (!_hidden.Add(renderer)) continue;
                // ShadowsOnly hides the mesh but keeps its shadow on the ground.
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            }
        }

        /// <summary>Climbs from a collider to the topmost occluder-layer ancestor — the whole placed piece.</summary>
        private static Transform PieceOf(Transform t)
        {
            while (t.parent != null && t.parent.gameObject.layer == OccluderLayer) t = t.parent;
            return t;
        }

        private static void ShowAll(HashSet<Renderer> renderers)
        {
            foreach (var renderer in renderers)
                if (renderer != null) renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderers.Clear();
        }

        /// <summary>Swaps the background and fog for a black, foggy view underground and restores them on the way out.</summary>
        private void SetUnderground(bool underground)
        {
            // Acts only on a change, so the saved scene fog is captured once on entry and not
            // overwritten with the black values.
            if (underground == _underground || _camera == null) return;
            _underground = underground;
            if (underground)
            {
                _clearFlags = _camera.clearFlags;
                _background = _camera.backgroundColor;
                (_fog, _fogMode, _fogColor, _fogStart, _fogEnd, _fogDensity) =
                    (RenderSettings.fog, RenderSettings.fogMode, RenderSettings.fogColor,
                     RenderSettings.fogStartDistance, RenderSettings.fogEndDistance, RenderSettings.fogDensity);

                _camera.clearFlags = CameraClearFlags.SolidColor;
                _camera.backgroundColor = Color.black;
                RenderSettings.fog = true;
                RenderSettings.fogMode = FogMode.Linear;
                RenderSettings.fogColor = Color.black;
            }
            else
            {
                _camera.clearFlags = _clearFlags;
                _camera.backgroundColor = _background;
                RenderSettings.fog = _fog;
                RenderSettings.fogMode = _fogMode;
                RenderSettings.fogColor = _fogColor;
                RenderSettings.fogStartDistance = _fogStart;
                RenderSettings.fogEndDistance = _fogEnd;
                RenderSettings.fogDensity = _fogDensity;
            }
        }
    }
}
