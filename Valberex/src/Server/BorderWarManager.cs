/*
 * Runs the scheduled border war in zone 7 as a once-a-second state machine: Update derives the
 * phase from the start time, and phase changes drive registration, the start of the fight,
 * scoring, rewards and the return to town. Players sign up through the toggle delegate installed
 * on PlayerDungeon. Deaths and monument topples arrive through static events subscribed in
 * OnEnable. On each tick while anything is active, the state is sent to every connected player.
 * The registration, fighter and bot lists persist from Begin until ReturnFighters clears them
 * along with the debug start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FishNet;
using FishNet.Object;
using UnityEngine;
using Valberex.Core;
using Valberex.Network;
using Valberex.Shared;

namespace Valberex.Server
{
    /// <summary>
    /// Sınır Savaşı: dünya 7'de iki ulus birbirine saldırır; karşı anıtı
    /// yıkmak ve düşman öldürmek puan; en çok puan alan ulusun savaşçıları
    /// ulusal puan + altın kazanır.
    /// </summary>
    public sealed class BorderWarManager : MonoBehaviour
    {
        const float TickSeconds = 1f;

        /// <summary>DEBUG: bu zamana (UTC) göre başlat — test savaşı için.
        /// Sunucuyu yeniden başlatınca sıfırlanır.</summary>
        public static DateTime? DebugStart;

        /// <summary>
        /// Minute values already announced in this registration window; Add fails on repeats, so
        /// each countdown message goes out once.
        /// </summary>
        readonly HashSet<int> _announced = new();
        /// <summary>
        /// Registrations in sign-up order, which is also the queue position reported to players.
        /// </summary>
        readonly List<PlayerDungeon> _registered = new();
        /// <summary>
        /// Players actually sent into the arena; kept after the fight so End can reward them and
        /// ReturnFighters can bring them back.
        /// </summary>
        readonly List<PlayerDungeon> _fighters = new();
        readonly List<BotBrain> _bots = new();

        DateTime _start;
        BorderWarPhase _phase = BorderWarPhase.Idle;
        float _nextTick;
        int _scoreA;
        int _scoreB;
        /// <summary>
        /// _running is true only between a Begin that found fighters and End; _finishing then
        /// covers the result period until _finishedUntil.
        /// </summary>
        bool _running;
        bool _finishing;
        DateTime _finishedUntil;

        void OnEnable()
        {
            PlayerDungeon.ServerBorderWarToggle = Toggle;
            PlayerLife.ServerPlayerDied += OnPlayerDied;
            BorderMonument.ServerToppled += OnMonumentToppled;
        }

        void OnDisable()
        {
            PlayerDungeon.ServerBorderWarToggle = null;
            PlayerLife.ServerPlayerDied -= OnPlayerDied;
            BorderMonument.ServerToppled -= OnMonumentToppled;
            BorderMonument.ServerActive = false;
        }

        void Update()
        {
            if (!InstanceFinder.ServerManager || !InstanceFinder.ServerManager.Started || Time.time < _nextTick)
                return;
            _nextTick = Time.time + TickSeconds;
            // Nothing happens on servers that do not host zone 7.
            if (Zone.Find(7) == null)
                return;

            var now = DateTime.UtcNow;
            if (_phase == BorderWarPhase.Idle)
                _start = DebugStart ?? OneOffStart(now) ?? BorderWarRules.NextStart(now);
            var next = BorderWarRules.PhaseAt(now, _start);
            bool changed = next != _phase;
            if (changed)
            {
                // Running only triggers Begin when reached from Registration, so a server that
                // starts mid-war teleports no one; any other new phase goes to End.
                if (next == BorderWarPhase.Registration) OpenRegistration();
                else if (next == BorderWarPhase.Running) { if (_phase == BorderWarPhase.Registration) Begin(); }
                else End();
                _phase = next;
            }

            if (_phase == BorderWarPhase.Registration)
                AnnounceCountdown(now);
            // Fighters come home once the result period set in End has elapsed, whatever the phase
            // is.
            if (_finishing && now >= _finishedUntil)
                ReturnFighters();
            // A change back to Idle still publishes once, so clients see the transition.
            if (_phase != BorderWarPhase.Idle || _running || _finishing || changed)
                Publish(now);
        }

        /// <summary>GM'nin tek seferlik savaş dosyası: borderwar-once.txt (UTC,
        /// biçimler için BorderWarRules.ParseOneOff). Savaş beklenirken (Idle) okunur.</summary>
        static DateTime? OneOffStart(DateTime now)
        {
            // The file sits in the folder above Application.dataPath and is re-read on every idle
            // tick; an IOException counts as no one-off start.
            var path = Path.Combine(Application.dataPath, "..", "borderwar-once.txt");
            try
            {
                return File.Exists(path)
                    ? BorderWarRules.ParseOneOff(File.ReadAllText(path), now)
                    : null;
            }
            catch (IOException) { return null; }
        }

        void OpenRegistration()
        {
            _registered.Clear();
            _announced.Clear();
            Announce(BorderWarRules.RegisterMinutes);
        }

        void AnnounceCountdown(DateTime now)
        {
            // Ceiling rounds partial minutes up: 4 min 10 s left gives 5 and 30 s left gives 1,
            // the only two values announced here.
            int minutes = (int)Math.Ceiling((_start - now).TotalMinutes);
            if (minutes == 5 || minutes == 1)
                Announce(minutes);
        }

        void Announce(int minutes)
        {
            if (!_announced.Add(minutes))
                return;
            PlayerStats.ServerAnnounceAll(Data.Loc.Fmt(
                "[Sınır Savaşı] {0} dakika sonra başlıyor! Lv {1}+ oyuncular G penceresinden kayıt olabilir (ulus başına 4 kişi).",
                minutes, BorderWarRules.MinLevel));
        }

        void Toggle(PlayerDungeon player)
        {
            if (player == null)
                return;
            var stats = player.GetComponent<PlayerStats>();

            // A second toggle withdraws a registration even outside the registration phase; new
            // sign-ups require the phase and MinLevel.
            if (_registered.Remove(player))
            {
                stats.ServerMessage("Sınır Savaşı kaydın silindi.");
                return;
            }
            if (_phase != BorderWarPhase.Registration)
            {
                stats.ServerMessage("Sınır Savaşı kaydı başlamadan önceki 10 dakikada açık.");
                return;
            }
            if (stats.Level < BorderWarRules.MinLevel)
            {
                stats.ServerMessage(Data.Loc.Fmt("Sınır Savaşı için seviye {0} gerekli.", BorderWarRules.MinLevel));
                return;
            }
            _registered.Add(player);
            var nation = player.GetComponent<PlayerIdentity>().Nation;
            // Queue position counts only this player's nation, including the entry just added;
            // positions beyond TeamSize get the waiting-list message.
            int queue = _registered.Count(p => p != null && p.GetComponent<PlayerIdentity>().Nation == nation);
            stats.ServerMessage(queue <= BorderWarRules.TeamSize
                ? Data.Loc.Fmt("Sınır Savaşı'na kaydoldun ({0}. sıra). Başlayınca arenaya alınacaksın.", queue)
                : Data.Loc.Fmt("Sınır Savaşı'na kaydoldun ({0}. sıra): ulusundan ilk 4 kişi girer, yer açılırsa sen girersin.", queue));
        }

        void Begin()
        {
            // Registrants who disconnected or despawned during registration are dropped before
            // teams are picked.
            _registered.RemoveAll(p => p == null || !p.IsSpawned);
            _fighters.Clear();
            var zone = Zone.Find(7);
            var rng = new System.Random();
            var nations = new[] { Nation.AllianceA, Nation.AllianceB };

            // Ulus başına ilk 4 (sıraya girmiş olanlar önce gider).
            var botManager = GetComponent<BotManager>();
            foreach (var nation in nations)
            {
                // Players whose ServerCopy is set are left out; Team receives the rest of each
                // nation's registrants in sign-up order.
                _fighters.AddRange(BorderWarRules.Team(_registered.Where(p =>
                        p.GetComponent<PlayerIdentity>().Nation == nation && p.ServerCopy == null)));
            }

            // With no fighters, _running stays false; End later only clears registrations and the
            // debug start.
            if (_fighters.Count == 0)
            {
                PlayerStats.ServerAnnounceAll("[Sınır Savaşı] Kimse kaydolmadı, bugünkü savaş yapılmayacak.");
                return;
            }
            _running = true;
            _scoreA = _scoreB = 0;
            BorderMonument.ServerActive = true;
            foreach (var monument in BorderMonument.All)
                monument.ServerRaise();

            foreach (var fighter in _fighters)
            {
                var nation = fighter.GetComponent<PlayerIdentity>().Nation;
                var health = fighter.GetComponent<Health>();
                // Dead fighters are revived before the teleport, and Spread places each near their
                // nation's respawn point.
                if (!health.IsAlive)
                    health.ServerRestoreFull();
                fighter.GetComponent<PlayerTravel>().ServerTeleport(Spread(zone.RespawnFor(nation), rng));
                fighter.GetComponent<PlayerStats>().ServerMessage("Sınır Savaşı başladı! Düşmanları ve karşı anıtı yık.");
            }
            foreach (var nation in nations)
                PlayerParty.ServerFormTeam(_fighters.Where(f => f.GetComponent<PlayerIdentity>().Nation == nation)
                    .Select(f => f.GetComponent<PlayerParty>()).ToList());

            // Registrants not selected stay in _registered, so Publish still reports them as
            // registered.
            foreach (var p in _registered.Except(_fighters))
                p.GetComponent<PlayerStats>().ServerMessage("Sınır Savaşı doldu: ulusundan ilk 4 kişi girdi.");

            // Each side is topped up to TeamSize with bots, and only if a BotManager sits on this
            // object. Bot level is the rounded average level of all fighters from both nations,
            // plus -1, 0 or 1, clamped to MinLevel..MaxLevel. For example, fighters at 30 and 34
            // average 32, which gives 31 to 33.
            foreach (var nation in nations)
                for (int i = _fighters.Count(f => f.GetComponent<PlayerIdentity>().Nation == nation); i < BorderWarRules.TeamSize && botManager != null; i++)
                    _bots.Add(botManager.SpawnArenaBot(nation, Mathf.Clamp(
                        Mathf.RoundToInt((float)_fighters.Average(f => f.GetComponent<PlayerStats>().Level)) + rng.Next(-1, 2), BorderWarRules.MinLevel, LevelRules.MaxLevel), Spread(zone.RespawnFor(nation), rng)));

            PlayerStats.ServerAnnounceAll(Data.Loc.Fmt(
                "[Sınır Savaşı] {0} başladı! Süre: {1} dakika.", Names(), BorderWarRules.DurationMinutes));
        }

        /// <summary>
        /// Offsets x and z each by a uniform value in [-3, 3) and keeps y, so fighters do not stack
        /// on one spot.
        /// </summary>
        static Vector3 Spread(Vector3 at, System.Random rng) =>
            at + new Vector3((float)rng.NextDouble() * 6f - 3f, 0f, (float)rng.NextDouble() * 6f - 3f);

        static string Names() => NationInfo.Name(Nation.AllianceA) + " - " + NationInfo.Name(Nation.AllianceB);

        void OnPlayerDied(PlayerIdentity victim, NetworkObject killer)
        {
            // Only deaths of a victim standing in zone 7 while the war runs are counted, and a
            // point goes only to a killer with a PlayerIdentity of the other nation.
            if (!_running || victim == null || Zone.At(victim.transform.position)?.Id != 7)
                return;
            if (killer != null && killer.TryGetComponent<PlayerIdentity>(out var attacker) && attacker.Nation != victim.Nation)
                AddScore(attacker.Nation, BorderWarRules.KillPoints);
        }

        void OnMonumentToppled(BorderMonument monument, NetworkObject killer)
        {
            if (!_running)
                return;

            // Karşı ulus puan alır
            var opponent = monument.Nation == Nation.AllianceA ? Nation.AllianceB : Nation.AllianceA;
            // A toppled monument always scores for the nation that does not own it.
            AddScore(opponent, BorderWarRules.MonumentPoints);
            PlayerStats.ServerAnnounceAll(Data.Loc.Fmt("[Sınır Savaşı] {0} anıtı yıkıldı! +{1} puan {2} ulusuna.",
                NationInfo.Name(monument.Nation), BorderWarRules.MonumentPoints, NationInfo.Name(opponent)));
        }

        void AddScore(Nation nation, int points)
        {
            // Any nation other than AllianceB scores as side A.
            if (nation == Nation.AllianceB) _scoreB += points;
            else _scoreA += points;
        }

        void End()
        {
            if (!_running)
            {
                // Kayıt vardı ama hiç savaşçı çıkmadı.
                _registered.Clear();
                DebugStart = null;
                return;
            }
            _running = false;
            _finishing = true;
            // Results stay up for ResultSeconds; Update calls ReturnFighters once this deadline
            // passes.
            _finishedUntil = DateTime.UtcNow.AddSeconds(BorderWarRules.ResultSeconds);
            Attackability.ServerTruceZone = 7; // savaşçılar dönerken kimse hasar vermesin
            BorderMonument.ServerActive = false;
            var winner = BorderWarRules.Winner(_scoreA, _scoreB);
            PlayerStats.ServerAnnounceAll(winner == 0
                ? Data.Loc.Fmt("[Sınır Savaşı] Bitti: berabere ({0} - {1}).", _scoreA, _scoreB)
                : Data.Loc.Fmt("[Sınır Savaşı] {0} kazandı! ({1} - {2})",
                    NationInfo.Name(winner == 1 ? Nation.AllianceA : Nation.AllianceB), _scoreA, _scoreB));

            // Only fighters still spawned are rewarded; NationalPoints and Gold set the amounts
            // from the win flag, the draw flag and the fighter's level.
            foreach (var fighter in _fighters.Where(f => f != null && f.IsSpawned))
            {
                var nation = fighter.GetComponent<PlayerIdentity>().Nation;
                // Winner codes: 0 is a draw, 1 is AllianceA, 2 is AllianceB.
                bool winning = winner != 0 && winner == (nation == Nation.AllianceA ? 1 : 2);
                var stats = fighter.GetComponent<PlayerStats>();
                int points = BorderWarRules.NationalPoints(winning, winner == 0);
                long gold = BorderWarRules.Gold(stats.Level, winning);
                stats.ServerAddNationalPoints(points);
                stats.ServerAddGold(gold);
                stats.ServerMessage(Data.Loc.Fmt("Sınır Savaşı ödülü: +{0} ulus puanı, +{1} altın.", points, gold));
            }
        }

        void ReturnFighters()
        {
            _finishing = false;
            // -1 lifts the truce set in End.
            Attackability.ServerTruceZone = -1;
            var zone = Zone.Find(Zone.TownId);
            foreach (var fighter in _fighters.Where(f => f != null && f.IsSpawned))
            {
                var nation = fighter.GetComponent<PlayerIdentity>().Nation;
                // Fighters who have already left zone 7 are neither moved nor revived.
                if (Zone.At(fighter.transform.position)?.Id != 7)
                    continue;
                var health = fighter.GetComponent<Health>();
                if (!health.IsAlive)
                    health.ServerRestoreFull();
                // Vector3.zero is the fallback when no town zone is found.
                fighter.GetComponent<PlayerTravel>().ServerTeleport(zone != null ? zone.RespawnFor(nation) : Vector3.zero);
            }
            var manager = GetComponent<BotManager>();
            foreach (var bot in _bots)
                if (bot != null && manager != null)
                    manager.RemoveBot(bot);
            _bots.Clear();
            _fighters.Clear();
            _registered.Clear();
            // Clearing the lists and the debug start here readies the manager for the next
            // scheduled war.
            DebugStart = null;
        }

        void Publish(DateTime now)
        {
            // Destroyed registrants are removed first, because RegisteredOf reads a component from
            // each entry.
            _registered.RemoveAll(p => p == null);
            int RegisteredOf(Nation n) =>
                _registered.Count(p => p.GetComponent<PlayerIdentity>().Nation == n);

            // The client countdown target is the end of the result period while finishing, the
            // war's end while running, and the start time otherwise.
            var at = _finishing ? _finishedUntil : _phase == BorderWarPhase.Running ? _start.AddMinutes(BorderWarRules.DurationMinutes) : _start;
            // ToList takes a snapshot before sending; bots and players without a valid owner
            // connection are skipped.
            foreach (var identity in PlayerIdentity.ServerPlayers.Where(p => p != null && !p.IsBot).ToList())
            {
                if (!identity.TryGetComponent<PlayerDungeon>(out var dungeon) || !dungeon.Owner.IsValid)
                    continue;
                bool registered = _registered.Contains(dungeon);
                bool fighting = (_running || _finishing) && _fighters.Contains(dungeon);
                // The phase sent is Finished during the result period, and Idle when the schedule
                // says Running but no fight began, so clients do not show an empty war.
                dungeon.TargetBorderWar(dungeon.Owner, new BorderWarState
                {
                    Phase = (byte)(_finishing ? BorderWarPhase.Finished
                        : _running || _phase != BorderWarPhase.Running ? _phase : BorderWarPhase.Idle),
                    AtTicks = at.Ticks,
                    ScoreA = _scoreA,
                    ScoreB = _scoreB,
                    RegisteredA = RegisteredOf(Nation.AllianceA),
                    RegisteredB = RegisteredOf(Nation.AllianceB),
                    Registered = registered,
                    Fighting = fighting,
                });
            }
        }
    }
}
