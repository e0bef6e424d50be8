/*
 * Lets a player use and rank up the skills of their own class over FishNet. The owning client
 * checks a cast locally (class, target, level, mana, cooldown, range) and sends ServerCast. The
 * server repeats the same SkillRules check with its own ranks, its own cooldowns and a range
 * tolerance, spends the mana, starts the cooldown and applies the effect by skill kind. It then
 * tells the owner to start its client cooldown and tells observers to draw the effect. Ranks live
 * in a server dictionary that is pushed to the owner as parallel arrays, and in both copies a
 * missing entry means rank 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using Valberex.Core;
using Valberex.Data;
using Valberex.Server;
using Valberex.Shared;
using UnityEngine;
using UnityEngine.AI;

namespace Valberex.Network
{
    // Skill USE. No cast time — the chosen skill animates immediately and the
    // server resolves it. A cast for a skill of another class is ignored.
    // Mana is exact, cooldowns run on the server's clock, and nearby players
    // see the effect.
    [RequireComponent(typeof(PlayerStats), typeof(PlayerCombat), typeof(Health))]
    public sealed class PlayerSkills : NetworkBehaviour
    {
        public const int HotbarCodeOffset = 10000;

        // Every observer draws the effect, caster included.
        public static event Action<SkillDefinition, PlayerSkills, Transform, Vector3> ClientCast;

        PlayerStats _stats;
        PlayerCombat _combat;
        PlayerIdentity _identity;
        Health _health;

        /// <summary>
        /// Server cooldowns run on the server's clock. The client set is started only from
        /// TargetCastAccepted, so a rejected cast leaves the client's cooldown ready.
        /// </summary>
        readonly SkillCooldowns _serverCooldowns = new SkillCooldowns();
        public SkillCooldowns ClientCooldowns { get; } = new SkillCooldowns();

        // Each rank raises a skill's power; rank 1 is the default.
        readonly Dictionary<int, int> _ranks = new();
        /// <summary>
        /// Client mirror of _ranks, fully replaced by each TargetRanks and read only for display
        /// and the client-side check.
        /// </summary>
        readonly Dictionary<int, int> _clientRanks = new();

        /// <summary>
        /// Added to the skill's range only on the server check, so the server accepts one extra
        /// unit of reach (range 5 is checked against 6).
        /// </summary>
        const float RangeTolerance = 1f;
        /// <summary>
        /// Projectile travel time is distance divided by this speed: a target 10 units away is hit
        /// 0.5 s after the cast.
        /// </summary>
        const float ProjectileSpeed = 20f;
        /// <summary>
        /// A dash lands this far short of the target, measured horizontally.
        /// </summary>
        const float DashStopDistance = 1.4f;

        /// <summary>
        /// One generator shared by every damage roll this component makes.
        /// </summary>
        readonly System.Random _rng = new();
        PlayerMotor _motor;
        MovementValidator _validator;

        public event Action ClientRanksChanged;

        /// <summary>
        /// PlayerIdentity, PlayerMotor and MovementValidator are not in RequireComponent; of these
        /// only the validator is null-checked before use.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            _stats = GetComponent<PlayerStats>();
            _combat = GetComponent<PlayerCombat>();
            _identity = GetComponent<PlayerIdentity>();
            _health = GetComponent<Health>();
            _motor = GetComponent<PlayerMotor>();
            _validator = GetComponent<MovementValidator>();
        }

        #region Ranks

        // Start from validated saved ranks. Unknown or invalid entries are ignored.
        public void ServerPrepare(IEnumerable<SkillRankDto> skills)
        {
            // Cleared first so a repeated prepare keeps no ranks from an earlier session.
            _ranks.Clear();
            foreach (var saved in skills)
            {
                if (SkillCatalog.Instance.Get(saved.SkillId) == null) continue;
                if (!NameRules.IsValidSkillRank(saved.SkillId, saved.Rank)) continue;
                // Rank 1 is the default and is never stored, which keeps both dictionaries limited
                // to raised ranks.
                if (saved.Rank > 1) _ranks[saved.SkillId] = saved.Rank;
            }
        }

        /// <summary>
        /// Holds only the raised ranks; skills at rank 1 are omitted, and ServerPrepare treats an
        /// absent entry the same way on reload.
        /// </summary>
        public List<SkillRankDto> ServerSnapshot()
        {
            var list = new List<SkillRankDto>();
            foreach (var saved in _ranks)
                list.Add(new SkillRankDto { SkillId = saved.Key, Rank = saved.Value });
            return list;
        }

        int RankOf(int skillId) => _ranks.TryGetValue(skillId, out var rank) ? rank : 1;
        public int ClientRank(int skillId) => _clientRanks.TryGetValue(skillId, out var rank) ? rank : 1;
        /// <summary>
        /// Uses the caller's level with the synced ranks, so the result is only as fresh as the
        /// last TargetRanks.
        /// </summary>
        public int ClientAvailablePoints(int level) =>
            SkillRankRules.AvailablePoints(level, _clientRanks.Values);

        int ServerAvailablePoints() => SkillRankRules.AvailablePoints(_stats.Level, _ranks.Values);
        /// <summary>
        /// Base cost times the rank factor, rounded with Unity's round-half-to-even: a cost of 12.5
        /// becomes 12 and 13.5 becomes 14.
        /// </summary>
        public static int ManaCostAt(SkillDefinition skill, int rank) =>
            Mathf.RoundToInt(skill.ManaCost * SkillRankRules.ManaCost(rank));

        // Power multiplier for this skill at its current rank, scaled by intelligence.
        float Power(SkillDefinition skill) =>
            SkillRankRules.Power(RankOf(skill.Id))
            * StatEffects.SkillPower(_stats.Stat(StatKind.Intelligence));

        [ServerRpc]
        public void ServerUpgrade(int skillId)
        {
            // The class check that follows means a skill of another class can never gain a rank.
            if (!PlayerGuard.Allow(this)) return;

            var skill = SkillCatalog.Instance.Get(skillId);
            if (skill == null || skill.Class != _identity.Class) return;

            int rank = RankOf(skillId);
            if (!SkillRankRules.CanUpgrade(_stats.Level, skill.RequiredLevel, rank, ServerAvailablePoints()))
            {
                // Rank 5 is read as the top rank here, so the message says the skill is maxed
                // instead of reporting too few points; below the skill's level it names the level.
                _stats.ServerMessage(rank >= SkillRankRules.MaxRank ? skill.DisplayName + " en yüksek seviyede."
                    : _stats.Level < skill.RequiredLevel ? Describe(CastResult.TooLowLevel, skill)
                    : "Yeterli skill puanın yok.");
                return;
            }

            // The new rank is stored before the message and sync, so both report the raised value.
            _ranks[skillId] = rank + 1;
            _stats.ServerMessage($"{skill.DisplayName} seviye {rank + 1} oldu!");
            // Sends the whole rank table, not just the changed skill.
            SendRanks();
        }

        // --- ranks sync ----------------------------------------------------

        [ServerRpc]
        void ServerRequestRanks()
        {
            if (!PlayerGuard.Allow(this)) return;
            SendRanks();
        }

        void SendRanks()
        {
            // With no valid owner connection nothing is sent and the client copy keeps its old
            // values.
            if (!Owner.IsValid) return;
            // The key list is copied once so the id array and rank array line up index by index.
            var ids = new List<int>(_ranks.Keys);
            TargetRanks(Owner, ids.ToArray(), ids.ConvertAll(id => _ranks[id]).ToArray());
        }

        [TargetRpc]
        void TargetRanks(NetworkConnection connection, int[] ids, int[] ranks)
        {
            // Clearing before filling drops any skill absent from the message back to the default
            // rank 1.
            _clientRanks.Clear();
            for (int i = 0; i < ids.Length; i++)
                _clientRanks[ids[i]] = ranks[i];
            ClientRanksChanged?.Invoke();
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // The client copy starts empty, so the owner asks for its ranks once when its object
            // starts.
            if (IsOwner) ServerRequestRanks();
        }

        #endregion

        public void RequestCast(int skillId, Targetable target)
        {
            var skill = SkillCatalog.Instance.Get(skillId);
            if (skill == null || skill.Class != _identity.Class || !_health.IsAlive) return;

            // An unattackable chosen target stops the cast with the attackability reason. With no
            // target the cast falls through, and ClientCheck reports NoTarget.
            if (skill.NeedsTarget && target != null)
            {
                string whyTarget = Attackability.Explain(Attackability.Check(NetworkObject, target.Health));
                if (whyTarget != null)
                {
                    PlayerStats.ShowLocalMessage(whyTarget);
                    return;
                }
            }

            // An unattackable target is dropped here rather than sent, which matters for skills
            // that don't need a target.
            bool hasTarget = target != null && Attackability.CanAttack(NetworkObject, target.Health);
            var result = ClientCheck(skill, target);
            if (result != CastResult.Ok)
            {
                PlayerStats.ShowLocalMessage(Describe(result, skill));
                return;
            }

            if (hasTarget) _motor.FaceTowards(target.transform.position);

            // No cooldown starts here; the client waits for TargetCastAccepted.
            ServerCast(skill.Id, hasTarget ? target.NetworkObject : null);
        }

        // Level and mana come from the synced stats, cooldowns from the client's own clock.
        public CastResult ClientCheck(SkillDefinition skill, Targetable target)
        {
            // Without a usable target the distance is 0, so range never blocks a targetless skill.
            bool hasTarget = target != null && Attackability.CanAttack(NetworkObject, target.Health);
            float distance = hasTarget ? target.Health.ReachDistance(transform.position) : 0f;
            var request = new CastRequest(
                _stats.Level,
                skill.RequiredLevel,
                _stats.Mana,
                ManaCostAt(skill, ClientRank(skill.Id)),
                ClientCooldowns.IsReady(skill.Id, Time.timeAsDouble),
                distance,
                skill.Range,
                skill.NeedsTarget,
                hasTarget);
            return SkillRules.Check(in request);
        }

        /// <summary>
        /// Ok, and any result not listed, maps to an empty string.
        /// </summary>
        public static string Describe(CastResult result, SkillDefinition skill) => result switch
        {
            CastResult.TooLowLevel => $"{skill.DisplayName} için seviye {skill.RequiredLevel} gerekli.",
            CastResult.NotEnoughMana => "Yeterli mana yok.",
            CastResult.OnCooldown => skill.DisplayName + " henüz hazır değil.",
            CastResult.NoTarget => "Önce bir hedef seç (Z).",
            CastResult.OutOfRange => "Hedef çok uzakta.",
            _ => "",
        };

        [ServerRpc]
        void ServerCast(int skillId, NetworkObject targetObject)
        {
            // The server ignores the client's result and rebuilds every input from its own state.
            if (!PlayerGuard.Allow(this)) return;

            var skill = SkillCatalog.Instance.Get(skillId);
            if (skill == null || skill.Class != _identity.Class || !_health.IsAlive) return;

            Health target = targetObject != null ? targetObject.GetComponent<Health>() : null;
            // A target the caster may not attack is treated as no target at all.
            if (target != null && !Attackability.CanAttack(NetworkObject, target)) target = null;
            float distance = target != null ? target.ReachDistance(transform.position) : 0f;
            // One timestamp is used for both the readiness check and the cooldown start.
            double now = Time.timeAsDouble;

            // Unlike the client, the server also requires the target to be alive for it to count
            // as present.
            var request = new CastRequest(
                _stats.Level,
                skill.RequiredLevel,
                _stats.Mana,
                ManaCostAt(skill, RankOf(skill.Id)),
                _serverCooldowns.IsReady(skill.Id, now),
                distance,
                skill.Range + RangeTolerance,
                skill.NeedsTarget,
                target != null && target.IsAlive);

            var result = SkillRules.Check(in request);
            if (result != CastResult.Ok)
            {
                _stats.ServerMessage(Describe(result, skill));
                return;
            }

            // Mana is spent at the same rank-adjusted cost that was just checked.
            _stats.ServerTrySpendMana(ManaCostAt(skill, RankOf(skill.Id)));
            _serverCooldowns.Start(skill.Id, now, skill.Cooldown);

            // Taken before Execute runs, so a dash does not shift the drawn centre.
            Vector3 center = skill.NeedsTarget ? target.transform.position : transform.position;
            Execute(skill, target);

            // Only at this point does the owner start its own cooldown.
            TargetCastAccepted(Owner, skill.Id);
            ObserversCast(skill.Id, target != null ? target.NetworkObject : null, center);
        }

        void Execute(SkillDefinition skill, Health target)
        {
            switch (skill.Kind)
            {
                case SkillKind.Strike:
                    // The dash is sent before any damage is rolled.
                    if (skill.Dash) DashTo(target.transform.position);
                    // At least one hit is made: Hits 0 gives one roll, Hits 3 gives three separate
                    // rolls, and each roll reapplies Power.
                    for (int hit = 0; hit < Mathf.Max(1, skill.Hits); hit++)
                        Damage(target, skill.DamageMultiplier * Power(skill));
                    // Poison over time, a fraction of one hit.
                    if (skill.PoisonSeconds > 0f && target.TryGetComponent<MonsterBrain>(out var stricken))
                        stricken.ServerApplyPoison(
                            Mathf.RoundToInt(RollHit(target, 1f) * skill.PoisonFraction),
                            skill.PoisonSeconds, NetworkObject);
                    // Slow runs after the hits and skips a dead target, so a killing strike
                    // applies no slow.
                    Slow(target, skill);
                    break;

                case SkillKind.Projectile:
                    // The delay uses the horizontal distance at cast time; later movement of the
                    // target does not change it.
                    StartCoroutine(HitLater(target, skill, Geometry.HorizontalDistance(
                        transform.position, target.transform.position)));
                    break;

                case SkillKind.Area:
                    // Repeated blows centre on the caster each time. A single delayed blow keeps
                    // the position chosen at cast, and otherwise the area resolves at once.
                    if (skill.Hits > 1)      // a lingering strike
                        StartCoroutine(AreaRepeated(skill));
                    else if (skill.Delay > 0f)
                        StartCoroutine(AreaLater(skill,
                            target != null ? target.transform.position : transform.position));
                    else
                        Area(skill, skill.NeedsTarget ? target.transform.position : transform.position);
                    break;

                case SkillKind.Heal:
                    // The heal scales with max health: max 500, fraction 0.2 and power 1.5 heal
                    // 150.
                    _health.ServerHeal(Mathf.RoundToInt(_health.Max * skill.HealFraction * Power(skill)));
                    break;

                case SkillKind.Buff:
                    _stats.ServerApplyBuff(skill.Buff, skill.BuffAmount * Power(skill), skill.BuffSeconds);
                    _stats.ServerMessage($"{skill.DisplayName}: {skill.BuffSeconds:0} sn güçlendirme.");
                    break;
            }
        }

        IEnumerator HitLater(Health target, SkillDefinition skill, float distance)
        {
            // The target is checked again after the wait because it may have died or been
            // destroyed in flight. Power is read at impact, with the rank and intelligence current
            // then.
            yield return new WaitForSeconds(distance / ProjectileSpeed);
            if (target != null && target.IsAlive)
            {
                Damage(target, skill.DamageMultiplier * Power(skill));
                Slow(target, skill);
            }
        }

        // Repeated blows inside one lingering cast.
        IEnumerator AreaRepeated(SkillDefinition skill)
        {
            for (int i = 0; i < skill.Hits; i++)
            {
                // The first blow lands at once and later ones are spaced by at least 0.1 s: Hits 3
                // with Delay 0 land at 0, 0.1 and 0.2 s.
                if (i > 0) yield return new WaitForSeconds(Mathf.Max(0.1f, skill.Delay));
                // The sequence ends if the caster dies; each blow uses the caster's current
                // position.
                if (!_health.IsAlive) yield break;
                Area(skill, transform.position);
            }
        }

        // Slows a living monster target for the skill's duration.
        static void Slow(Health target, SkillDefinition skill)
        {
            // Only targets with a MonsterBrain are slowed; a zero or negative duration disables
            // the slow.
            if (skill.SlowSeconds <= 0f || target == null || !target.IsAlive) return;
            if (target.TryGetComponent<MonsterBrain>(out var brain))
                brain.ServerApplySlow(skill.SlowFactor, skill.SlowSeconds);
        }

        IEnumerator AreaLater(SkillDefinition skill, Vector3 center)
        {
            // The centre was fixed at cast time and does not follow anyone during the wait.
            yield return new WaitForSeconds(skill.Delay);
            Area(skill, center);
        }

        void Area(SkillDefinition skill, Vector3 center)
        {
            var candidates = new List<TargetCandidate>();
            var targets = new Dictionary<int, Health>();
            foreach (var targetable in Targetable.All)
            {
                if (!Attackability.CanAttack(NetworkObject, targetable.Health)) continue;
                var position = targetable.transform.position;
                // Each candidate's height is set to the centre's, so only horizontal offset
                // separates them.
                position.y = center.y;
                // The alive flag goes along so InRadius can account for it; Damage also skips dead
                // targets.
                candidates.Add(new TargetCandidate(targetable.Id, position, targetable.Health.IsAlive));
                targets[targetable.Id] = targetable.Health;
            }

            // InRadius returns the ids of targets within the skill's radius, capped by MaxTargets.
            var hit = SkillRules.InRadius(center, candidates, skill.Radius, skill.MaxTargets);
            foreach (int id in hit)
            {
                Health target = targets[id];
                Damage(target, skill.DamageMultiplier * Power(skill));
                // Every monster in the hit list is slowed here, with no alive check after the
                // damage.
                if (skill.SlowSeconds > 0f && target.TryGetComponent<MonsterBrain>(out var brain))
                    brain.ServerApplySlow(skill.SlowFactor, skill.SlowSeconds);
            }
        }

        // Base attack plus the damage bonus, scaled by the multiplier and
        // rolled against the target's defense.
        int RollHit(Health target, float multiplier)
        {
            int bonus = _stats.DamageBonus;
            // The bonus is added to both ends before scaling: 10–20 with bonus 5 becomes 15–25,
            // which a multiplier of 2 would scale to 30–50 if Scale multiplies both ends.
            var (low, high) = SkillRules.Scale(
                _combat.MinDamage + bonus, _combat.MaxDamage + bonus, multiplier);
            return CombatMath.RollDamage(low, high, target.Defense, _rng);
        }

        void Damage(Health target, float multiplier)
        {
            // A null or dead target is a no-op, which lets multi-hit strikes stop dealing damage
            // once the target dies.
            if (target == null || !target.IsAlive) return;
            target.ServerApplyDamage(RollHit(target, multiplier), NetworkObject);
        }

        // Teleport up to the target, stopping just short of it; the movement
        // validator is reset to the landing spot.
        void DashTo(Vector3 targetPosition)
        {
            // The horizontal direction sets the landing point, which keeps the target's height. A
            // caster already on the target gets a zero direction and lands on the target's
            // position.
            var toTarget = targetPosition - transform.position;
            toTarget.y = 0f;
            var landing = targetPosition - toTarget.normalized * DashStopDistance;
            // The landing snaps to the nearest NavMesh point within 2 units; if none is found the
            // raw point is used.
            if (NavMesh.SamplePosition(landing, out var onMesh, 2f, NavMesh.AllAreas))
                landing = onMesh.position;

            // Resetting the validator lets the server's movement check start from the landing
            // point.
            if (_validator != null) _validator.ServerResetTo(landing);
            // The server does not move the transform here; the owner's motor performs the warp.
            TargetWarp(Owner, landing);
        }

        [TargetRpc]
        void TargetWarp(NetworkConnection connection, Vector3 position) => _motor.Warp(position);

        [TargetRpc]
        void TargetCastAccepted(NetworkConnection connection, int skillId)
        {
            var skill = SkillCatalog.Instance.Get(skillId);
            // The client cooldown uses the client's own clock from the moment the acceptance
            // arrives.
            if (skill != null) ClientCooldowns.Start(skillId, Time.timeAsDouble, skill.Cooldown);
        }

        // The target, if any, rides along so the effect can be drawn around it.
        [ObserversRpc]
        void ObserversCast(int skillId, NetworkObject target, Vector3 center)
        {
            var skill = SkillCatalog.Instance.Get(skillId);
            if (skill == null) return;
            // A missing target is passed as a null transform, so handlers must also draw
            // targetless effects.
            ClientCast?.Invoke(skill, this, target != null ? target.transform : null, center);
        }
    }
}
