// Stand-in of the engine's ScriptableObject: data assets made in code or read by Resources.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Wake(so);
            return so;
        }

        internal static void Wake(ScriptableObject so)
        {
            EngineLoop.Register(so);
            Lifecycle.Send(so, "Awake");
            Lifecycle.Send(so, "OnEnable");
        }
    }
}
