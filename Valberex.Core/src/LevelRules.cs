using System;

namespace Valberex.Core
{
    /// <summary>
    /// Erfahrung und Stufen, dazu Leben, Mana und Schadensbonus je Stufe.
    /// </summary>
    public static class LevelRules
    {
        public const int MaxLevel = 60;
        public const int BaseHealth = 200;
        public const int HealthPerLevel = 25;
        public const int DamagePerLevel = 2;

        /// <summary>
        /// Benötigte Erfahrung für den Sprung von der Stufe auf die nächste.
        /// </summary>
        public static long ExpToNext(int level) => level >= MaxLevel ? 0 : (long)Math.Round(80d * Math.Pow(level, 1.6));

        /// <summary>
        /// Maximale Lebenspunkte einschließlich Ausrüstungsbonus.
        /// </summary>
        public static int MaxHealth(int level, int equipmentBonus) => BaseHealth + HealthPerLevel * (level - 1) + equipmentBonus;

        /// <summary>
        /// Stufenbonus auf den Schaden.
        /// </summary>
        public static int DamageBonus(int level) => DamagePerLevel * (level - 1);

        /// <summary>
        /// Fügt Erfahrung hinzu und steigt auf. Liefert (Stufe, Resterfahrung, Anzahl der Aufstiege).
        /// </summary>
        public static (int level, long exp, int gained) AddExp(int level, long exp, long gained)
        {
            // Negative experience is ignored, so exp can never drop below its old value.
            int before = level;
            exp += Math.Max(0, gained);
            // This can pass several levels at once. Each step pays the cost of the current level
            // before moving up.
            while (level < MaxLevel && exp >= ExpToNext(level)) { exp -= ExpToNext(level); level++; }
            // At max level, leftover experience is dropped.
            if (level >= MaxLevel) exp = 0;
            return (level, exp, level - before);
        }

        public const int BaseMana = 100;
        public const int ManaPerLevel = 10;

        /// <summary>
        /// Levels below 1 count as 1, so mana never falls below BaseMana. MaxHealth has no such
        /// clamp.
        /// </summary>
        public static int MaxMana(int level) => BaseMana + ManaPerLevel * (Math.Max(1, level) - 1);
    }

    /// <summary>
    /// Ein Eintrag der Beuteliste.
    /// Ausrüstung (Gear) wird gemeinsam gewürfelt, gewichtet nach LootRules.GearChance.
    /// </summary>
    public readonly struct LootEntry
    {
        public readonly int ItemId;
        public readonly float Chance;
        public readonly int Min;
        public readonly int Max;
        public readonly bool Gear;
        /// <summary>
        /// Rang für die Ausrüstungschance (Index in LootRules.TierScale).
        /// </summary>
        public readonly int Tier;
        public LootEntry(int itemId, float chance, int min, int max, bool gear = false, int tier = 0)
        { ItemId = itemId; Chance = chance; Min = min; Max = max; Gear = gear; Tier = tier; }
    }

    /// <summary>
    /// Beutewürfe und Aufteilung der Belohnung.
    /// </summary>
    public static class LootRules
    {
        public const float GearDropScale = 0.3f;
        /// <summary>
        /// Faktor auf die Ausrüstungschance je Rang.
        /// </summary>
        public static readonly float[] TierScale = { 0.3f, 0.1f, 0.03f };
        /// <summary>
        /// Höchstzahl der Stapel je Beutewurf.
        /// </summary>
        public const int MaxStacksPerBox = 3;

        /// <summary>
        /// Ausrüstungschance eines Eintrags, nach Rang skaliert.
        /// </summary>
        public static float GearChance(LootEntry entry) =>
            Math.Max(0f, entry.Chance) * TierScale[Math.Min(Math.Max(entry.Tier, 0), TierScale.Length - 1)];

