using System.Linq;
using UnityEngine;
using Valberex.Core;
using Valberex.Shared;

namespace Valberex.Data
{
    // The staff evolution tree. Every weapon is an item; holding a weapon grants its skill.
    // Tier 0 is the base staff. Tier 1 picks one branch (fire, ice or lightning); tiers 2 and 3
    // continue down the chosen branch only.
    public static class WeaponTreeCatalog
    {
        /// <summary>
        /// Branch ids are also the mastery keys read in Knows.
        /// </summary>
        public const string Staff = "staff", Fire = "fire", Ice = "ice", Lightning = "lightning";

        public sealed class Node
        {
            public int ItemId;
            public string Name;
            /// <summary>
            /// Materials are chosen from this value in Build: 0, 1 and 2 each have a fixed list,
            /// higher tiers cost nothing.
            /// </summary>
            public int Tier;           // 0 base, 1 branch entry, 2.. in-branch.
            public string Branch;      // fire | ice | lightning | staff.
            /// <summary>
            /// Build finds children by this parent id; a node is never listed as its own child.
            /// </summary>
            public int Parent;          // 0 at the base.
            public int[] Next = new int[0];
            /// <summary>
            /// Tier 0 gates on the staff family; every other tier gates on its own branch.
            /// </summary>
            public string GateBranch => Tier == 0 ? Staff : Branch;
            public int SkillId;         // taught on hold; 0 for the base staff.
            public string Role = "";
            public int Damage, Health;
            public Color Tint = Color.white;
            // Materials to evolve into this weapon: (item id, count).
            public (int item, int count)[] Materials = new (int, int)[0];
        }

        private static readonly Color FireTint = new Color(1f, 0.55f, 0.28f);
        private static readonly Color IceTint = new Color(0.6f, 0.85f, 1f);
        private static readonly Color LightningTint = new Color(0.85f, 0.75f, 1f);

        public static readonly Node[] All = new[]
        {
            N(34,   "Çırak Asası", 0, Staff,    0, 0,    "Başlangıç: herkes bununla başlar", 4, 10, new Color(0.66f, 0.47f, 0.32f)),
            N(1100, "Ateşli Asa", 1, Fire,     34, 3102, "Ateş dalı: hasar", 14, 50, FireTint),
            N(1101, "Buzlu Asa",     1, Ice,      34, 3202, "Buz dalı: yavaşlatma, dondurma", 12, 70, IceTint),
            N(1102, "Şimşekli Asa", 1, Lightning,    34, 3302, "Şimşek dalı: zincir, alan", 13, 60, LightningTint),
            N(1110, "Kor Asası", 2, Fire,      1100, 3104, "Tek hedefe güçlü atış", 27, 90, new Color(1f, 0.4f, 0.2f)),
            N(1111, "Alev Asası", 2, Fire,      1100, 3108, "Etrafa alan hasarı", 23, 110, new Color(1f, 0.8f, 0.3f)),
            N(1112, "Kızıl Asa", 2, Fire,      1100, 3109, "Yakma: zamanla hasar", 25, 100, new Color(0.85f, 0.15f, 0.2f)),
            N(1113, "Kırağı Asası", 2, Ice,      1101, 3206, "Geniş alanda yavaşlatma", 22, 120, new Color(0.8f, 0.95f, 1f)),
            N(1114, "Buzkıran Asası",  2, Ice,      1101, 3203, "Tek hedefi dondurma", 25, 100, new Color(0.4f, 0.7f, 1f)),
            N(1115, "Kıvılcım Asası", 2, Lightning,    1102, 3306, "Zincirleme şimşek", 25, 95, new Color(1f, 1f, 0.55f)),
            N(1116, "Gök Asası", 2, Lightning,    1102, 3304, "Etrafa şimşek halkası", 23, 105, new Color(0.6f, 0.55f, 1f)),
            N(1120, "Volkan Asası", 3, Fire,      1110, 3106, "Meteor: tek hedefe yıkım", 44, 150, new Color(0.9f, 0.25f, 0.1f)),
            N(1121, "Güneş Asası", 3, Fire,      1110, 3112, "Süpernova: patlama", 42, 160, new Color(1f, 0.9f, 0.4f)),
            N(1122, "Cehennem Asası", 3, Fire,      1111, 3111, "Meteor yağmuru: geniş alan", 40, 170, new Color(0.7f, 0.1f, 0.05f)),
            N(1123, "Anka Asası", 3, Fire,      1111, 3110, "Ateş kalkanı: dayanıklı büyücü", 38, 210, new Color(1f, 0.6f, 0.1f)),
            N(1124, "Kor Yılanı Asası", 3, Fire,      1112, 3107, "Ateş sütunu: uzun yakma", 41, 165, new Color(0.75f, 0.2f, 0.35f)),
            N(1125, "Kül Asası", 3, Fire,      1112, 3103, "Ateş halkası: yakın savunma", 39, 190, new Color(0.45f, 0.4f, 0.4f)),
            N(1126, "Buzul Asası", 3, Ice,      1113, 3211, "Tipi: geniş alanda dondurma", 38, 190, new Color(0.85f, 1f, 1f)),
            N(1127, "Kış Asası", 3, Ice,      1113, 3208, "Buz kuyruklu yıldızı", 41, 170, new Color(0.7f, 0.85f, 1f)),
            N(1128, "Donuk Kalp Asası", 3, Ice,      1114, 3212, "Mutlak sıfır: tek hedefe yıkım", 44, 150, new Color(0.3f, 0.55f, 0.95f)),
            N(1129, "Çığ Asası", 3, Ice,      1114, 3209, "Dondurucu nova", 40, 175, new Color(0.9f, 0.95f, 1f)),
            N(1130, "Fırtına Asası", 3, Lightning,    1115, 3308, "Fırtına: süren alan hasarı", 41, 165, new Color(0.55f, 0.6f, 0.9f)),
            N(1131, "Yıldırım Asası", 3, Lightning,    1115, 3311, "Tanrı şimşeği: tek hedef", 44, 150, new Color(1f, 1f, 0.7f)),
            N(1132, "Gök Gürültüsü Asası", 3, Lightning,    1116, 3307, "Gök gürültüsü: sersemletme", 40, 175, new Color(0.5f, 0.45f, 0.85f)),
            N(1133, "Tufan Asası", 3, Lightning,    1116, 3312, "Kıyamet fırtınası", 42, 160, new Color(0.35f, 0.4f, 0.75f)),
        };

