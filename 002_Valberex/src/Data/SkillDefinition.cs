using UnityEngine;
using Valberex.Shared;

namespace Valberex.Data
{
    public enum SkillKind
    {
        /// <summary>Strike on one marked monster.</summary>
        SingleTarget,

        /// <summary>Burst around the caster or the target's position.</summary>
        Area,

        /// <summary>Heal the caster.</summary>
        Heal,

        /// <summary>Self buff (defense or damage) for a while.</summary>
        Buff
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

        /// <summary>
        /// A Range of 0 or less means the skill is cast without a target.
        /// </summary>
        public bool NeedsTarget => Range > 0f;
    }
}
