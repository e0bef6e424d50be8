using UnityEngine;
using Valberex.Shared;

namespace Valberex.Data
{
    /// <summary>
    /// What a cast does; PlayerSkills carries out Strike, Projectile, Area, Heal and Buff, and
    /// SkillText describes every kind. Values are stored in the skill assets: append new kinds.
    /// </summary>
    public enum SkillKind
    {
        /// <summary>Strike on one marked monster.</summary>
        Strike,

        /// <summary>Burst around the caster or the target's position.</summary>
        Area,

        /// <summary>Heal the caster.</summary>
        Heal,

        /// <summary>Self buff (the skill's BuffKind) for a while.</summary>
        Buff,

        /// <summary>Shot at one marked target; it lands after a flight time.</summary>
        Projectile,

        /// <summary>Weakens the target (DefenseDown, DamageDown, StunSeconds).</summary>
        Debuff,

        /// <summary>Always on: the skill's BuffKind raised by BuffAmount.</summary>
        Passive,

        /// <summary>Hides the caster for BuffSeconds.</summary>
        Stealth
    }

    /// <summary>The stat a buff raises. Stored as a byte SyncVar by PlayerStats.</summary>
    public enum BuffKind : byte
    {
        None,
        Damage,
        Defense,
        AttackSpeed,
        MaxHealth,
        MaxMana,
        Speed
    }

    /// <summary>The shapes SkillVfx draws, grouped by the class that mostly uses them.</summary>
    public enum SkillVfxKind
    {
        Slash,
        Whirlwind,
        Shout,
        Bless,
        Quake,
        Charge,
        BladeStorm,
        Stab,
        Poison,
        Bleed,
        Shadow,
        Smoke,
        DeathDance,
        Fireball,
        Frost,
        Meteor,
        Lightning,
        FireRing,
        IceLance,
        Heal,
        Renew,
        Holy,
        HolyHammer,
        Nova
    }

    /// <summary>The cast take; its value goes to the Animator's "SkillAnim" integer.</summary>
    public enum SkillAnim
    {
        Slash,
        Spin,
        Stab,
        Shoot,
        Cast,
        Pray
    }

    [CreateAssetMenu(menuName = "Valberex/Skill")]
    public sealed class SkillDefinition : ScriptableObject
    {
        /// <summary>
        /// Must be unique across the catalog, because SkillCatalog's lookup throws on a repeat.
        /// </summary>
        public int Id;
        public string DisplayName = "Skill";
        [TextArea] public string Description = "";
        public CharacterClass Class;
        public SkillKind Kind;
        public int RequiredLevel = 1;
        public int ManaCost = 10;

        /// <summary>Seconds of cooldown per skill.</summary>
        public float Cooldown = 5f;

        /// <summary>Max distance to the target; 0 = no target needed (self / around the caster).</summary>
        [Tooltip("Max distance to the target; 0 = no target needed (self / around the caster).")]
        public float Range = 3f;

        /// <summary>
        /// Scales the normal hit. AutoHunt also scores damage skills by this value times Hits.
        /// </summary>
        public float DamageMultiplier = 1f;

        /// <summary>Area: radius; centered on the target when Range > 0, else on the caster.</summary>
        [Tooltip("Area: radius; centered on the target when Range > 0, else on the caster.")]
        public float Radius;

        /// <summary>Hits per use.</summary>
        public int Hits = 1;

        /// <summary>Area: how many monsters one use reaches at most.</summary>
        public int MaxTargets = 8;

        /// <summary>Area: seconds between cast and impact. Area with Hits > 1: seconds between hits.</summary>
        [Tooltip("Area: seconds between cast and impact (Meteor). Area with Hits > 1: seconds between hits.")]
        public float Delay;

        /// <summary>Heal: fraction of max health.</summary>
        [Tooltip("Heal: fraction of max health.")]
        public float HealFraction;

        public float SlowSeconds;

        /// <summary>Area with Slow: the speed multiplier the burst applies (0.8 = 20% slower).</summary>
        public float SlowFactor = 1f;

        /// <summary>Poison: fraction of a normal hit dealt every second, for a few seconds.</summary>
        [Tooltip("Poison: fraction of a normal hit dealt every second.")]
        public float PoisonFraction;
        /// <summary>
        /// Paired with PoisonFraction: 0.25 over 4 seconds deals a quarter of a hit each second,
        /// one full hit in all.
        /// </summary>
        public float PoisonSeconds;

        /// <summary>Visual effect shape.</summary>
        public SkillVfxKind Vfx;

        public BuffKind Buff;

        /// <summary>Buff: +fraction of defense or damage.</summary>
        [Tooltip("Buff: +fraction of defense or damage.")]
        public float BuffAmount;
        /// <summary>
        /// How long BuffAmount lasts; a BuffAmount of 0.2 raises the chosen stat by 20%.
        /// </summary>
        public float BuffSeconds;

        /// <summary>The cast animation.</summary>
        public SkillAnim Animation;

        /// <summary>Strike: warp next to the target first.</summary>
        [Tooltip("Strike: warp next to the target first.")]
        public bool Dash;

        /// <summary>Color of the skill's visual effect.</summary>
        public Color Color = Color.white;

        public Texture2D Icon;

        /// <summary>Skill tree: -1 the basic tree, 0..2 the class's own trees, 3 the master tree.</summary>
        [Tooltip("-1 = basic tree, 0..2 = the class's trees, 3 = master tree.")]
        public int Tree = -1;

        /// <summary>Points spent in Tree that unlock this skill.</summary>
        public int TreePoints;

        /// <summary>Heal / Buff: reaches the party members nearby too.</summary>
        public bool Party;

        /// <summary>Debuff: fraction taken off the target's damage / defense for DebuffSeconds.</summary>
        public float DamageDown;
        public float DefenseDown;
        public float DebuffSeconds;

        public float StunSeconds;

        /// <summary>
        /// A Range of 0 or less means the skill is cast without a target.
        /// </summary>
        public bool NeedsTarget => Range > 0f;
    }
}
