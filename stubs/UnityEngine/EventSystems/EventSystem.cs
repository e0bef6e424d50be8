// Stand-in of the engine's event system for scene UI: there is no scene UI, so the pointer is never over it.
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        /// <summary>The enabled event system, if a scene holds one.</summary>
        public static EventSystem current { get; set; }

        public bool IsPointerOverGameObject() => false;

        private void OnEnable() => current = this;

        private void OnDisable()
        {
            if (current == this) current = null;
        }
    }
}
