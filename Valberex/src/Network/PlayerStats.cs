/*
 * Holds a player's progression on the server (level, experience, gold, national points, five
 * stats, mana and a timed buff) and mirrors it to clients through SyncVars, while owner-only
 * messages travel by target RPCs into static client events. ServerPrepare loads saved data into
 * private pending fields and configures Health. OnStartServer then copies those fields into the
 * SyncVars and runs ServerRecalculate. ServerRecalculate turns equipment, stats, level and buff
 * into damage bonus, defense, max health and max mana, so each change to those inputs calls it.
 * Update runs buff expiry and health and mana regeneration on the server.
 */
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using System;
using Valberex.Core;
using Valberex.Data;
using Valberex.Shared;
using UnityEngine;

namespace Valberex.Network
{
    [RequireComponent(typeof(Health))]
    public sealed class PlayerStats : NetworkBehaviour
    {
        /// <summary>
        /// Static, so it fires for messages reaching any PlayerStats on this client;
        /// ShowLocalMessage raises it directly, with no network round trip.
        /// </summary>
        public static event Action<string> ClientMessage;
        public static event Action<int> ClientLevelUp;
        public static void ShowLocalMessage(string text) => ClientMessage?.Invoke(text);
        // --- Synced / displayed ---
        public readonly SyncVar<int> _level = new SyncVar<int>(1);
        public readonly SyncVar<long> _exp = new SyncVar<long>();
        public readonly SyncVar<long> _gold = new SyncVar<long>();
        public readonly SyncVar<int> _damageBonus = new SyncVar<int>();
        public readonly SyncVar<int> _defense = new SyncVar<int>();
        public readonly SyncVar<int> _nationalPoints = new SyncVar<int>();
        public int Level => _level.Value;
        public long Exp => _exp.Value;
        public long ExpToNext => LevelRules.ExpToNext(_level.Value);
        public long Gold => _gold.Value;
        public int DamageBonus => _damageBonus.Value;
        public int Defense => _defense.Value;
        public int NationalPoints => _nationalPoints.Value;
        /// <summary>
        /// Not a SyncVar: it exists on the server only and is loaded in ServerPrepare, with
        /// negative values floored at 0.
        /// </summary>
        public int ServerDailyBossDay { get; set; }
        public readonly SyncVar<bool> _inStall = new SyncVar<bool>();
        /// <summary>True while the player's stall is open; the player cannot walk away then.</summary>
        public bool InStall => _inStall.Value;
        /// <summary>One number for the basic attack: its average swing plus the damage bonus.</summary>
        public int AttackPower => TryGetComponent(out PlayerCombat combat)
            ? (combat.MinDamage + combat.MaxDamage) / 2 + DamageBonus : DamageBonus;
        /// <summary>Weapon-tree masteries: the server's book, and the owner's copy of it.</summary>
        public MasteryBook ServerMasteries { get; } = new MasteryBook();
        /// <summary>
        /// Filled only on the owner's client by TargetMasteries, since ServerSendMasteries targets
        /// the owner alone.
        /// </summary>
        public MasteryBook ClientMasteries { get; } = new MasteryBook();
        /// <summary>
        /// Static and carries no data, so listeners re-read ClientMasteries after it fires.
        /// </summary>
        public static event Action ClientMasteriesChanged;
        public readonly SyncVar<int> _mana = new SyncVar<int>();
        public readonly SyncVar<int> _maxMana = new SyncVar<int>();
        public int Mana => _mana.Value;
        public int MaxMana => _maxMana.Value;
        public readonly SyncVar<int> _strength = new SyncVar<int>();
        public readonly SyncVar<int> _vitality = new SyncVar<int>();
        public readonly SyncVar<int> _dexterity = new SyncVar<int>();
        public readonly SyncVar<int> _intelligence = new SyncVar<int>();
        public readonly SyncVar<int> _wisdom = new SyncVar<int>();
        public int Stat(StatKind kind) => StatVar(kind).Value;
        /// <summary>
        /// StatRules recomputes this from the level and the five current stat values, so no counter
        /// is stored; raising the level or resetting stats changes it directly.
        /// </summary>
        public int StatPointsAvailable => StatRules.Available(_level.Value,
            _strength.Value, _vitality.Value, _dexterity.Value, _intelligence.Value, _wisdom.Value);
        /// <summary>
        /// Any kind other than the first four falls through to _wisdom, so callers range-check
        /// first, as ServerAddStat does with kindValue &gt;= 5.
        /// </summary>
        private SyncVar<int> StatVar(StatKind kind) =>
            kind switch
            {
                StatKind.Strength => _strength,
                StatKind.Vitality => _vitality,
                StatKind.Dexterity => _dexterity,
                StatKind.Intelligence => _intelligence,
                _ => _wisdom
            };
        public static string StatName(StatKind kind) => kind switch
        {
            StatKind.Strength => "Güç",
            StatKind.Vitality => "Can",
            StatKind.Dexterity => "Çeviklik",
            StatKind.Intelligence => "Zekâ",
            _ => "Mana"
        };
        /// <summary>
        /// Client-callable: kindValue arrives from the network, so the guard, the range test and
        /// the points check all run before a point is added.
        /// </summary>
        [ServerRpc]
        public void ServerAddStat(byte kindValue)
        {
            if (!PlayerGuard.Allow(this)) return;
            if (kindValue >= 5) return;
            var kind = (StatKind)kindValue;
            if (StatPointsAvailable <= 0)
            {
                ServerMessage("Stat puanın yok. Her seviyede 3 puan kazanırsın.");
                return;
            }
            // Adds one point per call; ServerRecalculate then folds the new stat into damage,
            // defense, health or mana.
            StatVar(kind).Value++;
            ServerRecalculate();
            ServerMessage($"{StatName(kind)} {StatVar(kind).Value} oldu.");
        }
        /// <summary>
        /// Saved stats in strength, vitality, dexterity, intelligence, wisdom order; OnStartServer
        /// writes index i through StatVar((StatKind)i), so this order must match StatKind's
        /// numbering.
        /// </summary>
        private readonly int[] _pendingStats = new int[5];
        public readonly SyncVar<byte> _buff = new SyncVar<byte>();
        public BuffKind ActiveBuff => (BuffKind)_buff.Value;
        // --- Server-side state ---
        private Health _health;
        private PlayerInventory _inventory;
        /// <summary>
        /// The pending values hold loaded data between ServerPrepare and OnStartServer;
        /// _pendingLevel defaults to 1, so a player who was never prepared still starts at a valid
        /// level.
        /// </summary>
        private long _pendingExp;
        private long _pendingGold;
        private int _pendingNationalPoints;
        private int _pendingLevel = 1;
        /// <summary>
        /// Carries fractional regeneration between frames, because health and mana only rise in
        /// whole points.
        /// </summary>
        private float _regenBuffer;
        private float _manaRegenBuffer;
        /// <summary>
        /// Buff state kept on the server only; clients see just the kind, through _buff.
        /// </summary>
        private BuffKind _buffKind;
        private float _buffAmount;
        private float _buffEndTime;
        /// <summary>
        /// Upper clamp used by ServerAddGold and ServerSetGold; 2,000,000,000 is just under
        /// int.MaxValue (2,147,483,647).
        /// </summary>
        public const long MaxGold = 2_000_000_000L;
        public override void Awake()
        {
            base.Awake();
            _health = GetComponent<Health>();
            _inventory = GetComponent<PlayerInventory>();
        }
        /// <summary>
        /// The level is clamped to 1..MaxLevel and negative amounts become 0; if the five saved
        /// stats fail StatRules.IsValid for that level, all five are reset to 0.
        /// </summary>
        public void ServerPrepare(CharacterData data)
        {
            _pendingLevel = Mathf.Clamp(data.Level, 1, LevelRules.MaxLevel);
            _pendingExp = Math.Max(0, data.Exp);
            _pendingGold = Math.Max(0, data.Gold);
            _pendingNationalPoints = Math.Max(0, data.NationalPoints);
            ServerDailyBossDay = Math.Max(0, data.DailyBossDay);
            int[] values = { data.StatStrength, data.StatVitality, data.StatDexterity, data.StatIntelligence, data.StatWisdom };
            bool pendingValid = StatRules.IsValid(_pendingLevel, values[0], values[1], values[2], values[3], values[4]);
            for (var i = 0; i < 5; i++) _pendingStats[i] = pendingValid ? values[i] : 0;
            // Health is configured from equipment plus pending vitality (index 1) before any
            // SyncVar holds values; the equipment damage part is not needed here.
            var (_, def, hp) = Bonus();
            _health.Configure(LevelRules.MaxHealth(_pendingLevel, hp + StatEffects.Health(_pendingStats[1])), def);
        }
        /// <summary>
        /// Publishes the pending values; if ServerPrepare never ran, these are level 1 and zeros.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            _level.Value = _pendingLevel;
            _exp.Value = _pendingExp;
            _gold.Value = _pendingGold;
            _nationalPoints.Value = _pendingNationalPoints;
            for (var i = 0; i < 5; i++) StatVar((StatKind)i).Value = _pendingStats[i];
            ServerRecalculate();
            // Mana starts full, and this must follow ServerRecalculate, which sets the maximum.
            _mana.Value = _maxMana.Value;
        }
        /// <summary>
        /// Stat effects add onto the equipment bonus, then the level adds to damage, and only then
        /// does the buff scale the total. Example: damage 20 with a 0.5 damage buff gains
        /// round((20+10)*0.5) = 15 and becomes 35; defense 10 with a 0.2 defense buff gains
        /// round(15*0.2) = 3. With a base of 0, the same buffs still give 5 and 1.
        /// </summary>
        public void ServerRecalculate()
        {
            var (dmg, def, hp) = Bonus();
            dmg += StatEffects.Damage(_strength.Value);
            def += StatEffects.Defense(_dexterity.Value);
            hp += StatEffects.Health(_vitality.Value);
            int newDmg = LevelRules.DamageBonus(_level.Value) + dmg;
            if (_buffKind == BuffKind.Damage) newDmg += Mathf.RoundToInt((newDmg + 10) * _buffAmount);
            if (_buffKind == BuffKind.Defense) def += Mathf.RoundToInt((def + 5) * _buffAmount);
            _damageBonus.Value = newDmg;
            _defense.Value = def;
            _health.ServerSetDefense(def);
            _health.ServerSetMax(LevelRules.MaxHealth(_level.Value, hp));
            _maxMana.Value = LevelRules.MaxMana(_level.Value) + StatEffects.Mana(_wisdom.Value);
            // A smaller maximum clips current mana; a larger one leaves the gap for regeneration
            // to fill.
            if (_mana.Value > _maxMana.Value) _mana.Value = _maxMana.Value;
            _buff.Value = (byte)_buffKind;
        }
        public bool ServerTrySpendMana(int amount)
        {
            if (_mana.Value < amount) return false;
            _mana.Value -= amount;
            return true;
        }
        public void ServerRestoreMana() => _mana.Value = _maxMana.Value;
        /// <summary>
        /// A new buff replaces any active one instead of stacking; its duration counts from now,
        /// and Update clears it once that time passes.
        /// </summary>
        public void ServerApplyBuff(BuffKind kind, float amount, float seconds)
        {
            _buffKind = kind; _buffAmount = amount; _buffEndTime = Time.time + seconds;
            ServerRecalculate();
        }
        /// <summary>
        /// Experience is always stored and announced; only when LevelRules reports levels gained
        /// does the level change, followed by recalculation, full health and mana, and a level-up
        /// notice to the owner.
        /// </summary>
        public void ServerAddExp(long amount)
        {
            if (amount <= 0) return;
            var (level, exp, levels) = LevelRules.AddExp(_level.Value, _exp.Value, amount);
            _exp.Value = exp;
            ServerMessage($"+{amount} EXP");
            if (levels <= 0) return;
            _level.Value = level;
            ServerRecalculate();
            _health.ServerRestoreFull();
            ServerRestoreMana();
            if (Owner.IsValid) TargetLevelUp(Owner, level);
        }
        /// <summary>
        /// Clamps at MaxGold instead of failing, so any surplus is lost.
        /// </summary>
        public void ServerAddGold(long amount)
        {
            if (amount <= 0) return;
            _gold.Value = Math.Min(MaxGold, _gold.Value + amount);
            ServerMessage($"+{amount} Altın");
        }
        /// <summary>
        /// Negative amounts are refused, so a call to spend can never add gold.
        /// </summary>
        public bool ServerTrySpendGold(long amount)
        {
            if (amount < 0 || _gold.Value < amount) return false;
            _gold.Value -= amount;
            return true;
        }
        /// <summary>
        /// Accepts negative points but keeps the total at 0 or above; for example, 3 plus -5 gives
        /// 0.
        /// </summary>
        public void ServerAddNationalPoints(int points) => _nationalPoints.Value = Math.Max(0, _nationalPoints.Value + points);
        public void ServerSetGold(long gold) => _gold.Value = Math.Max(0, Math.Min(MaxGold, gold));
        public void ServerSetStall(bool open) => _inStall.Value = open;
        /// <summary>Sets the level outright (GM tools); experience starts over and health and mana refill.</summary>
        public void ServerSetLevel(int level)
        {
            _level.Value = Mathf.Clamp(level, 1, LevelRules.MaxLevel);
            _exp.Value = 0;
            ServerRecalculate();
            _health.ServerRestoreFull();
            ServerRestoreMana();
        }
        /// <summary>
        /// Gives the killer one national point, announces the kill to every player and tells the
        /// killer privately.
        /// </summary>
        public void ServerPlayerKill(PlayerIdentity victim)
        {
            _nationalPoints.Value += 1;
            var killer = GetComponent<PlayerIdentity>();
            ServerAnnounceAll($"[PvP] {killer.DisplayName}, {victim.DisplayName} adlı düşmanı öldürdü!");
            ServerMessage("+1 Ulusal Puan");
        }
        [TargetRpc]
        private void TargetWorldMessage(NetworkConnection connection, string text) => ClientWorldMessage?.Invoke(text);
        /// <summary>
        /// Skips destroyed entries, players without a valid connection and objects lacking
        /// PlayerStats, then sends each owner its own target RPC.
        /// </summary>
        public static void ServerAnnounceAll(string text)
        {
            foreach (var id in PlayerIdentity.ServerPlayers)
                if (id != null && id.Owner.IsValid && id.TryGetComponent(out PlayerStats stats))
                    stats.TargetWorldMessage(id.Owner, text);
        }
        /// <summary>
        /// Owner-only messages are dropped silently when the owner connection is not valid.
        /// </summary>
        public void ServerMessage(string text) { if (Owner.IsValid) TargetMessage(Owner, text); }
        public void ServerWorldMessage(string text) { if (Owner.IsValid) TargetWorldMessage(Owner, text); }
        public void ServerSendMasteries() { if (Owner.IsValid) TargetMasteries(Owner, ServerMasteries.Pack()); }
        public override void OnStartClient()
        {
            base.OnStartClient();
            // Only the owner holds its masteries, so only the owner asks for them.
            if (IsOwner) ServerRequestMasteries();
        }
        /// <summary>
        /// Called from the owner's OnStartClient; the reply returns to the owner through
        /// ServerSendMasteries.
        /// </summary>
        [ServerRpc]
        private void ServerRequestMasteries()
        {
            if (!PlayerGuard.Allow(this)) return;
            ServerSendMasteries();
        }
        [TargetRpc]
        private void TargetMasteries(NetworkConnection connection, string packed)
        {
            // Replaces the client copy with the server's packed book, then raises the static
            // change event.
            ClientMasteries.Load(packed);
            ClientMasteriesChanged?.Invoke();
        }
        private void Update()
        {
            // Buffs and regeneration run on the server, so clients return here without doing
            // anything.
            if (!IsServerInitialized) return;
            // Expiry calls ServerRecalculate so the buffed damage or defense falls back.
            if (_buffKind != BuffKind.None && Time.time >= _buffEndTime)
            {
                _buffKind = BuffKind.None; ServerRecalculate();
            }
            // Mana regenerates from max mana at RegenFractionPerSecond with no delay after damage;
            // the player only has to be alive.
            if (_health.IsAlive && _mana.Value < _maxMana.Value)
            {
                _manaRegenBuffer += _maxMana.Value * RegenFractionPerSecond * Time.deltaTime;
                int mAmount = Mathf.FloorToInt(_manaRegenBuffer);
                if (mAmount > 0)
                {
                    _manaRegenBuffer -= mAmount;
                    _mana.Value = Mathf.Min(_maxMana.Value, _mana.Value + mAmount);
                }
            }
            // Health regeneration waits RegenDelay seconds after the last damage. Example: a max
            // of 500 gives 500 * 0.02 = 10 per second, about 0.17 per frame at 60 frames per
            // second, so the buffer heals 1 roughly every sixth frame and keeps the remainder.
            if (!_health.IsAlive || _health.Current >= _health.Max) return;
            if (Time.time - _health.LastDamagedTime < RegenDelay) return;
            _regenBuffer += _health.Max * RegenFractionPerSecond * Time.deltaTime;
            int amount = Mathf.FloorToInt(_regenBuffer);
            if (amount <= 0) return;
            _regenBuffer -= amount;
            _health.ServerHeal(amount);
        }
        private const float RegenDelay = 8f;
        private const float RegenFractionPerSecond = 0.02f;
        /// <summary>
        /// Totals equipment bonuses from the server inventory, which Awake fetches from the same
        /// object.
        /// </summary>
        private (int damage, int defense, int health) Bonus() =>
            ItemCatalog.Instance.EquipmentBonus(_inventory.ServerEquipment());
        [TargetRpc]
        private void TargetMessage(NetworkConnection connection, string text) => ClientMessage?.Invoke(text);
        [TargetRpc]
        private void TargetLevelUp(NetworkConnection connection, int level)
        {
            ClientLevelUp?.Invoke(level);
            ClientMessage?.Invoke($"Seviye atladın! Lv.{level}  ·  +3 stat puanı (I)");
        }
        public static event Action<string> ClientWorldMessage;
    }
}
