using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

namespace Valberex.Network
{
    /// <summary>
    /// Makes a character selectable by other players' click-targeting. Present on players and mobs;
    /// mob entries can be given a level and name at spawn.
    /// </summary>
    [RequireComponent(typeof(Health), typeof(NetworkObject))]
    public sealed class Targetable : MonoBehaviour
    {
        [SerializeField] private string _displayName = "Monster";

        /// <summary>
        /// Enabled instances only, kept by OnEnable and OnDisable.
        /// </summary>
        private static readonly List<Targetable> _all = new List<Targetable>();

        /// <summary>Active selectables, used to resolve mouse raycasts to a network target.</summary>
        public static IReadOnlyList<Targetable> All => _all;

        public string DisplayName => _displayName;
        /// <summary>
        /// Settable from outside so spawners can assign a mob's level after creation.
        /// </summary>
        public int Level { get; set; }
        public Health Health { get; private set; }
        public NetworkObject NetworkObject { get; private set; }

        /// <summary>
        /// Valid only once Awake has cached the NetworkObject.
        /// </summary>
        public int Id => NetworkObject.ObjectId;

        public void SetDisplayName(string displayName)
        {
            _displayName = displayName;
        }

        private void Awake()
        {
            Health = GetComponent<Health>();
            NetworkObject = GetComponent<NetworkObject>();
        }

        private void OnEnable() => _all.Add(this);
        private void OnDisable() => _all.Remove(this);
    }
}
