using System.Collections.Generic;
using UnityEngine;
using Valberex.Core;

namespace Valberex.Data
{
    [CreateAssetMenu(menuName = "Valberex/Monster Definition")]
    public sealed class MonsterDefinition : ScriptableObject
    {
        public int TypeId;
        public string DisplayName = "Monster";

        public int MaxHealth = 100;
        public int MinDamage = 3;
        public int MaxDamage = 6;
        public int Defense = 2;
        public float AttackInterval = 2.0f;
        public float AttackRange = 2.0f;
        public float MoveSpeed = 3.5f;
        public float LeashRange = 25.0f;
        public float RespawnDelay = 10.0f;

        /// <summary>How the monster behaves toward nearby players.</summary>
        [Header("Behaviour")]
        public AggressionType Aggression;

        /// <summary>Aggressive monsters attack players that come this close.</summary>
        [Tooltip("Aggressive monsters attack players that come this close.")]
        public float SightRange = 7.0f;

        /// <summary>When hit, idle camp mates nearby join the fight.</summary>
        [Tooltip("When hit, idle camp mates nearby join the fight.")]
        public bool AssistsCamp;

        /// <summary>Attackers farther than this go unnoticed: the monster doesn't react to their hits.</summary>
        [Tooltip("Attackers farther than this go unnoticed: the monster doesn't react to their hits.")]
        public float NoticeRange = 20.0f;

        /// <summary>Idle monsters stroll within this distance of their spawn point.</summary>
        [Tooltip("Idle monsters stroll within this distance of their spawn point (0 = stand still).")]
        public float WanderRadius = 5.0f;

        /// <summary>While fighting, every this many seconds the monster marks the ground and then hits
        /// everyone inside. 0 = no slam (normal monster).</summary>
        [Header("Boss: ground slam (0 interval = none)")]
        [Tooltip("While fighting, every this many seconds the monster marks the ground and then hits everyone inside.")]
        public float SlamInterval;

        /// <summary>
        /// Only matters when SlamInterval is above 0.
        /// </summary>
        public float SlamRadius = 6.0f;

        /// <summary>Warning time between the red circle and the hit: long enough to step out.</summary>
        [Tooltip("Warning time between the red circle and the hit: long enough to step out.")]
        public float SlamDelay = 1.6f;
        /// <summary>
        /// Both default to 0; set them together with SlamInterval.
        /// </summary>
        public int SlamMinDamage;
        public int SlamMaxDamage;

        /// <summary>World-boss attacks (BossRules); a monster with any counts as a boss.</summary>
        public List<BossAttack> BossAttacks = new List<BossAttack>();

        [Header("Rewards (at Level; spawn points may scale the level)")]
        public int Level = 1;
        public int ExpReward = 20;
        public int GoldMin = 1;
        public int GoldMax = 5;
        public List<LootDrop> Loot = new List<LootDrop>();

        /// <summary>
        /// Multiplier for a spawn at another level: 1 plus perLevel for each level above Level,
        /// floored at 0.3. With Level 5 and perLevel 0.1, level 8 gives 1.3 and level 1 gives 0.6.
        /// With perLevel 0.3, level 1 would give -0.2, so the floor makes it 0.3.
        /// </summary>
        public float Scale(int level, float perLevel) => Mathf.Max(0.3f, 1f + perLevel * (level - Level));
    }

    [System.Serializable]
    public sealed class LootDrop
    {
        public ItemDefinition Item;
        /// <summary>
        /// Probability from 0 to 1; 0.1 is one time in ten.
        /// </summary>
        [Range(0f, 1f)] public float Chance = 0.1f;
        public int Min = 1;
        public int Max = 1;
    }
}
