// Stand-in of the engine's render pipeline and player loop namespaces: the scripts import them and use nothing from them.
namespace UnityEngine.Rendering.Universal
{
    /// <summary>The pipeline's per-camera settings; nothing is read from it.</summary>
    public sealed class UniversalAdditionalCameraData : MonoBehaviour { }
}

namespace UnityEngine.LowLevel
{
    /// <summary>The engine's frame loop description; EngineLoop drives the frames here.</summary>
    public static class PlayerLoop { }
}
