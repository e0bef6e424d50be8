/*
 * Holds the skill assets and the shared effect material, loaded once from Resources, and finds
 * skills by id or lists them for one class.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Valberex.Shared;

namespace Valberex.Data
{
    [CreateAssetMenu(menuName = "Valberex/Skill Catalog")]
    public sealed class SkillCatalog : ScriptableObject
    {
        public const string ResourcePath = "SkillCatalog";

        [SerializeField] private SkillDefinition[] _skills = new SkillDefinition[0];

        [SerializeField] private Material _vfxMaterial;

        private static SkillCatalog _instance;

        private Dictionary<int, SkillDefinition> _byId;
        public static SkillCatalog Instance => _instance != null ? _instance : _instance = Resources.Load<SkillCatalog>(ResourcePath);

        public Material VfxMaterial => _vfxMaterial;

        public SkillDefinition Get(int id)
        {
            // The dictionary is built on the first Get and skips null entries. If two skills share
            // an id, ToDictionary throws here.
            _byId ??= _skills.Where(s => s != null).ToDictionary(s => s.Id);
            return _byId.TryGetValue(id, out SkillDefinition found) ? found : null;
        }

        /// <summary>
        /// Filtered and sorted again on each enumeration, lowest RequiredLevel first; skills with
        /// the same level keep their order in the array.
        /// </summary>
        public IEnumerable<SkillDefinition> ForClass(CharacterClass characterClass) =>
            _skills.Where(s => s != null && s.Class == characterClass).OrderBy(s => s.RequiredLevel);
    }
}