        /// <summary>
        /// Wirft die Beute: jeder normale Eintrag für sich, dazu höchstens ein Ausrüstungsteil vorne – nie mehr als MaxStacksPerBox Stapel.
        /// </summary>
        public static System.Collections.Generic.List<ItemStack> Roll(System.Collections.Generic.IReadOnlyList<LootEntry> table, System.Random rng)
        {
            var drops = new System.Collections.Generic.List<ItemStack>();
            float gearTotal = 0f;
            foreach (var entry in table)
            {
                // Gear is not rolled on its own. Its chances are added up into one shared roll.
                if (entry.Gear) { gearTotal += GearChance(entry); continue; }
                if (rng.NextDouble() >= entry.Chance) continue;
                drops.Add(Stack(entry, rng));
            }
            // The summed chance, capped at 1, decides whether any gear drops. A second weighted
            // roll then picks which item.
            if (gearTotal > 0f && rng.NextDouble() < Math.Min(1f, gearTotal))
            {
                double r = rng.NextDouble() * gearTotal; // ein Gegenstand, nach Ausrüstungschance gewichtet
                foreach (var entry in table)
                {
                    if (!entry.Gear) continue;
                    r -= GearChance(entry);
                    // Gear goes first in the list, so cutting to MaxStacksPerBox drops normal
                    // items before gear.
                    if (r <= 0.0) { drops.Insert(0, Stack(entry, rng)); break; }
                }
            }
            if (drops.Count > MaxStacksPerBox) drops.RemoveRange(MaxStacksPerBox, drops.Count - MaxStacksPerBox);
            return drops;
        }

        private static ItemStack Stack(LootEntry entry, System.Random rng) =>
            new ItemStack(entry.ItemId, rng.Next(entry.Min, Math.Max(entry.Min, entry.Max) + 1));

        /// <summary>
        /// Both ends are inclusive. max is raised to min if it is lower.
        /// </summary>
        public static int RollGold(int min, int max, System.Random rng) => rng.Next(min, Math.Max(min, max) + 1);

        /// <summary>
        /// Belohnung nach Schadensanteil verteilen – der größte Anteil bekommt den Rundungsrest, niemand bekommt etwas ohne Schaden.
        /// </summary>
        public static System.Collections.Generic.Dictionary<TKey, long> SplitByShare<TKey>(
            System.Collections.Generic.IReadOnlyDictionary<TKey, int> damageByAttacker, long reward)
        {
            var shares = new System.Collections.Generic.Dictionary<TKey, long>();
            // Negative damage counts as 0 toward the total, and attackers with no damage get no
            // entry.
            long total = System.Linq.Enumerable.Sum(damageByAttacker.Values, d => d > 0 ? d : 0L);
            if (total <= 0 || reward <= 0) return shares;
            foreach (var pair in damageByAttacker)
                if (pair.Value > 0) shares[pair.Key] = reward * pair.Value / total;
            var top = System.Linq.Enumerable.First(System.Linq.Enumerable.OrderByDescending(damageByAttacker, p => p.Value)).Key;
            // The rounding remainder goes to the top attacker. In the example above, 66 becomes
            // 67, so the shares always add up to the reward.
            shares[top] += reward - System.Linq.Enumerable.Sum(shares.Values);
            return shares;
        }
    }

    /// <summary>
    /// Umrechnung zwischen Welt, Weltkarte und Minimap.
    /// </summary>
    public static class MapRules
    {
        /// <summary>
        /// Weltposition auf die Kartenkoordinate (Mitte 0,5).
        /// </summary>
        public static UnityEngine.Vector2 ToMap(UnityEngine.Vector3 world, UnityEngine.Vector3 center, UnityEngine.Vector2 halfExtents) =>
            new UnityEngine.Vector2((world.x - center.x) / (2f * halfExtents.x) + 0.5f, (world.z - center.z) / (2f * halfExtents.y) + 0.5f);

        /// <summary>
        /// Kartenmarke auf die Weltposition (Höhe der Kartenmitte).
        /// </summary>
        public static UnityEngine.Vector3 ToWorld(UnityEngine.Vector2 map, UnityEngine.Vector3 center, UnityEngine.Vector2 halfExtents) =>
            new UnityEngine.Vector3(center.x + (map.x - 0.5f) * 2f * halfExtents.x, center.y, center.z + (map.y - 0.5f) * 2f * halfExtents.y);

