using UnityEngine;

namespace Valberex.Network
{
    /// <summary>
    /// When HP reaches zero the colliders are switched off at once (otherwise
    /// the next attack stops on a dead body) and the renderers are hidden after
    /// a short delay. Both come back when it is alive again.
    /// </summary>
    [RequireComponent(typeof(Health))]
    public sealed class HideWhenDead : MonoBehaviour
    {
        [SerializeField] private float _hideDelay = 3f;

        private Health _health;
        private Renderer[] _renderers;
        private Collider[] _colliders;
        private bool _alive = true;
        private float _hideAt = float.MaxValue;

        private void Awake()
        {
            _health = GetComponent<Health>();
            // Inactive renderers are included so hidden parts stay hidden. Only active colliders
            // are collected.
            _renderers = GetComponentsInChildren<Renderer>(true);
            _colliders = GetComponentsInChildren<Collider>();
        }

        private void Update()
        {
            var alive = _health.IsAlive;
            if (alive != _alive)
            {
                _alive = alive;
                foreach (var body in _colliders) body.enabled = alive;
                if (alive) SetVisible(true);
                // A death schedules the hide. A revive cancels any pending hide.
                _hideAt = alive ? float.MaxValue : Time.time + _hideDelay;
            }

            if (!alive && Time.time >= _hideAt)
            {
                SetVisible(false);
                _hideAt = float.MaxValue;
            }
        }

        private void SetVisible(bool visible)
        {
            // forceRenderingOff leaves the objects active, so scripts on them keep running.
            foreach (var renderer in _renderers) renderer.forceRenderingOff = !visible;
        }
    }
}
