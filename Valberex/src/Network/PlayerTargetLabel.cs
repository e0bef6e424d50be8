/*
 * Keeps the Targetable's shown name and level in step with PlayerIdentity and PlayerStats every
 * frame.
 */
using Valberex.Shared;
using UnityEngine;
namespace Valberex.Network
{
    [RequireComponent(typeof(Targetable), typeof(PlayerIdentity), typeof(PlayerStats))]
    public sealed class PlayerTargetLabel : MonoBehaviour
    {
        private Targetable _targetable;
        private PlayerIdentity _identity;
        private PlayerStats _stats;
        private void Awake()
        {
            _targetable = GetComponent<Targetable>();
            _identity = GetComponent<PlayerIdentity>();
            _stats = GetComponent<PlayerStats>();
        }
        private void Update()
        {
            // The name is set only when it differs; the level is assigned every frame.
            if (_targetable.DisplayName != _identity.DisplayName) _targetable.SetDisplayName(_identity.DisplayName);
            _targetable.Level = _stats.Level;
        }
    }
}
