using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Component.Transforming;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.AI;
using Valberex.Client;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;

namespace Valberex.Server
{
    /// <summary>
    /// Monster AI: idle → chase → attack → return → respawn. Runs on the server only; clients interpolate the agent's position.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent), typeof(Health), typeof(Targetable))]
    public sealed class MonsterBrain : NetworkBehaviour, IAttackEvents
    {
        /// <summary>Server-side kill notification — consumed by quest progress. The int is the monster type id.</summary>
        public static event Action<int, IReadOnlyCollection<PlayerStats>> ServerKilled;

        public event Action AttackPerformed;

        private enum State
        {
            Idle,
            Chase,
            Attack,
            Return,
            Dead,
        }

        [SerializeField] private MonsterDefinition _definition;
        public MonsterDefinition Definition => _definition;

        private NavMeshAgent _agent;
        private Health _health;
        private NetworkTransform _networkTransform;

        private AttackTimer _attackTimer;
        private State _state;
        private Health _target;
        private Vector3 _spawnPosition;

        private float _nextRepathTime;
        private float _respawnTime;
        private const float RepathInterval = 0.25f;
        private const float ReturnArriveDistance = 1f;
        private const float AttackRangeTolerance = 0.5f;
        private const float AssistRadius = 6f;
        private const float WanderSpeedFactor = 0.4f;
        private const float WanderPauseMin = 4f;
        private const float WanderPauseMax = 10f;
        private float _nextSightScan;
        private float _nextWanderTime;
        private bool _wandering;
        private float _slowEndTime;
        private float _poisonEndTime;
        private float _nextPoisonTick;
        private int _poisonDamage;
        private NetworkObject _poisonSource;

        private const float AwakeRange = 130f;
        private const float AwakeCheckInterval = 2f;
        private float _nextAwakeCheck;
        private bool _awake = true;
        public bool ServerAwake => _awake;

        private const float SightScanInterval = 0.5f;
        private readonly List<TargetCandidate> _sightBuffer = new();
        private readonly List<Health> _sightHealth = new();

        private readonly System.Random _rng = new();
        private static readonly List<MonsterBrain> _serverAll = new();
        public static IReadOnlyList<MonsterBrain> ServerAll => _serverAll;

        /// <summary>Fixed at spawn — health, damage, exp and gold all scale off it.</summary>
        private const float HealthPerLevel = 0.15f;
        private const float DamagePerLevel = 0.12f;
        private const float RewardPerLevel = 0.2f;
        public readonly SyncVar<int> _level = new();
        public int Level => _level.Value;

        /// <summary>Pre-spawn configuration from <see cref="MonsterSpawner"/> and DungeonInstance — applied on start.</summary>
        private int _pendingLevel;
        private float _damageScale = 1f;
        private Action<MonsterBrain> _onDied;
        public void ServerPrepare(int level, float hpScale = 1f, float dmgScale = 1f, Action<MonsterBrain> onDied = null)
        {
            // Levels below 1 are raised to 1, so the health scale never uses level 0 or a negative
            // level.
            _pendingLevel = Mathf.Max(1, level);
            _damageScale = dmgScale;
            _onDied = onDied;
            _health.Configure(
                Mathf.RoundToInt(_definition.MaxHealth * _definition.Scale(_pendingLevel, HealthPerLevel) * hpScale),
                _definition.Defense);
        }

        private Targetable _targetable;

        public override void Awake()
        {
            base.Awake();

            _agent = GetComponent<NavMeshAgent>();
            _health = GetComponent<Health>();
            _networkTransform = GetComponent<NetworkTransform>();
            // Agents switch on only when the server hands us a NavMesh position — until then they'd self-warp
            // to their transform's current position, which on a pooled reactivation is wherever the last
            // occupant died, not the spawn point.
            _agent.enabled = false;

            _health.Configure(_definition.MaxHealth, _definition.Defense);
            _targetable = GetComponent<Targetable>();
            _targetable.SetDisplayName(_definition.DisplayName);
            _attackTimer = new AttackTimer(_definition.AttackInterval);
            _level.OnChange += (_, next, _) => _targetable.Level = next;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();

            _spawnPosition = transform.position;
            _agent.enabled = true;
            _agent.speed = _definition.MoveSpeed;
            _agent.Warp(_spawnPosition);

            _health.ServerDamaged += OnDamaged;
            _health.ServerDied += OnDied;

            _state = State.Idle;
            // The first pause is drawn from zero, so a freshly spawned monster may start wandering
            // almost at once.
            _nextWanderTime = Time.time + WanderRules.NextPause(0f, WanderPauseMax, _rng);
            // A level set by ServerPrepare wins; zero means no level was set, so the definition's
            // level is used.
            _level.Value = _pendingLevel > 0 ? _pendingLevel : _definition.Level;
            _serverAll.Add(this);
        }

