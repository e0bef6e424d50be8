using UnityEngine;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;

namespace Valberex.Client
{
    /// <summary>
    /// Automatic hunting for the local player: scans a radius around the point where it
    /// was switched on, walks to the nearest living monster, lets the normal targeting attacker
    /// do the fighting, drinks a potion when hurt, casts skills whose conditions are met
    /// (Heal when low, the buff while it's not running, the rest when off cooldown - richest
    /// effect first), returns to the spot between targets and idles when nothing is nearby.
    /// Monsters only: players and monsters beyond the radius are left alone.
    /// </summary>
    [RequireComponent(typeof(PlayerController))]
    public sealed class AutoHunt : MonoBehaviour
    {
        /// <summary>Radius steps (metres), cycled by the button.</summary>
        public static readonly float[] Radii = { 10f, 20f, 30f, 50f };

        public bool Enabled { get; private set; }
        public int RadiusIndex { get; set; } = 1;
        /// <summary>
        /// Out-of-range indexes are clamped to the ends: -1 gives 10 m and 9 gives 50 m.
        /// </summary>
        public float Radius => Radii[Mathf.Clamp(RadiusIndex, 0, Radii.Length - 1)];

        public bool UseSkills { get; set; } = true;
        public bool UsePotions { get; set; } = true;

        /// <summary>Seconds between two hunting checks.</summary>
        private const float TickSeconds = 0.25f;

        /// <summary>Drink a potion when health drops below this fraction.</summary>
        private const float PotionHealthFraction = 0.4f;

        /// <summary>Heal skills are wanted when health drops below this fraction.</summary>
        private const float HealHealthFraction = 0.6f;

        /// <summary>Walk back to the spot when farther than this from it.</summary>
        private const float AnchorSlack = 3f;

        /// <summary>Gap between two skill casts.</summary>
        private const float CastGapSeconds = 0.7f;

        /// <summary>Gap between two potion drinks.</summary>
        private const float PotionGapSeconds = 1.2f;

        /// <summary>Where the hunting circle is centred.</summary>
        public Vector3 Anchor { get; private set; }

        private PlayerController _player;
        private PlayerSkills _skills;
        private PlayerStats _stats;
        private PlayerInventory _inventory;
        private PlayerIdentity _identity;

        private readonly System.Collections.Generic.List<TargetCandidate> _candidates =
            new System.Collections.Generic.List<TargetCandidate>();

        private readonly System.Collections.Generic.List<Targetable> _monsters =
            new System.Collections.Generic.List<Targetable>();

        private float _nextTick;
        private float _nextCast;
        private float _nextPotion;

        private void Awake()
        {
            _player = GetComponent<PlayerController>();
            _skills = GetComponent<PlayerSkills>();
            _stats = GetComponent<PlayerStats>();
            _inventory = GetComponent<PlayerInventory>();
            _identity = GetComponent<PlayerIdentity>();
        }

        public void SetEnabled(bool enabled)
        {
            // Setting the current state again does nothing, so the anchor doesn't move and no
            // message repeats.
            if (enabled == Enabled)
                return;

            Enabled = enabled;
            // The circle stays where hunting began; it does not follow the player.
            if (enabled)
                Anchor = transform.position;
            else
                _player.Combat.RequestStop();

            PlayerStats.ShowLocalMessage(enabled
                ? $"Oto av açıldı ({Radius:0} m)."
                : "Oto av kapandı.");
        }

        /// <summary>Turns hunting off because the player did something by hand (click-to-move,
        /// a typed target or chat) - silently when it's already off.</summary>
        public void Interrupt()
        {
            if (Enabled)
                SetEnabled(false);
        }

        private void Update()
        {
            // Only the local player's copy hunts. Checks run at most every 0.25 s, so four times
            // per second.
            if (!Enabled || PlayerController.Local != _player || Time.time < _nextTick)
                return;
            _nextTick = Time.time + TickSeconds;

            // Hunting stops on death and must be switched on again.
            if (!_player.Health.IsAlive)
            {
                SetEnabled(false);
                return;
            }

            // Checked before targeting, so a potion is drunk even when there is nothing to fight.
            if (UsePotions)
                DrinkIfLow();

            // A selection that is still huntable is kept, so a target picked inside the circle
            // isn't swapped for a nearer one.
            Targetable prey = _player.Selector.Current;
            if (!IsHuntable(prey))
                prey = FindNearestMonster();

            if (prey == null)
            {
                // With nothing to hunt, stop swinging, and walk back once more than 3 m from the
                // anchor.
                if (_player.Combat.IsAutoAttacking)
                    _player.Combat.RequestStop();

                if (Geometry.HorizontalDistance(transform.position, Anchor) > AnchorSlack)
                    GetComponent<PlayerMotor>().MoveTo(Anchor);
                return;
            }

            // Selection and attack requests go out only when the target changes, not on every
            // tick.
            if (_player.Selector.Current != prey)
                _player.Selector.Select(prey);
            if (_player.Combat.ClientTarget != prey.Health)
                _player.Combat.RequestAttack(prey.Health);

            if (UseSkills)
                CastReadySkill(prey);
        }

