/*
 * Holds the NPC and quest assets, loaded once from Resources, and finds them by id. An NPC's role,
 * shop stock and quests are plain data on its definition. A quest turns its kill goal into a
 * QuestSpec for Core code.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Valberex.Data
{
    [CreateAssetMenu(menuName = "Valberex/NPC Catalog")]
    public sealed class NpcCatalog : ScriptableObject
    {
        public const string ResourcePath = "NpcCatalog";

        [SerializeField] private NpcDefinition[] _npcs = new NpcDefinition[0];
        [SerializeField] private QuestDefinition[] _quests = new QuestDefinition[0];

        private static NpcCatalog _instance;
        public static NpcCatalog Instance => _instance != null ? _instance : _instance = Resources.Load<NpcCatalog>(ResourcePath);

        public IReadOnlyList<QuestDefinition> Quests => _quests;

        /// <summary>
        /// Npc and Quest scan the array on every call, skipping null entries. The first entry with
        /// a matching id wins; null when there is none.
        /// </summary>
        public NpcDefinition Npc(int id) => _npcs.FirstOrDefault(n => n != null && n.Id == id);

        public QuestDefinition Quest(int id) => _quests.FirstOrDefault(q => q != null && q.Id == id);
    }

    /// <summary>The service an NPC offers; Npc.InReach checks it before a shop, upgrade, storage or quest call.</summary>
    public enum NpcRole
    {
        Merchant,
        Blacksmith,
        Warehouse,
        QuestGiver
    }

    [CreateAssetMenu(menuName = "Valberex/NPC")]
    public sealed class NpcDefinition : ScriptableObject
    {
        public int Id;
        public string DisplayName = "NPC";
        public string Title = "";
        public NpcRole Role;
        [TextArea] public string Greeting = "";
        public List<ShopEntry> Shop = new List<ShopEntry>();
        /// <summary>
        /// These are the quests this NPC offers. Quest lookups by id go through the catalog's own
        /// quest list instead.
        /// </summary>
        public List<QuestDefinition> Quests = new List<QuestDefinition>();
    }

    [System.Serializable]
    public sealed class ShopEntry
    {
        public ItemDefinition Item;
        public int Price;
    }

    [CreateAssetMenu(menuName = "Valberex/Quest")]
    public sealed class QuestDefinition : ScriptableObject
    {
        public int Id;
        public string Title = "Quest";
        [TextArea] public string Description = "";
        public int MinLevel = 1;

        /// <summary>MonsterTypes id to kill.</summary>
        [Tooltip("MonsterTypes id to kill.")]
        public int TargetType;

        public string TargetName = "";
        /// <summary>
        /// The number of kills of TargetType needed to finish the quest.
        /// </summary>
        public int Required = 10;
        public int RewardExp;
        public int RewardGold;
        public ItemDefinition RewardItem;
        public int RewardCount = 1;

        /// <summary>
        /// A new QuestSpec is built on each read from the id, minimum level, target type and
        /// required count; the reward fields aren't part of it.
        /// </summary>
        public Core.QuestSpec Spec => new Core.QuestSpec(Id, MinLevel, TargetType, Required);
    }
}