        public override void OnStopServer()
        {
            base.OnStopServer();

            _health.ServerDamaged -= OnDamaged;
            _health.ServerDied -= OnDied;
            _serverAll.Remove(this);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();

            _targetable.Level = _level.Value;
        }

        private void Update()
        {
            if (!IsServerInitialized)
            {
                return;
            }

            // The clock keeps running through a cast — a DoT can still kill a monster mid-wind-up.
            TickStatus();
            TickSlam();

            // Winding up an AoE slam — locked in place until it lands.
            if (IsWindingUp && _state is State.Chase or State.Attack)
            {
                return;
            }

            switch (_state)
            {
                case State.Idle:
                    TickIdle();
                    break;
                case State.Chase:
                    TickChase();
                    break;
                case State.Attack:
                    TickAttack();
                    break;
                case State.Return:
                    TickReturn();
                    break;
                case State.Dead:
                    TickDead();
                    break;
            }
        }

        /// <summary>Hit → charge. A monster already engaged or on the walk home ignores the hit; otherwise the attacker gets marked and nearby kin come along (camps fight as one).</summary>
        private void OnDamaged(NetworkObject attacker)
        {
            Wake();

            // A monster that already has a target keeps it, so hits from other players don't pull
            // it away.
            if (_state is State.Return or State.Dead || attacker == null || _target != null)
            {
                return;
            }

            var who = attacker.GetComponent<Health>();
            if (who == null)
            {
                return;
            }

            if (!AggroRules.Notices(transform.position, attacker.transform.position, _definition.NoticeRange))
            {
                return;
            }

            EngageWithCamp(who);
        }

        /// <summary>Engage, then rally the idle monsters of this spawn — how a camp defends the one it came to kill.</summary>
        private void EngageWithCamp(Health target)
        {
            Engage(target);

            if (!_definition.AssistsCamp)
            {
                return;
            }

            foreach (var mate in _serverAll)
            {
                // Only idle monsters join in. Ones already chasing, returning or dead keep what
                // they are doing, and the caller is skipped.
                if (mate != this && mate._state == State.Idle && Vector3.Distance(mate.transform.position, transform.position) <= AssistRadius)
                {
                    mate.Wake();
                    mate.Engage(target);
                }
            }
        }

        /// <summary>Slowed — agent speed is scaled down until the timer runs out in <see cref="TickStatus"/>.</summary>
        public void ServerApplySlow(float factor, float seconds)
        {
            if (_state == State.Dead)
            {
                return;
            }

            // The factor is clamped to [0.1, 1], so a slow never stops the monster and never
            // speeds it up. A new slow replaces the old end time.
            _agent.speed = _definition.MoveSpeed * Mathf.Clamp(factor, 0.1f, 1f);
            _slowEndTime = Time.time + seconds;
        }

        /// <summary>Damage over time — lands through <see cref="Health"/> like any hit, credited to the caster.</summary>
        public void ServerApplyPoison(int damagePerTick, float seconds, NetworkObject source)
        {
            if (_state == State.Dead)
            {
                return;
            }

            _poisonDamage = Mathf.Max(1, damagePerTick);
            _poisonSource = source;
            _poisonEndTime = Time.time + seconds;
            _nextPoisonTick = Time.time + 1f;
        }

        private void TickStatus()
        {
            if (_slowEndTime > 0f && Time.time >= _slowEndTime)
            {
                _slowEndTime = 0f;
                // A sleeping monster has its agent disabled, so its speed isn't set here; Wake
                // restores it.
                if (_agent.enabled)
                {
                    _agent.speed = _definition.MoveSpeed;
                }
            }

            // Zero end time means no poison is active; the tick clock is checked first, so expiry
            // is only noticed on a tick boundary, up to one second late.
            if (_poisonEndTime <= 0f || Time.time < _nextPoisonTick)
            {
                return;
            }

            // Expired, or the monster died or is heading home — the poison ends.
            if (Time.time > _poisonEndTime || _state is State.Dead or State.Return)
            {
                _poisonEndTime = 0f;
                return;
            }

            // The tick time moves forward before the damage lands, because that damage can kill
            // the monster and run OnDied from inside this call.
            _nextPoisonTick = Time.time + 1f;
            _health.ServerApplyDamage(_poisonDamage, _poisonSource);
        }

