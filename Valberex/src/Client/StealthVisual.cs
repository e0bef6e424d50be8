using UnityEngine;
using Valberex.Network;
using Valberex.Shared;

namespace Valberex.Client
{
    /// <summary>
    /// Gizlenmiş karakterleri yerel oyuncunun ekranında görünmez yapar: GM gizliliği herkese karşı,
    /// gizlenme ise yalnız başka ulustan oyunculara karşı. Yerel oyuncunun kendi karakteri hep görünür.
    /// Yalnız görüntüyü etkiler.
    /// </summary>
    [RequireComponent(typeof(Health))]
    public sealed class StealthVisual : MonoBehaviour
    {
        private Health _health;
        private PlayerIdentity _identity;
        private bool _shownHidden;

        private void Awake()
        {
            _health = GetComponent<Health>();
            _identity = GetComponent<PlayerIdentity>();
            // Batch mode renders nothing, so this component stays off there.
            if (Application.isBatchMode) enabled = false;
        }

        /// <summary>Görünürlük değiştiğinde bütün alt renderer'ları açar ya da kapatır.</summary>
        private void LateUpdate()
        {
            PlayerController local = PlayerController.Local;
            PlayerIdentity localIdentity = local != null ? local.GetComponent<PlayerIdentity>() : null;

            // A null local identity lets only GM hiding take effect. The local player's own
            // character is never hidden.
            bool invisible = localIdentity != _identity &&
                             (_health.IsGmHidden || (_health.IsHidden && localIdentity != null && localIdentity.Nation != _identity.Nation));
            // Renderers are touched when visibility changes, and every frame while hidden so that
            // a renderer shown or added meanwhile stays hidden too. Because the starting state is
            // visible, nothing is changed until the character first becomes invisible.
            if (invisible == _shownHidden && !invisible) return;
            _shownHidden = invisible;

            // forceRenderingOff keeps objects active and only skips drawing. Inactive children are
            // included, so one hidden and then deactivated is drawn again once it returns.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                renderer.forceRenderingOff = invisible;
        }
    }
}
