using System;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using Valberex.Core;

namespace Valberex.Network
{
    /// <summary>
    /// Server authoritative hit points for anything that can be hurt.
    /// Observers see the current value and a floating number for each hit.
    ///
    /// Damage is only ever applied on the server; clients receive the result.
    /// A client cannot lower another character's HP by scripting it.
    /// </summary>
    public sealed class Health : NetworkBehaviour
    {
        [SerializeField] private int _max = 100;
        [SerializeField] private int _defense;

        public readonly SyncVar<int> _current = new SyncVar<int>();

        /// <summary>
        /// Server's max, synced so a client shows the real value.
        /// </summary>
        public readonly SyncVar<int> _syncedMax = new SyncVar<int>();

        /// <summary>
        /// Maximum HP: the synced value once the server has set it, the
        /// serialized one before that.
        /// </summary>
        public int Max => _syncedMax.Value > 0 ? _syncedMax.Value : _max;

        /// <summary>
        /// How hard it is to hurt this character, read by the attacker's damage
        /// roll. Server side only -- a client cannot raise its own defense.
        /// </summary>
        public int Defense => _defense;
        public int Current => _current.Value;
        public bool IsAlive => _current.Value > 0;

        public readonly SyncVar<bool> _gmHidden = new SyncVar<bool>();

        /// <summary>A game master walking unseen: hidden from every player and from bots.</summary>
        public bool IsGmHidden => _gmHidden.Value;

        /// <summary>Hidden from enemies; a game master's hiding is the only hiding there is.</summary>
        public bool IsHidden => _gmHidden.Value;

        /// <summary>Server only.</summary>
        public void ServerSetGmHidden(bool hidden) => _gmHidden.Value = hidden;

        /// <summary>When this was last struck, in game time.</summary>
        public float LastDamagedTime { get; private set; } = -999f;

        /// <summary>Radius of an ordinary character's body, in metres.</summary>
        private const float NormalBodyRadius = 0.5f;

        private float _extraReach = -1f;

        /// <summary>
        /// How far this character's body reaches beyond an ordinary one, in
        /// metres. Read once from the capsule and its scale, then kept.
        /// </summary>
        public float ExtraReach
        {
            get
            {
                // A negative value marks "not computed yet". The result is cached on first read,
                // so later scale changes are not picked up.
                if (_extraReach < 0f)
                {
                    var body = GetComponent<CapsuleCollider>();
                    var radius = body != null
                        ? body.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.z)
                        : NormalBodyRadius;
                    // Example: capsule radius 0.5 at scale 2 gives 1.0 - 0.5 = 0.5 m extra. Bodies
                    // smaller than normal give 0, never a negative value.
                    _extraReach = Mathf.Max(0f, radius - NormalBodyRadius);
                }
                return _extraReach;
            }
        }

        /// <summary>
        /// Horizontal distance from a point to the edge of this character's body.
        /// </summary>
        public float ReachDistance(Vector3 from)
            => Mathf.Max(0f, Geometry.HorizontalDistance(from, transform.position) - ExtraReach);

        /// <summary>Fired on the server after damage is applied. Arg is the attacker.</summary>
        public event Action<NetworkObject> ServerDamaged;

        /// <summary>Fired on the server when current reaches zero.</summary>
        public event Action<NetworkObject> ServerDied;

        /// <summary>
        /// Fired on every client that sees this character take a hit.
        /// Used for floating numbers; damage itself is still server decided.
        /// </summary>
        public static event Action<Health, int> DamageShown;

        /// <summary>
        /// Server only. Sets max before spawn so the first sync is correct.
        /// </summary>
        public void Configure(int max, int defense)
        {
            _max = max;
            _defense = defense;
        }

        private int _initialCurrent = -1;

        /// <summary>
        /// Server only, before the object spawns. Used when a character is
        /// logging back in and should keep the HP it had when they left,
        /// instead of starting exactly full.
        /// </summary>
        public void SetInitialCurrent(int value) => _initialCurrent = value;

        public override void OnStartServer()
        {
            base.OnStartServer();
            _syncedMax.Value = _max;
            // A stored value of 0 or less means start full. A stored value above max is capped:
            // 150 with max 100 starts at 100.
            _current.Value = _initialCurrent > 0 ? Mathf.Min(_initialCurrent, _max) : _max;
        }

        /// <summary>Server only. Grows or shrinks with level and equipment.</summary>
        public void ServerSetMax(int max)
        {
            _max = Mathf.Max(1, max);
            // Before spawn this only stores the value; OnStartServer publishes it.
            if (!IsServerInitialized) return;

            _syncedMax.Value = _max;
            if (_current.Value > _max) _current.Value = _max;
        }

        /// <summary>Server only. Defense changes when the worn gear does.</summary>
        public void ServerSetDefense(int defense) => _defense = Mathf.Max(0, defense);

        /// <summary>Server only. Ignores damage once dead.</summary>
        public void ServerApplyDamage(int amount, NetworkObject attacker)
        {
            if (!IsServerInitialized || !IsAlive || amount <= 0) return;

            // Only the HP actually removed is recorded. A 30-point hit on 10 HP puts 10 in the
            // ledger, while the floating number still shows 30.
            var taken = Mathf.Min(amount, _current.Value);
            _current.Value -= taken;

            LastDamagedTime = UnityEngine.Time.time;

            if (attacker != null)
            {
                _damageLedger[attacker] = _damageLedger.TryGetValue(attacker, out var previous)
                    ? previous + taken
                    : taken;
            }

            ObserversShowDamage(amount);

            ServerDamaged?.Invoke(attacker);
            // Fires once per life, because later hits are rejected by the IsAlive check.
            if (_current.Value == 0)
                ServerDied?.Invoke(attacker);
        }

        /// <summary>Server only.</summary>
        public void ServerHeal(int amount)
        {
            if (!IsServerInitialized || !IsAlive || amount <= 0) return;
            _current.Value = Mathf.Min(Max, _current.Value + amount);
        }

        // Damage dealt during the current fight, used to split the reward by damage.
        private readonly Dictionary<NetworkObject, int> _damageLedger = new Dictionary<NetworkObject, int>();

        /// <summary>Server only.</summary>
        public void ServerRestoreFull()
        {
            if (!IsServerInitialized) return;
            // A full restore starts a new fight, so earlier attackers lose their share.
            _damageLedger.Clear();
            _current.Value = Max;
        }

        /// <summary>
        /// Server only. Returns and clears accumulated damage for a kill,
        /// so reward can be split by each player's damage dealt.
        /// </summary>
        public Dictionary<NetworkObject, int> ServerTakeDamageLedger()
        {
            // The caller receives its own copy. The ledger is emptied so that a single kill is
            // rewarded only once.
            var copy = new Dictionary<NetworkObject, int>(_damageLedger);
            _damageLedger.Clear();
            return copy;
        }

        [ObserversRpc]
        private void ObserversShowDamage(int amount)
        {
            DamageShown?.Invoke(this, amount);
        }
    }
}