        private void TickIdle()
        {
            if (!IsAwake())
            {
                return;
            }

            TickWander();
            TickSight();
        }

        /// <summary>Monsters with no player nearby stop simulating. One proximity check every couple of seconds — no player within this range means the brain sleeps: no pathing, wandering or sight scans.</summary>
        private bool IsAwake()
        {
            if (Time.time < _nextAwakeCheck)
            {
                return _awake;
            }

            // The added jitter is between 0 and 1 second, so checks land 2 to 3 seconds apart.
            _nextAwakeCheck = Time.time + AwakeCheckInterval + (float)_rng.NextDouble(); // jittered so brains don't all check on the same frame
            foreach (var player in PlayerIdentity.ServerPlayers)
            {
                if (player != null && Geometry.HorizontalDistance(player.transform.position, transform.position) <= AwakeRange)
                {
                    Wake();
                    return true;
                }
            }

            Sleep();
            return false;
        }

        /// <summary>Disabling the agent is what actually buys the CPU back — it's the agent's update ticking even on an idle NavMesh monster.</summary>
        private void Sleep()
        {
            if (!_awake)
            {
                return;
            }

            _awake = false;
            if (_wandering)
            {
                // ResetPath runs before the agent is disabled, since calling it on a disabled
                // agent is not valid.
                _agent.ResetPath(); // agent-side wander state — otherwise it'd resume mid-route on wake
                StopWandering();
            }

            _agent.enabled = false;
        }

        private void Wake()
        {
            // Whoever just woke a monster is probably standing inside its awake range already — without
            // holding the lease off, the very next idle pass would put a proximity-less monster straight
            // back to sleep.
            _nextAwakeCheck = Mathf.Max(_nextAwakeCheck, Time.time + AwakeCheckInterval);

            if (_awake)
            {
                return;
            }

            _awake = true;
            _agent.enabled = true;
            // Warping to the current transform puts the newly enabled agent back on the NavMesh
            // where the monster stands.
            _agent.Warp(transform.position);
            if (_slowEndTime <= 0f)
            {
                _agent.speed = _definition.MoveSpeed;
            }
        }

        private void TickWander()
        {
            if (_definition.WanderRadius <= 0f)
            {
                return;
            }

            if (_wandering)
            {
                // Arrived (or gave up) — pause before the next one.
                if (_agent.pathPending || _agent.remainingDistance > 0.3f)
                {
                    return;
                }

                StopWandering();
            }

            // While slowed, no new wander starts, so the slow speed is not replaced by the stroll
            // speed.
            if (Time.time < _nextWanderTime || _slowEndTime > 0f)
            {
                return;
            }

            // This searches within 2 units for the nearest NavMesh point. If none is found, it
            // tries again after one second instead of waiting a full pause.
            if (!NavMesh.SamplePosition(WanderRules.PickPoint(_spawnPosition, _definition.WanderRadius, _rng),
                out var hit, 2f, NavMesh.AllAreas))
            {
                _nextWanderTime = Time.time + 1f;
                return;
            }

            // Strolls at a fraction of its chase speed.
            _agent.speed = _definition.MoveSpeed * WanderSpeedFactor;
            _agent.SetDestination(hit.position);
            _wandering = true;
        }

        private void StopWandering()
        {
            if (!_wandering)
            {
                return;
            }

            _wandering = false;
            if (_slowEndTime <= 0f)
            {
                _agent.speed = _definition.MoveSpeed;
            }

            _nextWanderTime = Time.time + WanderRules.NextPause(WanderPauseMin, WanderPauseMax, _rng);
        }