        /// <summary>
        /// Versatz auf der Minimap in Pixeln.
        /// </summary>
        public static UnityEngine.Vector2 MinimapOffset(UnityEngine.Vector3 self, UnityEngine.Vector3 other, float viewRadius, float pixelRadius)
        {
            // The scale is pixels per world unit. A view radius of 0 gives infinity.
            float scale = pixelRadius / viewRadius;
            return new UnityEngine.Vector2(other.x - self.x, other.z - self.z) * scale;
        }

        /// <summary>
        /// Liegt der Versatz innerhalb der Minimap (abzüglich Rand)?
        /// </summary>
        public static bool InsideMinimap(UnityEngine.Vector2 offset, float pixelRadius, float margin = 0f) =>
            UnityEngine.Mathf.Abs(offset.x) <= pixelRadius - margin && UnityEngine.Mathf.Abs(offset.y) <= pixelRadius - margin;
    }

    /// <summary>
    /// Plausibilitätsprüfung der Bewegung – der horizontale Weg darf Tempo mal Zeit mal Toleranz plus Reserve nicht überschreiten.
    /// </summary>
    public static class MovementRules
    {
        public const float DefaultTolerance = 1.2f;
        /// <summary>
        /// Feste Reserve auf die erlaubte Strecke.
        /// </summary>
        public const float Slack = 0.5f;

        /// <summary>
        /// Darf der Bewegungswert von from nach to gehen, wenn seit dem letzten Paket elapsedSeconds vergangen sind und der Spieler höchstens maxSpeed über Grund macht?
        /// </summary>
        public static bool IsMoveAllowed(UnityEngine.Vector3 from, UnityEngine.Vector3 to, float maxSpeed, double elapsedSeconds, float tolerance = DefaultTolerance) =>
            Geometry.HorizontalDistance(from, to) <= maxSpeed * (float)elapsedSeconds * tolerance + Slack;
    }

    /// <summary>
    /// Gruppe – bis zu acht Mitglieder, das erste ist der Führer (Leader).
    /// </summary>
    public sealed class PartyRoster<T>
    {
        public const int MaxSize = 8;

        private readonly System.Collections.Generic.List<T> _members = new System.Collections.Generic.List<T>();

        public PartyRoster(T leader) => _members.Add(leader);

        public T Leader => _members[0];
        public System.Collections.Generic.IReadOnlyList<T> Members => _members;
        public int Count => _members.Count;
        public bool IsFull => _members.Count >= MaxSize;
        /// <summary>
        /// With fewer than two members, the group counts as disbanded.
        /// </summary>
        public bool IsDisbanded => _members.Count < 2;

        public bool Contains(T member) => _members.Contains(member);

        public bool TryAdd(T member)
        {
            if (IsFull || _members.Contains(member)) return false;
            _members.Add(member);
            return true;
        }

        /// <summary>
        /// Entfernt ein Mitglied – geht der Führer, rückt das nächste als Führer nach.
        /// </summary>
        public bool Remove(T member) => _members.Remove(member);
    }

    /// <summary>
    /// Kennwerte eines Kämpfers – Spieler oder Mob, für die PvP-Regelung gleich behandelt.
    /// </summary>
    public readonly struct Combatant
    {
        public readonly int Id;
        public readonly int Nation;
        public readonly bool InSafeZone;
        public readonly bool IsAlive;
        public readonly bool IsPlayer;

        private Combatant(int id, int nation, bool inSafeZone, bool isAlive, bool isPlayer)
        { Id = id; Nation = nation; InSafeZone = inSafeZone; IsAlive = isAlive; IsPlayer = isPlayer; }

        public static Combatant Player(int id, int nation, bool inSafeZone, bool isAlive) => new Combatant(id, nation, inSafeZone, isAlive, true);
        public static Combatant Monster(int id, bool alive) => new Combatant(id, 0, false, alive, false);
    }

