using System;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using Valberex.Core;
using Valberex.Data;
using Valberex.Shared;

namespace Valberex.Network
{
    /// <summary>
    /// The basic attack. The client names a target; the server swings at it at the class's
    /// interval whenever it is in reach, rolls the damage and asks Attackability first, so a
    /// client can neither speed up its swings nor hit what it may not.
    /// </summary>
    [RequireComponent(typeof(PlayerIdentity), typeof(PlayerStats), typeof(PlayerInventory))]
    public sealed class PlayerCombat : NetworkBehaviour, IAttackEvents
    {
        /// <summary>Reach allowed beyond the attack range, for drift between client and server.</summary>
        const float RangeTolerance = 1f;

        public event Action AttackPerformed;

        PlayerIdentity _identity;
        PlayerStats _stats;
        PlayerInventory _inventory;
        Health _health;
        readonly System.Random _rng = new();
        double _nextSwing;

        /// <summary>Server: what this character is attacking, or null.</summary>
        public Health ServerTarget { get; private set; }

        /// <summary>Client: what the owner asked to attack, or null.</summary>
        public Health ClientTarget { get; private set; }

        public bool IsAutoAttacking => ClientTarget != null;

        /// <summary>The class's basic attack with the worn weapon.</summary>
        public BasicAttack Attack => ClassRules.Attack(_identity.Class, WornWeaponType());
        public int MinDamage => Attack.MinDamage;
        public int MaxDamage => Attack.MaxDamage;
        public float AttackRange => Attack.Range;

        public override void Awake()
        {
            base.Awake();
            _identity = GetComponent<PlayerIdentity>();
            _stats = GetComponent<PlayerStats>();
            _inventory = GetComponent<PlayerInventory>();
            _health = GetComponent<Health>();
        }

        WeaponType WornWeaponType()
        {
            var weapon = _inventory.WeaponItemId != 0 ? ItemCatalog.Instance.Get(_inventory.WeaponItemId) : null;
            return weapon != null ? weapon.WeaponType : WeaponType.None;
        }

        /// <summary>Owner: start attacking a target; a target that may not be hit is refused here already.</summary>
        public void RequestAttack(Health target)
        {
            if (target == null) return;
            var check = Attackability.Check(NetworkObject, target);
            if (check != AttackCheck.Ok)
            {
                var why = Attackability.Explain(check);
                if (why != null) PlayerStats.ShowLocalMessage(why);
                return;
            }
            ClientTarget = target;
            ServerAttack(target.NetworkObject);
        }

        /// <summary>Owner: stop attacking.</summary>
        public void RequestStop()
        {
            if (ClientTarget == null) return;
            ClientTarget = null;
            ServerStop();
        }

        [ServerRpc]
        void ServerAttack(NetworkObject targetObject)
        {
            if (!PlayerGuard.Allow(this)) return;
            var target = targetObject != null ? targetObject.GetComponent<Health>() : null;
            ServerSetTarget(target != null && Attackability.CanAttack(NetworkObject, target) ? target : null);
        }

        [ServerRpc]
        void ServerStop()
        {
            if (!PlayerGuard.Allow(this)) return;
            ServerTarget = null;
        }

        /// <summary>Server: set or clear the target (bots, and the owner's requests).</summary>
        public void ServerSetTarget(Health target)
        {
            ServerTarget = target;
            // The owner's client learns that the attack ended, so it stops chasing.
            if (target == null && Owner.IsValid) TargetStopped(Owner);
        }

        void Update()
        {
            if (!IsServerInitialized || ServerTarget == null) return;
            var target = ServerTarget;
            if (!_health.IsAlive || !target.IsSpawned || !Attackability.CanAttack(NetworkObject, target))
            {
                ServerSetTarget(null);
                return;
            }

            var attack = Attack;
            if (target.ReachDistance(transform.position) > attack.Range + RangeTolerance) return;
            double now = Time.timeAsDouble;
            if (now < _nextSwing) return;
            _nextSwing = now + attack.Interval;

            // The stats' damage bonus (level, strength, equipment, buff) adds to both ends.
            int bonus = _stats.DamageBonus;
            target.ServerApplyDamage(
                CombatMath.RollDamage(attack.MinDamage + bonus, attack.MaxDamage + bonus, target.Defense, _rng),
                NetworkObject);
            ObserversAttackPerformed();
        }

        [TargetRpc]
        void TargetStopped(NetworkConnection connection) => ClientTarget = null;

        [ObserversRpc]
        void ObserversAttackPerformed() => AttackPerformed?.Invoke();
    }
}