        private void TickSight()
        {
            if (_state != State.Idle || !AggroRules.AggroesOnSight(_definition.Aggression) || Time.time < _nextSightScan)
            {
                return;
            }

            _nextSightScan = Time.time + SightScanInterval;

            _sightBuffer.Clear();
            _sightHealth.Clear();
            foreach (var identity in PlayerIdentity.ServerPlayers)
            {
                // A hidden GM is never seen.
                if (identity == null || !identity.TryGetComponent<Health>(out var health) || health.IsGmHidden)
                {
                    continue;
                }

                var point = identity.transform.position;
                // Example: a player 5 units above the monster but 3 units away on the ground
                // counts as 3 units away.
                point.y = transform.position.y; // compared at the monster's own height
                // The candidate's index matches its slot in _sightHealth, so the selected index
                // maps back to the right Health.
                _sightBuffer.Add(new TargetCandidate(_sightHealth.Count, point, health.IsAlive));
                _sightHealth.Add(health);
            }

            // A result of -1 means no living player is within SightRange.
            var index = TargetingRules.SelectNearest(transform.position, _sightBuffer, _definition.SightRange);
            if (index != -1)
            {
                Engage(_sightHealth[index]);
            }
        }

        /// <summary>Someone got close enough to matter — start chasing. A slam that's already off cooldown is
        /// pushed back a little, so it doesn't land the instant the fight starts.</summary>
        private void Engage(Health target)
        {
            // Breaking off mid-stroll — otherwise chase's destination fight and the stale wander path
            // ping-pong the monster. Speed is put back here too.
            if (_wandering)
            {
                _wandering = false;
                _agent.ResetPath();
                if (_slowEndTime <= 0f)
                {
                    _agent.speed = _definition.MoveSpeed;
                }
            }

            _target = target;
            _state = State.Chase;

            // Example: with SlamInterval 10, an engage at t=100 moves a ready slam to t=106. A
            // slam still cooling down keeps its own time.
            if (_definition.SlamInterval > 0f && _nextSlam < Time.time)
            {
                _nextSlam = Time.time + _definition.SlamInterval * 0.6f;
            }
        }

        private void OnDied(NetworkObject killer)
        {
            // Clearing every timer here stops a pending slam, a poison or a slow from carrying
            // over into the respawn.
            _slamAt = -1f; // an in-flight windup doesn't fire on a corpse
            _wandering = false;
            _state = State.Dead;
            _target = null;
            _poisonEndTime = 0f;
            _slowEndTime = 0f;
            _agent.speed = _definition.MoveSpeed;
            _agent.ResetPath();
            _respawnTime = Time.time + _definition.RespawnDelay;

            GrantRewards();
            _onDied?.Invoke(this);
        }

        /// <summary>Rewards follow this server's own damage ledger, not the killing blow. Each attacker's exp share is split again across their nearby party by the same share rules; an attacker with no party nearby keeps the whole share. Gold and loot go to the top damage dealer.</summary>
        private void GrantRewards()
        {
            // Only attackers still present as players count.
            var present = _health.ServerTakeDamageLedger()
                .Where(p => p.Key != null && p.Key.TryGetComponent<PlayerStats>(out _))
                .GroupBy(p => p.Key.GetComponent<PlayerStats>())
                .ToDictionary(g => g.Key, g => g.Sum(p => p.Value));
            // With no attackers still present, there are no rewards, no kill event and no loot
            // box.
            if (present.Count == 0)
            {
                return;
            }

            var scale = _definition.Scale(Level, RewardPerLevel);

            var expPerAttacker = new Dictionary<PlayerStats, long>();
            foreach (var (stats, attackerShare) in LootRules.SplitByShare(present, Mathf.RoundToInt(_definition.ExpReward * scale)))
            {
                var party = stats.GetComponent<PlayerParty>();
                var members = party != null
                    ? party.ServerMembersNear(transform.position).ToDictionary(m => m.Stats, m => m.Stats.Level)
                    : new Dictionary<PlayerStats, int>();
                // An attacker with no party, or none near, is added as the only member.
                if (members.Count == 0)
                {
                    members[stats] = stats.Level; // nobody nearby to share with — the attacker keeps the whole share
                }

                foreach (var (member, share) in LootRules.SplitByShare(members, attackerShare))
                {
                    // A player who both attacked and got a party share gets the two amounts added
                    // together.
                    expPerAttacker[member] = expPerAttacker.TryGetValue(member, out var current) ? current + share : share;
                }
            }

            // The event only fires after all exp is worked out, and before it is granted; its
            // listeners get every player with a share, not only those who hit.
            ServerKilled?.Invoke(_definition.TypeId, expPerAttacker.Keys);

            // Live rates: the server's exp rate, lowered by the gap between each player's level
            // and this monster's; the weapon tree takes the same share.
            var rates = LiveConfig.Rates;
            foreach (var (stats, exp) in expPerAttacker)
            {
                var granted = (long)Math.Round(exp * rates.Exp * rates.ExpScale(stats.Level, Level));
                stats.ServerAddExp(granted);
                WeaponTreeServer.OnKill(stats, Level, granted);
            }

            // On a tie for most damage, whichever tied attacker comes first in the dictionary gets
            // the gold and loot.
            var topDealer = present.OrderByDescending(p => p.Value).First().Key;
            var gold = LootRules.RollGold(_definition.GoldMin, _definition.GoldMax, _rng);
            topDealer.ServerAddGold(Mathf.RoundToInt(gold * scale * rates.Gold));

            // The live "loot" row adds its lines for this monster, keyed by the type id as text.
            var live = LiveConfig.Loot.TryGetValue(_definition.TypeId.ToString(), out var lines)
                ? lines.Select(l => new LootDrop { Item = ItemCatalog.Instance.Get(l.Item), Chance = l.Chance, Min = l.Min, Max = l.Max })
                : Enumerable.Empty<LootDrop>();
            var drops = LootRules.Roll(_definition.Loot.Concat(live)
                .Where(d => d.Item != null)
                .Select(d => new LootEntry(d.Item.Id, d.Chance * rates.Drop, d.Min, d.Max, d.Item.IsEquipment, (int)d.Item.Rarity)).ToList(), _rng);
            // Moving down by baseOffset puts the box at ground level instead of at the agent's
            // raised pivot.
            LootBox.ServerSpawn(transform.position + Vector3.down * _agent.baseOffset, drops, topDealer.GetComponent<PlayerIdentity>());
        }