    /// <summary>
    /// Kampfregelung – wer wen angreifen darf.
    /// </summary>
    public static class PvpRules
    {
        /// <summary>
        /// Darf der Angreifer dieses Ziel anpacken? Die Aufschlüsselung macht die Anzeige greifbar (Grund als eigener Wert).
        /// </summary>
        public static AttackCheck CanAttack(in Combatant attacker, in Combatant victim)
        {
            // The order of the checks decides which reason is reported. A dead target of the same
            // nation reports Dead.
            if (attacker.Id == victim.Id) return AttackCheck.Self;
            if (!victim.IsAlive) return AttackCheck.Dead;
            // Monsters can be attacked even in a safe zone.
            if (!victim.IsPlayer) return AttackCheck.Ok; // Mob: jederzeit
            // Every monster has Nation 0, but that check only runs for player targets.
            if (attacker.Nation == victim.Nation) return AttackCheck.SameAlliance; // gleiche Allianz, keine Rivalen
            if (attacker.InSafeZone || victim.InSafeZone) return AttackCheck.SafeZone; // Schutzzone
            return AttackCheck.Ok; // offenes PvP
        }
    }

    /// <summary>
    /// Quest-Definition: Zugangsstufe, Zielgegner und benötigte Anzahl.
    /// </summary>
    public readonly struct QuestSpec
    {
        public readonly int Id;
        public readonly int MinLevel;
        public readonly int TargetId;
        public readonly int Required;
        public QuestSpec(int id, int minLevel, int targetId, int required)
        { Id = id; MinLevel = minLevel; TargetId = targetId; Required = required; }
    }

    /// <summary>
    /// Questfortschritt eines Spielers – je Quest Zustand und Fortschritt; unbekannte Quests gelten als nicht begonnen.
    /// </summary>
    public sealed class QuestLog
    {
        private readonly System.Collections.Generic.Dictionary<int, (QuestState state, int progress)> _quests =
            new System.Collections.Generic.Dictionary<int, (QuestState state, int progress)>();

        /// <summary>
        /// Alle Vermerke – fürs Speichern.
        /// </summary>
        public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<int, (QuestState state, int progress)>> Entries => _quests;

        /// <summary>
        /// Zustand einer Quest – ohne Vermerk nicht begonnen.
        /// </summary>
        public QuestState StateOf(int questId) => _quests.TryGetValue(questId, out var quest) ? quest.state : QuestState.None;

        public int ProgressOf(int questId) => _quests.TryGetValue(questId, out var quest) ? quest.progress : 0;

        /// <summary>
        /// Setzt einen gespeicherten Stand.
        /// </summary>
        public void Restore(int questId, QuestState state, int progress) => _quests[questId] = (state, progress);

        /// <summary>
        /// Nimmt die Quest an, wenn die Stufe reicht und sie noch nicht begonnen ist.
        /// </summary>
        public bool TryAccept(in QuestSpec spec, int level)
        {
            // Quests that are active, done or handed in cannot be accepted again.
            if (level < spec.MinLevel || StateOf(spec.Id) != QuestState.None) return false;
            _quests[spec.Id] = (QuestState.Active, 0);
            return true;
        }

        /// <summary>
        /// Besiegter Gegner – zählt den Fortschritt aller aktiven Quests mit diesem Ziel und liefert deren Nummern.
        /// </summary>
        public System.Collections.Generic.List<int> OnKill(int targetId, System.Collections.Generic.IEnumerable<QuestSpec> specs)
        {
            var done = new System.Collections.Generic.List<int>();
            foreach (var spec in specs)
            {
                if (spec.TargetId != targetId || StateOf(spec.Id) != QuestState.Active) continue;
                int progress = ProgressOf(spec.Id) + 1;
                // Quests switch to Completed when Required is reached. Later kills no longer
                // count, because only active quests are advanced.
                _quests[spec.Id] = (progress >= spec.Required ? QuestState.Completed : QuestState.Active, progress);
                // The list names every quest whose progress changed, not just the ones that were
                // finished.
                done.Add(spec.Id);
            }
            return done;
        }

        /// <summary>
        /// Abgabe einer erfüllten Quest.
        /// </summary>
        public bool TryTurnIn(in QuestSpec spec)
        {
            if (StateOf(spec.Id) != QuestState.Completed) return false;
            _quests[spec.Id] = (QuestState.TurnedIn, ProgressOf(spec.Id));
            return true;
        }
    }

    /// <summary>
    /// Kauf- und Verkaufsregeln beim Händler.
    /// </summary>
    public static class ShopRules
    {
        public const int MaxBuyCount = 100;

