using System;
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;
using Valberex.Shared;

namespace Valberex.Network
{
    /// <summary>A nation's monument at a border village: a destructible shrine that stands again with
    /// full health some time after it is toppled.</summary>
    [RequireComponent(typeof(Health), typeof(Targetable))]
    public sealed class BorderMonument : NetworkBehaviour
    {
        public const int MaxHealth = 25000;

        public const int Armor = 40;

        private static readonly List<BorderMonument> _all = new();

        [SerializeField]
        private Nation _nation = Nation.AllianceA;

        /// <summary>
        /// Negative means no rise is pending; Update and ServerRaise both rely on this.
        /// </summary>
        private float _riseAt = -1f;

        public static IReadOnlyList<BorderMonument> All => _all;

        public static bool ServerActive { get; set; }

        public static event Action<BorderMonument, NetworkObject> ServerToppled;

        public Nation Nation => _nation;

        public Health Health { get; private set; }

        public override void Awake()
        {
            base.Awake();
            Health = GetComponent<Health>();
            Health.Configure(MaxHealth, Armor);
            GetComponent<Targetable>().SetDisplayName(Data.Loc.F("{0} Anıtı", NationInfo.Name(_nation)));
        }

        /// <summary>
        /// The registry follows enable state, so a disabled monument is absent from All.
        /// </summary>
        private void OnEnable() => _all.Add(this);

        private void OnDisable() => _all.Remove(this);

        public override void OnStartServer()
        {
            base.OnStartServer();
            // The handler is attached only on the server and detached on stop, so clients never
            // schedule a rise.
            Health.ServerDied += OnDied;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            Health.ServerDied -= OnDied;
        }

        private void OnDied(NetworkObject killer)
        {
            // Rising is scheduled here and carried out in Update after 30 seconds.
            _riseAt = Time.time + 30f;
            ServerToppled?.Invoke(this, killer);
        }

        /// <summary>The host raises the monument again with full health.</summary>
        public void ServerRaise()
        {
            // Clearing the timer first stops Update from raising the monument a second time.
            _riseAt = -1f;
            Health.ServerRestoreFull();
        }

        // 30 seconds after toppling the monument stands again: the host puts it back up with full health.
        private void Update()
        {
            // IsServerInitialized keeps clients from restoring health locally.
            if (IsServerInitialized && _riseAt > 0f && Time.time >= _riseAt) ServerRaise();
        }
    }
}