        private void TickChase()
        {
            if (!IsTargetValid() || IsLeashBroken())
            {
                BeginReturn();
                return;
            }

            var targetPosition = _target.transform.position;
            // An attack starts at AttackRange but only stops past AttackRange + 0.5. That gap
            // keeps the monster from flickering between chase and attack at the edge.
            if (Vector3.Distance(transform.position, targetPosition) <= _definition.AttackRange)
            {
                _agent.ResetPath();
                _state = State.Attack;
                return;
            }

            // Paths are rebuilt at most every 0.25 seconds while the target moves.
            if (Time.time < _nextRepathTime)
            {
                return;
            }

            _nextRepathTime = Time.time + RepathInterval;
            // The agent stops 0.5 short of the range, so it ends up inside the attack distance.
            // Max stops ranges under 0.5 from going negative.
            _agent.stoppingDistance = Mathf.Max(0f, _definition.AttackRange - AttackRangeTolerance);
            _agent.SetDestination(targetPosition);
        }

        private void TickAttack()
        {
            // Attack doesn't check the leash; it is only enforced while chasing.
            if (!IsTargetValid())
            {
                BeginReturn();
                return;
            }

            var targetPosition = _target.transform.position;
            if (Vector3.Distance(transform.position, targetPosition) > _definition.AttackRange + AttackRangeTolerance)
            {
                _state = State.Chase;
                return;
            }

            // Face the target so the mesh reads as facing what's being hit.
            var facing = targetPosition - transform.position;
            facing.y = 0f;
            if (facing.sqrMagnitude > 0.001f)
            {
                transform.rotation = Quaternion.LookRotation(facing);
            }

            // The timer paces swings by AttackInterval on double-precision time.
            if (!_attackTimer.TryConsume(Time.timeAsDouble))
            {
                return;
            }

            var scale = _definition.Scale(Level, DamagePerLevel) * _damageScale;
            var damage = CombatMath.RollDamage(
                Mathf.RoundToInt(_definition.MinDamage * scale),
                Mathf.RoundToInt(_definition.MaxDamage * scale),
                _target.Defense,
                _rng);
            _target.ServerApplyDamage(damage, NetworkObject);
            ObserversAttackPerformed();
        }

        [ObserversRpc]
        private void ObserversAttackPerformed()
        {
            AttackPerformed?.Invoke();
        }

        private float _nextSlam;
        private float _slamAt = -1f;
        private Vector3 _slamCenter;

        /// <summary>True while a slam is being wound up.</summary>
        private bool IsWindingUp => _slamAt >= 0f;