        /// <summary>
        /// Kauf prüfen – erst Anzahl und Preis, dann das Gold.
        /// </summary>
        public static ShopResult CheckBuy(long gold, int price, int count)
        {
            if (count <= 0 || count > MaxBuyCount || price < 0) return ShopResult.InvalidCount;
            // The total is worked out in long, so price times count cannot overflow int.
            if (gold < (long)price * count) return ShopResult.NotEnoughGold;
            return ShopResult.Ok;
        }

        /// <summary>
        /// Gold für den Verkauf je Ware.
        /// </summary>
        public static long SellPrice(int sellValue, int count) => count > 0 ? (long)sellValue * count : 0L;
    }

    /// <summary>
    /// Fertigkeitsränge – Punkte, Aufwertung, Wirkung und Manakosten je Rang.
    /// </summary>
    public static class SkillRankRules
    {
        public const int MaxRank = 5;
        private const float PowerPerRank = 0.15f;
        private const float ManaPerRank = 0.1f;

        /// <summary>
        /// Freie Punkte – einer je Stufe über 1, abzüglich der vergebenen Ränge über 1.
        /// </summary>
        public static int AvailablePoints(int level, System.Collections.Generic.IEnumerable<int> ranks)
        {
            int spent = 0;
            foreach (var rank in ranks) spent += Math.Max(0, rank - 1);
            // Each skill starts at rank 1 for free. Level 5 with ranks {3, 2} leaves 4 − 3 = 1
            // point.
            return Math.Max(0, level - 1 - spent);
        }

        /// <summary>
        /// Aufwertung möglich – freier Punkt, Stufe erreicht, Höchstrang nicht erreicht.
        /// </summary>
        public static bool CanUpgrade(int level, int requiredLevel, int rank, int available) =>
            available > 0 && level >= requiredLevel && rank < MaxRank;

        /// <summary>
        /// Wirkungsfaktor je Rang.
        /// </summary>
        public static float Power(int rank) => 1f + PowerPerRank * (Math.Max(1, rank) - 1);

        /// <summary>
        /// Manafaktor je Rang.
        /// </summary>
        public static float ManaCost(int rank) => 1f + ManaPerRank * (Math.Max(1, rank) - 1);
    }

    /// <summary>
    /// Eingaben für die Prüfung eines Zaubers.
    /// </summary>
    public readonly struct CastRequest
    {
        public readonly int Level;
        public readonly int RequiredLevel;
        public readonly int Mana;
        public readonly int ManaCost;
        public readonly bool CooldownReady;
        public readonly bool NeedsTarget;
        public readonly bool HasTarget;
        public readonly float Distance;
        public readonly float Range;

        public CastRequest(int level, int requiredLevel, int mana, int manaCost, bool cooldownReady, float distance, float range, bool needsTarget, bool hasTarget)
        {
            Level = level; RequiredLevel = requiredLevel; Mana = mana; ManaCost = manaCost;
            CooldownReady = cooldownReady; Distance = distance; Range = range;
            NeedsTarget = needsTarget; HasTarget = hasTarget;
        }
    }

    /// <summary>
    /// Zauberprüfung – Stufe, Cooldown, Mana, Ziel, Reichweite.
    /// </summary>
    public static class SkillRules
    {
        public static CastResult Check(in CastRequest r)
        {
            // Checks run in order, so only the first failing reason is reported.
            if (r.Level < r.RequiredLevel) return CastResult.TooLowLevel;
            if (!r.CooldownReady) return CastResult.OnCooldown;
            if (r.Mana < r.ManaCost) return CastResult.NotEnoughMana;
            if (r.NeedsTarget && !r.HasTarget) return CastResult.NoTarget;
            // Range is only checked for targeted skills. Untargeted casts ignore Distance.
            if (r.NeedsTarget && r.Distance > r.Range) return CastResult.OutOfRange;
            return CastResult.Ok;
        }

        /// <summary>
        /// Skaliert die Min/Max-Wirkung mit dem Faktor.
        /// </summary>
        public static (int min, int max) Scale(int min, int max, float multiplier) =>
            (UnityEngine.Mathf.RoundToInt(min * multiplier), UnityEngine.Mathf.RoundToInt(max * multiplier));