        // Field drops: base items and their chances.
        public static readonly (int item, float chance)[] FieldDrops =
        {
            (1140, 0.40f), (1141, 0.08f), (1142, 0.015f),
            (1150, 0.25f), (1151, 0.20f), (1152, 0.12f),
        };

        /// <summary>
        /// Builds one row of All with an empty Next; Build fills Next and Materials later.
        /// </summary>
        private static Node N(int id, string name, int tier, string branch, int parent,
            int skill, string role, int damage, int health, Color tint) => new Node
        {
            ItemId = id, Name = name, Tier = tier, Branch = branch, Parent = parent,
            SkillId = skill, Role = role, Damage = damage, Health = health, Tint = tint,
        };

        private static System.Collections.Generic.Dictionary<int, Node> Build()
        {
            // Item ids are unique in All; a duplicate id would make ToDictionary throw while the
            // static field initializes.
            var map = All.ToDictionary(n => n.ItemId);
            foreach (var node in All)
            {
                // Children are found by Parent, so Next is derived here and any Next set in All is
                // replaced.
                node.Next = All.Where(n => n.Parent == node.ItemId && n.ItemId != node.ItemId)
                    .Select(n => n.ItemId).ToArray();
                // Evolution cost by the node's tier; tiers above 2 need no materials.
                node.Materials = node.Tier switch
                {
                    0 => new[] { (1140, 5) },
                    1 => new[] { (1140, 10), (1141, 2) },
                    2 => new[] { (1140, 20), (1141, 5), (1142, 1) },
                    _ => new (int, int)[0],
                };
            }
            // Build runs once, from the static initializer of Nodes, so later edits to All do not
            // reach Next or Materials.
            return map;
        }

        private static readonly System.Collections.Generic.Dictionary<int, Node> Nodes = Build();

        /// <summary>
        /// Unknown ids return null instead of throwing, so callers can pass any held item.
        /// </summary>
        public static Node Get(int itemId) => Nodes.TryGetValue(itemId, out var n) ? n : null;
        public static bool IsTreeWeapon(int itemId) => Nodes.ContainsKey(itemId);

        // A skill's branch family, for grade checks on the tree. Staff skills count as the
        // base staff. Other trees are unaffected.
        public static string SkillBranch(SkillDefinition skill) => SkillBranch(skill.Tree);

        // Same mapping from a raw skill tree id.
        public static string SkillBranch(int tree) => tree switch
        {
            0 => Fire, 1 => Ice, 2 => Lightning, 3 => Staff, _ => null
        };

        // Mastery the holder needs to cast a branch skill. Staff tree points count quadruple.
        public static int MasteryFor(SkillDefinition skill) =>
            skill.Tree == 3 ? Mathf.Max(1, skill.TreePoints * 4) : Mathf.Max(1, skill.TreePoints);

        // Holding a tree weapon teaches exactly its skill; the branch add-ons need the
        // mastery their cost implies; everything outside the tree behaves as before.
        public static bool Knows(SkillDefinition skill, MasteryBook masteries, int heldWeaponId, int level)
        {
            var node = Get(heldWeaponId);
            // The held weapon's own skill is known with no mastery check at all.
            if (node != null && node.SkillId == skill.Id) return true;
            var branch = SkillBranch(skill);
            // A mage's branch skills compare mastery in their family; a tree of -1, and the trees
            // of the other classes, use the character level; any other unmapped tree is never known.
            return branch != null && skill.Class == CharacterClass.Mage ? masteries.Level(branch) >= MasteryFor(skill)
                : (skill.Tree == SkillTreeRules.Basic || branch != null) && level >= skill.RequiredLevel;
        }

        // The weapon that gives a tree skill, for a tip about what to hold.
        public static Node WeaponGiving(int skillId) => All.FirstOrDefault(n => n.SkillId == skillId);
        /// <summary>
        /// Unknown branches fall through unchanged as their own display name.
        /// </summary>
        public static string BranchName(string branch) => branch switch
        {
            Fire => "Ateş", Ice => "Buz", Lightning => "Şimşek", Staff => "Asa", _ => branch,
        };
        /// <summary>
        /// The chance depends only on the node's tier and the count of failures so far.
        /// </summary>
        public static float Chance(Node node, int fails) =>
            WeaponTreeRules.EvolveChance(node.Tier, fails);
    }
}
