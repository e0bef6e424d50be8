/*
 * Drives a server-side bot player from Update, which runs one think step four times a second. Each
 * step either hunts monsters, possibly escorting an anchored player, or fights in war mode around
 * a war or arena zone. Both modes share the same tools: a camp point reached by NavMeshAgent with
 * a stuck-warp fallback, a leash on the combat target, potion and regeneration healing, and
 * horizontal distances. War bots of one nation also share a static per-nation squad that picks the
 * lane and step of outposts they move along.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Valberex.Core;
using Valberex.Network;
using Valberex.Shared;
using Random = System.Random;

namespace Valberex.Server;

public sealed class BotBrain : MonoBehaviour
{
    private PlayerIdentity _identity;
    private PlayerStats _stats;
    private Health _health;
    private PlayerCombat _combat;
    private NavMeshAgent _agent;
    private readonly Random _rng = new();

    private Mode _mode;
    private float _nextThink;
    private float _nextPotion;
    private bool _dead;

    /// <summary>
    /// Point the bot is walking to or holding; null means a new one must be chosen on the next idle
    /// tick.
    /// </summary>
    private Vector3? _camp;
    /// <summary>
    /// Closest horizontal distance to the camp seen so far and when it last shrank; WalkToCamp uses
    /// them to detect a stuck bot.
    /// </summary>
    private float _campBest;
    private float _campProgressAt;

    private Vector3 _warCenter;
    /// <summary>
    /// Centre of the hunting area: the spawn position at first, then an escort area picked around
    /// the anchor.
    /// </summary>
    private Vector3 _home;
    private bool _hasArea;
    private bool _retreating;

    private const float ThinkInterval = 0.25f;
    private const float PreySearchRange = 30f;
    private const float LeashRange = 45f;
    private const float CampArrived = 8f;
    private const float StuckSeconds = 15f;
    private const float PotionCooldown = 12f;
    private const float PotionShare = 0.45f;
    private const float RegenPerSecond = 0.02f;
    private const float EscortWarp = 140f;
    private const float EnemySearchRange = 30f;

    /// <summary>
    /// Shared by every BotBrain on the server and keyed by nation, so all war bots of one nation
    /// follow the same lane and step.
    /// </summary>
    private static readonly Dictionary<Nation, Squad> _squads = new();
    private static readonly Random _squadRng = new();

    private sealed class Squad
    {
        public int Step;
        public int Lane = 1;
        public int Dir = 1;
        public float NextMove;
    }

    /// <summary>
    /// When set, the bot hunts monsters around this player and keeps out of
    /// PvP zones.
    /// </summary>
    public PlayerIdentity Anchor;

    /// <summary>
    /// WarBot puts the bot in war mode at Start; ArenaBot also switches the zone to id 7 and the
    /// goal to the enemy border monument.
    /// </summary>
    public bool WarBot;
    public bool ArenaBot;

    private enum Mode { Hunt, War }

    private void Start()
    {
        _identity = GetComponent<PlayerIdentity>();
        _stats = GetComponent<PlayerStats>();
        _health = GetComponent<Health>();
        _combat = GetComponent<PlayerCombat>();
        _agent = GetComponent<NavMeshAgent>();
        // A MovementValidator, when present, is turned off for the bot.
        if (TryGetComponent<MovementValidator>(out var guard)) guard.enabled = false;
        _home = transform.position;
        EnableAgent(transform.position);

        if (WarBot)
        {
            // Falls back to the bot's own position when the zone isn't found, so _warCenter is
            // always set for war mode.
            var zone = Zone.Find(ArenaBot ? 7 : Zone.WarId);
            _warCenter = zone != null ? zone.transform.position : transform.position;
            _mode = Mode.War;
        }
    }

    private void Update()
    {
        // Throttles thinking to every ThinkInterval (0.25 s), so per-tick amounts such as healing
        // are scaled to that rate.
        if (Time.time < _nextThink) return;
        _nextThink = Time.time + ThinkInterval;

        if (!_health.IsAlive)
        {
            // _dead makes the death cleanup run once; later ticks while dead return here.
            if (_dead) return;
            _dead = true;
            _combat.ServerSetTarget(null);
            _agent.enabled = false;                 // body waits for respawn
            return;
        }

        if (_dead)                                  // just back from the dead
        {
            _dead = false;
            _camp = null;
            // The old camp belongs to the previous life, so it is cleared and the agent is
            // re-enabled at the respawn position.
            EnableAgent(transform.position);
        }

        DrinkIfLow();

        if (_mode == Mode.War) TickWar();
        else TickHunt();
    }

    // ---- Hunting -------------------------------------------------------

    private void TickHunt()
    {
        // An anchored bot escorts its player: it picks a hunting area around
        // them and moves on when the player gets too far away.
        if (Anchor != null && !Zone.IsPvp(Anchor.transform.position)
            && Zone.At(Anchor.transform.position)?.Id != 6)
        {
            var player = Anchor.transform.position;
            // A new area is chosen on first use or when BotRules says the player has moved too far
            // from the current home.
            if (!_hasArea || BotRules.NeedsNewArea(Vector3.Distance(_home, player)))
            {
                _home = EscortArea(player);
                _hasArea = true;
                _camp = null;
                // If the new area is more than 140 units away, walking is skipped: the target is
                // dropped and the bot is warped, ending this tick.
                if (Distance(_home) > EscortWarp) { _combat.ServerSetTarget(null); Warp(_home); return; }
            }
        }

        var target = _combat.ServerTarget;
        // Leash: a dead target or one more than 45 units away horizontally is dropped, so a new
        // one can be searched for in the same tick.
        if (target != null && (!target.IsAlive || Distance(target.transform.position) > LeashRange))
        {
            _combat.ServerSetTarget(null);
            target = null;
        }

        if (target == null)
        {
            target = FindPrey();
            if (target != null) _combat.ServerSetTarget(target);
        }

        if (target != null) { Approach(target); return; }

        // Nothing in reach: regenerate, and hold or pick a hunting spot.
        Regenerate();
        // A fresh camp is chosen when none exists or when the bot has arrived within 8 units, so
        // an idle bot keeps moving between packs.
        if (_camp == null || Distance(_camp.Value) < CampArrived)
        {
            var spot = HuntingSpot(_stats.Level, _home, LeashRange, PlayerSpot, _rng);
            SetCamp(spot ?? Around(_home));
        }
        WalkToCamp();
    }

    private Vector3? PlayerSpot => Anchor != null ? Anchor.transform.position : null;

    private Vector3 EscortArea(Vector3 player)
    {
        // Candidate packs are non-boss prey of the right level inside the escort ring around the
        // player and outside PvP zones; one is picked at random.
        var packs = MonsterBrain.ServerAll.Where(m => m != null
            && m.Definition.BossAttacks.Count == 0
            && BotRules.IsPrey(_stats.Level, m.Level)
            && BotRules.InEscortRing(Vector3.Distance(m.transform.position, player))
            && !Zone.IsPvp(m.transform.position)).ToArray();
        if (packs.Length > 0) return packs[_rng.Next(packs.Length)].transform.position;
        // With no candidate, it tries a point 80 units from the player in a random direction,
        // snapped to the NavMesh within 20 units, else the player's own position.
        var offset = UnityEngine.Random.insideUnitCircle.normalized * 80f;
        return NavMesh.SamplePosition(player + new Vector3(offset.x, 0, offset.y), out var hit, 20f, NavMesh.AllAreas)
            ? hit.position : player;
    }

    private static Vector3 Around(Vector3 point)
    {
        // Random point within 15 units of the given point, snapped to the NavMesh within 8 units,
        // or the point itself if sampling fails.
        var offset = UnityEngine.Random.insideUnitCircle * 15f;
        return NavMesh.SamplePosition(point + new Vector3(offset.x, 0, offset.y), out var hit, 8f, NavMesh.AllAreas)
            ? hit.position : point;
    }

    private Health FindPrey()
    {
        Health best = null;
        // Starting bestSqr at the search range squared (900) both limits the search to 30 units
        // and keeps the nearest match.
        var bestSqr = PreySearchRange * PreySearchRange;
        var here = transform.position;
        var player = PlayerSpot;

        foreach (var brain in MonsterBrain.ServerAll)
        {
            if (brain == null) continue;
            if (brain.Definition.BossAttacks.Count > 0) continue;   // bosses aren't a soloable kill
            if (!BotRules.IsPrey(_stats.Level, brain.Level)) continue;
            // When anchored, monsters within BotRules.PlayerSpace of the player are left to the
            // player.
            if (player.HasValue && Vector3.Distance(brain.transform.position, player.Value) < BotRules.PlayerSpace) continue;
            // An escorting bot keeps out of PvP zones.
            if (player.HasValue && Zone.IsPvp(brain.transform.position)) continue;
            var sqr = (brain.transform.position - here).sqrMagnitude;
            if (sqr >= bestSqr) continue;
            // Health is fetched only after the cheaper distance checks; a missing or dead Health
            // skips the monster.
            var health = brain.GetComponent<Health>();
            if (health == null || !health.IsAlive) continue;
            best = health;
            bestSqr = sqr;
        }

        return best;
    }

    /// Where a soloing bot camps: near its home, in its level bracket, and clear of the player.
    private static Vector3? HuntingSpot(int level, Vector3 near, float range, Vector3? player, Random rng)
    {
        var rangeSqr = range * range;
        var spaceSqr = BotRules.PlayerSpace * BotRules.PlayerSpace;
        var packs = MonsterBrain.ServerAll.Where(m => m != null
            && m.Definition.BossAttacks.Count == 0
            && BotRules.IsPrey(level, m.Level)
            && (m.transform.position - near).sqrMagnitude < rangeSqr
            && !Zone.IsPvp(m.transform.position)
            && (player == null || (m.transform.position - player.Value).sqrMagnitude > spaceSqr)).ToArray();
        // Returns null when nothing matches; TickHunt then falls back to Around(_home).
        return packs.Length > 0 ? packs[rng.Next(packs.Length)].transform.position : null;
    }

    private void SetCamp(Vector3 camp)
    {
        _camp = camp;
        // Resets stuck tracking, so the bot gets a full StuckSeconds to start making progress
        // toward the new camp.
        _campBest = Distance(camp);
        _campProgressAt = Time.time;
    }

    private void WalkToCamp()
    {
        var camp = _camp.Value;
        var remaining = Distance(camp);
        // Progress only counts when the distance drops by more than 1 unit; for example, best 20
        // and now 19.5 is not progress, but 18.9 is.
        if (remaining < _campBest - 1f)             // still getting closer: not stuck
        {
            _campBest = remaining;
            _campProgressAt = Time.time;
        }
        else if (Time.time - _campProgressAt > StuckSeconds)
        {
            Warp(camp);                             // wedged on the terrain: teleport
            SetCamp(camp);
            return;
        }

        // The destination is only re-sent when the agent has no path or its destination is more
        // than 2 units (sqrMagnitude 4) from the camp.
        if (!_agent.hasPath || (_agent.destination - camp).sqrMagnitude > 4f)
            _agent.SetDestination(camp);
    }

    // ---- War -----------------------------------------------------------

    private void TickWar()
    {
        // Mathf.Max guards against a zero Max; the fraction drives both entering retreat and,
        // through WarReady, leaving it.
        var healthFraction = (float)_health.Current / Mathf.Max(1, _health.Max);
        if (!_retreating && BotRules.WarRetreat(healthFraction))
        {
            _retreating = true;
            _combat.ServerSetTarget(null);
            SetCamp(OwnBase());
        }

        if (_retreating)
        {
            if (SafeZone.Contains(transform.position))
                _health.ServerHeal(Mathf.CeilToInt(_health.Max * 0.05f));    // safe zones heal

            if (BotRules.WarReady(healthFraction)) _retreating = false;
            else
            {
                // _camp may have been cleared by a death during retreat, so OwnBase is used as
                // fallback.
                if (Distance(_camp ?? OwnBase()) > CampArrived) WalkToCamp();
                return;
            }
        }

        var target = _combat.ServerTarget;
        if (target != null && (!target.IsAlive || Distance(target.transform.position) > LeashRange))
        {
            _combat.ServerSetTarget(null);
            target = null;
        }

        if (target == null)
        {
            target = FindEnemy();
            if (target != null) _combat.ServerSetTarget(target);
        }

        if (target != null) { Approach(target); return; }

        Regenerate();

        if (ArenaBot)
        {
            // The first enemy-nation monument is the arena goal; with none the bot just idles
            // after regenerating.
            var monument = BorderMonument.All.FirstOrDefault(m => m != null && m.Nation != _identity.Nation);
            if (monument == null) return;
            if (monument.Health.IsAlive && Distance(monument.transform.position) < EnemySearchRange
                && _combat.ServerTarget == null) _combat.ServerSetTarget(monument.Health);
            if (_combat.ServerTarget == monument.Health)
            {
                Approach(monument.Health);
                return;
            }
            // The camp is only moved when the monument is more than 6 units from it, so a stable
            // camp keeps its stuck tracking.
            if (_camp == null || Geometry.HorizontalDistance(_camp.Value, monument.transform.position) > 6f)
                SetCamp(monument.transform.position);
            if (Distance(_camp.Value) > CampArrived) WalkToCamp();
            return;
        }

        // Nothing in reach: move with the squad along its lane of outposts.
        var squad = SquadOf(_identity.Nation);
        // AllianceB walks the layout mirrored (-1). All other nations use +1.
        var outpost = WarFieldLayout.Waypoint(_identity.Nation == Nation.AllianceB ? -1 : 1, squad.Lane, squad.Step);
        // ObjectId % 5 spreads bots over five slots 72 degrees apart, 4 units from the outpost;
        // ObjectId 7 gives slot 2 at 144 degrees.
        var spread = _identity.ObjectId % 5 * 72f * Mathf.Deg2Rad;
        var post = _warCenter + new Vector3(outpost.x + Mathf.Cos(spread) * 4f, 0, outpost.y + Mathf.Sin(spread) * 4f);
        if (NavMesh.SamplePosition(post, out var spot, 12f, NavMesh.AllAreas)) post = spot.position;
        // A 2-unit tolerance keeps small NavMesh sampling changes from resetting the camp every
        // tick.
        if (_camp == null || Geometry.HorizontalDistance(_camp.Value, post) > 2f)
            SetCamp(post);
        if (Distance(_camp.Value) > CampArrived) WalkToCamp();
    }

    private static Squad SquadOf(Nation nation)
    {
        // A new squad starts at Step 0, Dir 1 and a random lane.
        if (!_squads.TryGetValue(nation, out var squad))
            _squads[nation] = squad = new Squad { Lane = _squadRng.Next(WarFieldLayout.Lanes) };

        if (Time.time >= squad.NextMove)
        {
            // The squad advances every 15 to 25 seconds, however many bots call this per tick;
            // reaching step 0 picks a new random lane.
            squad.NextMove = Time.time + 15f + (float)_squadRng.NextDouble() * 10f;
            (squad.Step, squad.Dir) = BotRules.SquadStep(squad.Step, squad.Dir, WarFieldLayout.Steps);
            if (squad.Step == 0) squad.Lane = _squadRng.Next(WarFieldLayout.Lanes);
        }
        return squad;
    }

    private Vector3 OwnBase()
    {
        var zone = Zone.Find(ArenaBot ? 7 : Zone.WarId);
        // The nation's respawn point in the war or arena zone, else _warCenter when the zone isn't
        // found.
        return zone != null ? zone.RespawnFor(_identity.Nation) : _warCenter;
    }

    private Health FindEnemy()
    {
        Health best = null;
        var bestScore = float.MaxValue;
        var maxSqr = EnemySearchRange * EnemySearchRange;

        foreach (var other in PlayerIdentity.ServerPlayers)
        {
            // Only enemy-nation players within 30 units, inside a PvP zone, outside safe zones,
            // alive and not hidden are considered.
            if (other == null || other == _identity || other.Nation == _identity.Nation) continue;
            var sqr = (other.transform.position - transform.position).sqrMagnitude;
            if (sqr >= maxSqr) continue;
            if (!Zone.IsPvp(other.transform.position)) continue;
            if (SafeZone.Contains(other.transform.position)) continue;
            var health = other.GetComponent<Health>();
            if (health == null || !health.IsAlive || health.IsHidden) continue;

            // Lower scores win: health fraction plus distance fraction, each from 0 to 1. An enemy
            // at half health 15 units away scores 1.0; one at full health 6 units away that a
            // squadmate already fights scores 1 + 0.2 - 1 = 0.2 and is chosen.
            var score = (float)health.Current / Mathf.Max(1, health.Max) + Mathf.Sqrt(sqr) / EnemySearchRange;
            if (SquadFights(health)) score -= 1f;           // join a mate's fight rather than spreading out
            if (score < bestScore) { best = health; bestScore = score; }
        }
        return best;
    }

    // ---- Common --------------------------------------------------------

    private bool SquadFights(Health enemy)
    {
        foreach (var other in PlayerIdentity.ServerPlayers)
        {
            // Only other bots of the same nation count; a human ally's target doesn't.
            if (other == null || other == _identity || !other.IsBot || other.Nation != _identity.Nation) continue;
            if (other.TryGetComponent<PlayerCombat>(out var combat) && combat.ServerTarget == enemy) return true;
        }
        return false;
    }

    private void Approach(Health target)
    {
        var point = target.transform.position;
        // The 0.3 margin makes the bot close in slightly inside AttackRange before stopping.
        if (target.ReachDistance(transform.position) > _combat.AttackRange - 0.3f) _agent.SetDestination(point);
        else
        {
            if (_agent.hasPath) _agent.ResetPath();
            var toward = point - transform.position;
            toward.y = 0;
            // Turns only around the vertical axis, and skips near-zero vectors, which LookRotation
            // can't orient to.
            if (toward.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(toward);
        }
    }

    private void DrinkIfLow()
    {
        // Drinks below 35% health at most once per 12 seconds, healing ceil(45% of Max); Max 1000
        // below 350 heals 450.
        if (Time.time < _nextPotion || _health.Current >= _health.Max * 0.35f) return;
        _nextPotion = Time.time + PotionCooldown;
        _health.ServerHeal(Mathf.CeilToInt(_health.Max * PotionShare));
    }

    private void Regenerate()
    {
        if (_health.Current < _health.Max)
            _health.ServerHeal(Mathf.CeilToInt(_health.Max * RegenPerSecond * ThinkInterval));
    }

    private void EnableAgent(Vector3 at)
    {
        // The agent is enabled before Warp, which is required to place it; the position is snapped
        // to the NavMesh within 6 units when possible.
        _agent.enabled = true;
        if (NavMesh.SamplePosition(at, out var hit, 6f, NavMesh.AllAreas)) at = hit.position;
        _agent.Warp(at);
    }

    private void Warp(Vector3 at)
    {
        // Skipped while the agent is disabled during death; EnableAgent handles placement on
        // revival.
        if (!_agent.enabled) return;
        if (NavMesh.SamplePosition(at, out var hit, 8f, NavMesh.AllAreas)) at = hit.position;
        _agent.Warp(at);
    }

    /// <summary>
    /// Horizontal distance, so height differences on slopes don't affect leash, arrival or stuck
    /// checks.
    /// </summary>
    private float Distance(Vector3 point) => Geometry.HorizontalDistance(transform.position, point);
}