        /// <summary>
        /// Lebende Ziele im Radius, nah zuerst (bei Gleichstand die kleinere Nummer), höchstens maxTargets. Vergleich über den Abstand².
        /// </summary>
        public static System.Collections.Generic.List<int> InRadius(
            UnityEngine.Vector3 center, System.Collections.Generic.IReadOnlyList<TargetCandidate> candidates, float radius, int maxTargets)
        {
            float r2 = radius * radius;
            var inside = new System.Collections.Generic.List<(int id, float d2)>();
            foreach (var c in candidates)
            {
                if (!c.IsAlive) continue;
                float d2 = (c.Position - center).sqrMagnitude;
                if (d2 <= r2) inside.Add((c.Id, d2));
            }
            // Ties go to the smaller Id, so the choice of targets stays stable.
            inside.Sort((a, b) => a.d2 != b.d2 ? a.d2.CompareTo(b.d2) : a.id.CompareTo(b.id));
            var result = new System.Collections.Generic.List<int>();
            for (int n = 0; n < inside.Count && n < maxTargets; n++) result.Add(inside[n].id);
            return result;
        }
    }

    /// <summary>
    /// Abklingzeiten je Fertigkeit – gemerkt wird der Zeitpunkt, ab dem sie wieder bereit ist.
    /// </summary>
    public sealed class SkillCooldowns
    {
        private readonly System.Collections.Generic.Dictionary<int, double> _readyAt = new System.Collections.Generic.Dictionary<int, double>();

        /// <summary>
        /// A skill with no entry is ready, and a skill is ready again exactly at its end time.
        /// </summary>
        public bool IsReady(int skillId, double now) => !_readyAt.TryGetValue(skillId, out var end) || now >= end;
        public void Start(int skillId, double now, float seconds) => _readyAt[skillId] = now + seconds;
        public double Remaining(int skillId, double now) => _readyAt.TryGetValue(skillId, out var end) ? Math.Max(0, end - now) : 0;
    }

    /// <summary>
    /// Wirkung der Attribute auf Schaden, Leben, Abwehr, Mana und Zauberkraft.
    /// </summary>
    public static class StatEffects
    {
        public const int DamagePerStrength = 1;
        public const int HealthPerVitality = 10;
        public const int ManaPerWisdom = 8;
        public const float SkillPowerPerIntelligence = 0.02f;

        public static int Damage(int strength) => strength * DamagePerStrength;
        public static int Health(int vitality) => vitality * HealthPerVitality;
        /// <summary>
        /// Integer division rounds toward zero, so 7 gives 3.
        /// </summary>
        public static int Defense(int dexterity) => dexterity / 2;
        public static int Mana(int wisdom) => wisdom * ManaPerWisdom;
        public static float SkillPower(int intelligence) => 1f + intelligence * SkillPowerPerIntelligence;
    }

    /// <summary>
    /// Mögliches Ziel – Nummer, Position und ob es lebt.
    /// </summary>
    public readonly struct TargetCandidate
    {
        public readonly int Id;
        public readonly UnityEngine.Vector3 Position;
        public readonly bool IsAlive;

        public TargetCandidate(int id, UnityEngine.Vector3 position, bool isAlive) { Id = id; Position = position; IsAlive = isAlive; }
    }

    /// <summary>
    /// Zielauswahl – das nächste lebende Ziel in Reichweite.
    /// </summary>
    public static class TargetingRules
    {
        public const int NoTarget = -1;

        public static int SelectNearest(UnityEngine.Vector3 origin, System.Collections.Generic.IReadOnlyList<TargetCandidate> candidates, float maxRange)
        {
            // Targets exactly at maxRange still count, because of the tie handling below.
            float best = maxRange * maxRange; // weiter als die Reichweite zählt nicht
            int bestId = NoTarget; // bei gleichem Abstand gewinnt die kleinere Nummer
            foreach (var candidate in candidates)
            {
                if (!candidate.IsAlive) continue;
                float d2 = (candidate.Position - origin).sqrMagnitude;
                // Matching best while bestId is NoTarget does not pick a target, so an exact-range
                // target is only chosen by being closer than some other target.
                if (d2 < best || (d2 == best && bestId != NoTarget && candidate.Id < bestId)) { best = d2; bestId = candidate.Id; }
            }
            return bestId;
        }
    }
}
