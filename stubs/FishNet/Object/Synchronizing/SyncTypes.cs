// Working replacement of the networking library: server and clients read the same instance, so
// a value set is already "synchronized"; OnChange is raised once per change.
using System.Collections;
using System.Collections.Generic;

namespace FishNet.Object.Synchronizing
{
    public class SyncVar<T>
    {
        public delegate void OnChanged(T prev, T next, bool asServer);

        /// <summary>Raised when Value changes; asServer is true while this process runs the server.</summary>
        public event OnChanged OnChange;

        private T _value;

        public SyncVar() { }

        public SyncVar(T initialValue) => _value = initialValue;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                T prev = _value;
                _value = value;
                OnChange?.Invoke(prev, value, InstanceFinder.ServerManager?.Started == true);
            }
        }
    }

    public class SyncList<T> : IReadOnlyList<T>
    {
        private readonly List<T> _items = new List<T>();

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(T item) => _items.Add(item);

        public void RemoveAt(int index) => _items.RemoveAt(index);

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
