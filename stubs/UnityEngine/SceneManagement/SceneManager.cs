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
        public int handle => _handle;
        public int buildIndex => -1;
        public bool isLoaded => _handle != 0;
        public bool IsValid() => _handle != 0;

        public bool Equals(Scene other) => _handle == other._handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => _handle;
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public override string ToString() => _name;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        static int s_handles;
        static Scene s_active = new Scene(++s_handles, "Main");

        public static int sceneCount => 1;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => s_active;

        /// <summary>Records the scene as the active one and raises the load events.</summary>
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var previous = s_active;
            s_active = new Scene(++s_handles, sceneName);
            sceneLoaded?.Invoke(s_active, mode);
            activeSceneChanged?.Invoke(previous, s_active);
        }

        internal static void Reset() => s_active = new Scene(++s_handles, "Main");
    }
}
