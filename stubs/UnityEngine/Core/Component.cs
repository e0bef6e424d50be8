// Stand-in of the engine's Component and Behaviour: parts that live on a GameObject.

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Component, this one has no tag, CompareTag, GetComponents or SendMessage.
    /// </summary>
    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken, onEnabledCalled, started;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name; set { if (owner != null) owner.name = value; } }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (owner == null || destroyed || !owner.activeInHierarchy) return;
                if (value) Lifecycle.Enable(this);
                else Lifecycle.Disable(this);
            }
        }

        public bool isActiveAndEnabled => _enabled && owner != null && !destroyed && owner.activeInHierarchy && onEnabledCalled;
    }
}
