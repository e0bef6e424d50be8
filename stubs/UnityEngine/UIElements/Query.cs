// Stand-in of the engine's UI toolkit: queries over an element and its descendants by type, name and classes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>Matches, in tree order, the element itself and every descendant of type T with the name (if given) and all the classes.</summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly string _name;
        private readonly string[] _classes;

        public UQueryBuilder(VisualElement root, string name, string[] classes)
        {
            _root = root;
            _name = name;
            _classes = classes ?? Array.Empty<string>();
        }

        private IEnumerable<T> Matches()
        {
            var name = _name;
            var classes = _classes;
            return _root.SelfAndDescendants().OfType<T>()
                .Where(e => (name == null || e.name == name) && classes.All(c => c == null || e.ClassListContains(c)));
        }

        public List<T> ToList() => Matches().ToList();
        public T First() => Matches().FirstOrDefault();
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, classes).First();

        public static VisualElement Q(this VisualElement e, string name = null, params string[] classes) =>
            new UQueryBuilder<VisualElement>(e, name, classes).First();

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, classes);

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, params string[] classes) =>
            new UQueryBuilder<VisualElement>(e, name, classes);
    }
}
