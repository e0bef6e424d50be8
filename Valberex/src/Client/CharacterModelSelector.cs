using UnityEngine;
using Valberex.Network;

namespace Valberex.Client
{
    /// <summary>
    /// Picks the class model from the player's class and switches it whenever the synced
    /// class changes. Applied on every client (including the owner), from the replicated class.
    /// </summary>
    [RequireComponent(typeof(PlayerIdentity))]
    public sealed class CharacterModelSelector : MonoBehaviour
    {
        [SerializeField] private GameObject[] _classModels = new GameObject[0];
        private PlayerIdentity _identity;
        private int _shown = -1;

        private void Awake() => _identity = GetComponent<PlayerIdentity>();

        private void Update()
        {
            // The first model corresponds to class value 1.
            int index = (int)_identity.Class - 1;
            // Skips when nothing changed, and ignores class values with no matching model, such as
            // 0 or one past the array.
            if (index == _shown || index < 0 || index >= _classModels.Length) return;
            for (int i = 0; i < _classModels.Length; i++)
                _classModels[i].SetActive(i == index);
            _shown = index;
        }
    }
}