        /// <summary>Runs the slam's cooldown and wind-up; a monster that dies mid-wind-up never lands it.</summary>
        private void TickSlam()
        {
            if (_definition.SlamInterval <= 0f || _state == State.Dead)
            {
                return;
            }

            // A negative _slamAt means no wind-up is pending; OnDied sets it back to -1 so a
            // pending slam is dropped.
            if (_slamAt >= 0f)
            {
                if (Time.time < _slamAt)
                {
                    return;
                }

                // This is cleared before damage goes out, so a victim's death callbacks can't see
                // the slam as still pending.
                _slamAt = -1f;
                // Damage only — the telegraph already happened when the wind-up started, so the visual
                // here is just the impact burst, not a second countdown.
                foreach (var identity in PlayerIdentity.ServerPlayers)
                {
                    if (identity == null
                        || !identity.TryGetComponent<Health>(out var victim)
                        || !victim.IsAlive
                        || victim.IsGmHidden
                        // Horizontal only — height doesn't take a player out of the blast.
                        || Geometry.HorizontalDistance(identity.transform.position, _slamCenter) > _definition.SlamRadius)
                    {
                        continue;
                    }

                    // Example: SlamMinDamage 20 with a scale of 1.5 rolls from 30 upward before
                    // defense.
                    var scale = _definition.Scale(Level, DamagePerLevel) * _damageScale;
                    var damage = CombatMath.RollDamage(
                        Mathf.RoundToInt(_definition.SlamMinDamage * scale),
                        Mathf.RoundToInt(_definition.SlamMaxDamage * scale),
                        victim.Defense, _rng);
                    victim.ServerApplyDamage(damage, NetworkObject);
                }

                ObserversSlam(_slamCenter, _definition.SlamRadius);
                ObserversAttackPerformed();
                return;
            }

            // Slams start only while engaged. The cooldown starts counting now, so a slam is due
            // again SlamInterval after this wind-up began, not after it lands.
            if ((_state != State.Attack && _state != State.Chase) || Time.time < _nextSlam)
            {
                return;
            }

            _nextSlam = Time.time + _definition.SlamInterval;
            // The centre is fixed when the wind-up starts, so players who walk out of the marked
            // circle before it lands are missed.
            _slamCenter = _target != null ? _target.transform.position : transform.position;
            _slamAt = Time.time + _definition.SlamDelay;
            _agent.ResetPath(); // planted while it winds up
            ObserversTelegraph(_slamCenter, _definition.SlamRadius, _definition.SlamDelay);
        }

        [ObserversRpc]
        private void ObserversTelegraph(Vector3 center, float radius, float seconds)
        {
            GroundTelegraph.Warn(center, radius, seconds);
        }

        [ObserversRpc]
        private void ObserversSlam(Vector3 center, float radius)
        {
            GroundTelegraph.Impact(center, radius);
        }

        private void TickReturn()
        {
            // Wait for a pending path first, or the monster could count as home before it has
            // left.
            if (_agent.pathPending)
            {
                return;
            }

            // Home is measured from the spawn point itself, not from the agent's remaining path.
            if (Geometry.HorizontalDistance(transform.position, _spawnPosition) > ReturnArriveDistance)
            {
                return;
            }

            // Full health is only restored on arrival, so a monster hit on the way home (which
            // ignores it) gets back there still hurt.
            _health.ServerRestoreFull();
            _state = State.Idle;
            _nextWanderTime = Time.time + WanderRules.NextPause(WanderPauseMin, WanderPauseMax, _rng);
        }

        private void TickDead()
        {
            if (Time.time < _respawnTime)
            {
                return;
            }

            // Warp moves the agent straight to the spawn point, so there is no walk across the
            // NavMesh back to it.
            _agent.Warp(_spawnPosition);
            // A death mid-chase leaves the chase's stopping distance behind; the wanders after the
            // respawn walk all the way, or they would never count as arrived.
            _agent.stoppingDistance = 0f;
            if (_networkTransform != null)
            {
                // Clients would otherwise interpolate the pooled monster's position back from wherever
                // it was killed — a visible swim across the map rather than a snap to its new spawn point.
                _networkTransform.Teleport();
            }

            _health.ServerRestoreFull();
            _state = State.Idle;
        }

        private void BeginReturn()
        {
            _target = null;
            _state = State.Return;
            // The walk home goes all the way, not to the chase's stopping distance.
            _agent.stoppingDistance = 0f;
            _agent.SetDestination(_spawnPosition);
        }

        private bool IsTargetValid()
        {
            return _target != null && _target.IsAlive && !_target.IsGmHidden;
        }

        private bool IsLeashBroken()
        {
            return Geometry.HorizontalDistance(transform.position, _spawnPosition) > _definition.LeashRange;
        }

    }
}