        /// <summary>
        /// Distance is measured from the anchor, not the player. Anything with a PlayerIdentity is
        /// a player and is skipped.
        /// </summary>
        private bool IsHuntable(Targetable t) =>
            t != null
            && t.Health.IsAlive
            && t.GetComponent<PlayerIdentity>() == null
            && Geometry.HorizontalDistance(t.transform.position, Anchor) <= Radius;

        private Targetable FindNearestMonster()
        {
            // Both lists are reused across ticks. Candidate i refers to _monsters[i], and -1 from
            // SelectNearest means none.
            _candidates.Clear();
            _monsters.Clear();
            foreach (Targetable monster in Targetable.All)
            {
                if (!IsHuntable(monster))
                    continue;

                _candidates.Add(new TargetCandidate(_monsters.Count, monster.transform.position, true));
                _monsters.Add(monster);
            }

            int nearest = TargetingRules.SelectNearest(transform.position, _candidates, Radius * 2f);
            return nearest != -1 ? _monsters[nearest] : null;
        }

        /// <summary>
        /// Casts the class's best skill whose condition is met: Heal while health is low,
        /// the buff while none is running, otherwise the highest-scoring target skill that's
        /// off cooldown (scored as roughly how much hurt a use deals - an AoE counts all
        /// its hits). One skill per check (the client gates the next cast).
        /// </summary>
        private void CastReadySkill(Targetable target)
        {
            if (SkillCatalog.Instance == null || Time.time < _nextCast)
                return;

            // The Max of 1 keeps a zero max health from dividing by zero.
            float healthFraction = (float)_player.Health.Current / Mathf.Max(1, _player.Health.Max);
            SkillDefinition best = null;
            foreach (SkillDefinition skill in SkillCatalog.Instance.ForClass(_identity.Class))
            {
                bool wanted = skill.Kind switch
                {
                    SkillKind.Heal => healthFraction < HealHealthFraction,
                    SkillKind.Buff => _stats.ActiveBuff == BuffKind.None,
                    _ => true
                };
                if (!wanted || _skills.ClientCheck(skill, skill.NeedsTarget ? target : null) != CastResult.Ok)
                    continue;

                // Strictly greater, so on a tie the skill earlier in ForClass order, with the
                // lower RequiredLevel, stays.
                if (best == null || Priority(skill) > Priority(best))
                    best = skill;
            }

            if (best == null)
                return;

            _skills.RequestCast(best.Id, best.NeedsTarget ? target : null);
            // The gap starts only once a cast is requested; a check that finds nothing leaves the
            // next tick free to try again.
            _nextCast = Time.time + CastGapSeconds;
        }

        /// <summary>
        /// Heal outranks buff, and buff outranks any damage skill. A damage skill scores multiplier
        /// times hits: 1.5 with 3 hits gives 4.5, and Hits of 0 counts as 1.
        /// </summary>
        private static float Priority(SkillDefinition skill) => skill.Kind switch
        {
            SkillKind.Heal => 1000f,
            SkillKind.Buff => 500f,
            _ => skill.DamageMultiplier * Mathf.Max(1, skill.Hits)
        };

        private void DrinkIfLow()
        {
            // The threshold is 40% of max, so with 200 max health a potion is drunk below 80.
            if (Time.time < _nextPotion
                || _player.Health.Current >= _player.Health.Max * PotionHealthFraction)
                return;

            int bestSlot = -1;
            int bestHeal = 0;
            foreach (System.Collections.Generic.KeyValuePair<int, ItemStack> pair in _inventory.ClientSlots)
            {
                // Slots outside the bag are ignored.
                if (!Inventory.IsBagSlot(pair.Key))
                    continue;

                ItemDefinition item = ItemCatalog.Instance.Get(pair.Value.ItemId);
                // The highest Heal wins, and on a tie the first slot found; potions with Heal 0
                // are never picked.
                if (item != null && item.Kind == ItemKind.Potion && item.Heal > bestHeal)
                {
                    bestHeal = item.Heal;
                    bestSlot = pair.Key;
                }
            }

            if (bestSlot < 0)
                return;

            _inventory.ServerUse(bestSlot);
            // The potion gap starts only after a drink is sent.
            _nextPotion = Time.time + PotionGapSeconds;
        }
    }
}
