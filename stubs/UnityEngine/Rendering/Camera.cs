// Stand-in of the engine's Camera: a perspective projection onto the Screen's size; no picture is made.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> s_enabled = new List<Camera>();

        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);

        /// <summary>The first enabled camera tagged MainCamera, else the first enabled camera.</summary>
        public static Camera main => s_enabled.FirstOrDefault(c => c && c.gameObject.CompareTag("MainCamera")) ?? s_enabled.FirstOrDefault(c => c);
        public static Camera[] allCameras => s_enabled.Where(c => c).ToArray();

        void OnEnable() => s_enabled.Add(this);
        void OnDisable() => s_enabled.Remove(this);
        internal static void Reset() => s_enabled.Clear();

        /// <summary>
        /// The vertical field of view is fixed at 60 degrees here, while Unity's Camera takes it
        /// from its fieldOfView property.
        /// </summary>
        float FocalY => Screen.height * 0.5f / (float)System.Math.Tan(30f * Mathf.Deg2Rad);

        /// <summary>Screen pixels (origin bottom left) and z = distance along the view direction.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float z = Mathf.Abs(v.z) < 1e-6f ? 1e-6f : v.z;
            float f = FocalY;
            return new Vector3(Screen.width * 0.5f + v.x * f / z, Screen.height * 0.5f + v.y * f / z, v.z);
        }

        /// <summary>
        /// The ray starts at the camera's position here, while Unity's ScreenPointToRay starts the
        /// ray on the camera's near clip plane.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            var dir = new Vector3(position.x - Screen.width * 0.5f, position.y - Screen.height * 0.5f, FocalY);
            return new Ray(transform.position, transform.rotation * dir);
        }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public enum LightType { Point = 2 }
    public enum LightShadows { None }
    public enum FogMode { Linear = 1, ExponentialSquared = 3 }
    public enum ShadowQuality { Disable, All = 2 }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Color ambientSkyColor { get; set; } = new Color(0.5f, 0.5f, 0.5f);
        public static Light sun { get; set; }
    }

    public static class QualitySettings
    {
        static int s_level = 2;
        public static string[] names { get; } = { "Low", "Medium", "High" };
        public static int vSyncCount { get; set; } = 1;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static int GetQualityLevel() => s_level;
        /// <summary>
        /// applyExpensiveChanges is ignored and the level is only stored, while in Unity it decides
        /// whether costly changes such as anti-aliasing are applied.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => s_level = Mathf.Clamp(index, 0, names.Length - 1);
    }

    public sealed class Terrain : Behaviour
    {
        static readonly List<Terrain> s_active = new List<Terrain>();
        public static Terrain[] activeTerrains => s_active.Where(t => t).ToArray();
        public float treeDistance { get; set; } = 5000f;
        public float detailObjectDistance { get; set; } = 80f;
        void OnEnable() => s_active.Add(this);
        void OnDisable() => s_active.Remove(this);
    }
}
