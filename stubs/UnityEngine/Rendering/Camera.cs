// Stand-in of the engine's Camera: a perspective projection onto the Screen's size; no picture is made.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> s_enabled = new List<Camera>();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>The first enabled camera tagged MainCamera, else the first enabled camera.</summary>
        public static Camera main => s_enabled.FirstOrDefault(c => c && c.CompareTag("MainCamera")) ?? s_enabled.FirstOrDefault(c => c);
        public static Camera[] allCameras => s_enabled.Where(c => c).ToArray();
        public static int allCamerasCount => s_enabled.Count;

        void OnEnable() => s_enabled.Add(this);
        void OnDisable() => s_enabled.Remove(this);
        internal static void Reset() => s_enabled.Clear();

        float FocalY => Screen.height * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>Screen pixels (origin bottom left) and z = distance along the view direction.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            if (orthographic)
            {
                float k = Screen.height * 0.5f / orthographicSize;
                return new Vector3(Screen.width * 0.5f + v.x * k, Screen.height * 0.5f + v.y * k, v.z);
            }
            float z = Mathf.Abs(v.z) < 1e-6f ? 1e-6f : v.z;
            float f = FocalY;
            return new Vector3(Screen.width * 0.5f + v.x * f / z, Screen.height * 0.5f + v.y * f / z, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 local = orthographic
                ? new Vector3((position.x - Screen.width * 0.5f) * orthographicSize * 2f / Screen.height, (position.y - Screen.height * 0.5f) * orthographicSize * 2f / Screen.height, position.z)
                : new Vector3((position.x - Screen.width * 0.5f) * position.z / FocalY, (position.y - Screen.height * 0.5f) * position.z / FocalY, position.z);
            return transform.position + transform.rotation * local;
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            if (orthographic) return new Ray(ScreenToWorldPoint(new Vector3(position.x, position.y, nearClipPlane)), transform.forward);
            var dir = new Vector3(position.x - Screen.width * 0.5f, position.y - Screen.height * 0.5f, FocalY);
            return new Ray(transform.position, transform.rotation * dir);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var s = WorldToScreenPoint(position);
            return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z);
        }
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None, Hard, Soft }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum ShadowQuality { Disable, HardOnly, All }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Color ambientSkyColor { get; set; } = Color.gray;
        public static Color ambientLight { get; set; } = Color.gray;
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
    }

    public static class QualitySettings
    {
        static int s_level = 2;
        public static string[] names { get; } = { "Low", "Medium", "High" };
        public static int vSyncCount { get; set; } = 1;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 50f;
        public static int antiAliasing { get; set; }
        public static float lodBias { get; set; } = 1f;
        public static int GetQualityLevel() => s_level;
        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => s_level = Mathf.Clamp(index, 0, names.Length - 1);
    }

    public sealed class Terrain : Behaviour
    {
        static readonly List<Terrain> s_active = new List<Terrain>();
        public static Terrain[] activeTerrains => s_active.Where(t => t).ToArray();
        public static Terrain activeTerrain => activeTerrains.FirstOrDefault();
        public float treeDistance { get; set; } = 5000f;
        public float detailObjectDistance { get; set; } = 80f;
        public float SampleHeight(Vector3 worldPosition) => transform.position.y;
        void OnEnable() => s_active.Add(this);
        void OnDisable() => s_active.Remove(this);
    }
}
