// Stand-in of the engine's SceneManager: records the loaded scene; scenes hold nothing here (the host builds the world in code).
using System;

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene : IEquatable<Scene>
    {
        readonly int _handle;
        readonly string _name;
        internal Scene(int handle, string name) { _handle = handle; _name = name; }

        public string name => _name;

        public bool Equals(Scene other) => _handle == other._handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => _handle;
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public override string ToString() => _name;
    }

    public static class SceneManager
    {
        static int s_handles;
        static Scene s_active = new Scene(++s_handles, "Main");

        public static Scene GetActiveScene() => s_active;

        /// <summary>Records the scene as the active one.</summary>
        public static void LoadScene(string sceneName) => s_active = new Scene(++s_handles, sceneName);

        internal static void Reset() => s_active = new Scene(++s_handles, "Main");
    }
}
