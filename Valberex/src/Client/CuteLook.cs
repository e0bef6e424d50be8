using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;
using Valberex.Shared;

namespace Valberex.Client
{
    // Dresses the cute pack: every piece of one part stays in the model and this shows exactly
    // one, chosen by the player's own choices and the worn gear.
    public sealed class CuteLook : MonoBehaviour
    {
        // Each outfit holds this many variants, and its materials are laid out per skin.
        public const int Themes = 4;

        [SerializeField] private int _appearance;
        [SerializeField] private SkinnedMeshRenderer[] _outfits = new SkinnedMeshRenderer[0];
        [SerializeField] private Material[] _outfitMaterials = new Material[0];
        [SerializeField] private GameObject[] _heads = new GameObject[0];   // per head and skin.
        [SerializeField] private GameObject[] _faces = new GameObject[0];   // per face and hair colour.
        [SerializeField] private GameObject[] _hair = new GameObject[0];    // style-major, then hair colour.
        [SerializeField] private GameObject[] _hatHair = new GameObject[0]; // per colour: the hair the hats bring; -1 shows none.
        [SerializeField] private GameObject[] _headgear = new GameObject[0];
        [SerializeField] private bool[] _headgearCoversHair = new bool[0];
        [SerializeField] private GameObject[] _weapons = new GameObject[0];
        [SerializeField] private GameObject[] _shields = new GameObject[0];
        [SerializeField] private GameObject[] _packProps = new GameObject[0];

        private PlayerIdentity _identity;
        private PlayerInventory _inventory;
        private int _shownLook = -1, _shownArmor = int.MinValue, _shownHelmet = int.MinValue, _shownWeapon = int.MinValue, _shownOffhand = int.MinValue;
        private CharacterClass _shownClass;
        // Preview stages have no inventory to read; the gear is pushed here.
        private CharacterClass _previewClass;
        private int[] _previewGear;

        public void SetAppearance(int packed) => _appearance = packed;

        public void PreviewGear(CharacterClass characterClass, int armor, int helmet, int weapon, int offhand)
        {
            _previewClass = characterClass;
            _previewGear = new[] { armor, helmet, weapon, offhand };
        }

        private void Awake()
        {
            _identity = GetComponentInParent<PlayerIdentity>();
            _inventory = GetComponentInParent<PlayerInventory>();
        }

        private void LateUpdate()
        {
            // A networked identity wins over the packed value set by hand for previews.
            int packed = _identity != null ? _identity.Appearance : _appearance;
            int armor = _inventory != null ? _inventory.ArmorItemId : (_previewGear != null ? _previewGear[0] : 0);
            int helmet = _inventory != null ? _inventory.HelmetItemId : (_previewGear != null ? _previewGear[1] : 0);
            int weapon = _inventory != null ? _inventory.WeaponItemId : (_previewGear != null ? _previewGear[2] : 0);
            int offhand = _inventory != null ? _inventory.OffhandItemId : (_previewGear != null ? _previewGear[3] : 0);
            var characterClass = _identity != null ? _identity.Class : _previewClass;
            // Appearance is reapplied only when the look, the class or a worn item changes; the
            // int.MinValue starting values force the first run.
            if (packed == _shownLook && characterClass == _shownClass && armor == _shownArmor && helmet == _shownHelmet && weapon == _shownWeapon && offhand == _shownOffhand) return;
            _shownClass = characterClass;
            _shownLook = packed;
            _shownArmor = armor;
            _shownHelmet = helmet;
            _shownWeapon = weapon;
            _shownOffhand = offhand;
            Apply(Appearance.Unpack(packed));
        }

        private void Apply(Appearance look)
        {
            var characterClass = _shownClass;
            // Armour grades across every theme of every outfit; with 3 outfits the steps run
            // 0..11, and a 7 picks outfit 1, theme 3.
            int outfit = Mathf.Max(0, Step(_shownArmor, characterClass, Themes * _outfits.Length));
            for (int i = 0; i < _outfits.Length; i++) _outfits[i].gameObject.SetActive(i == outfit / Themes);
            // Skin 2 with theme 3, for example, reads material 11.
            int body = look.Skin * Themes + outfit % Themes;   // the palette holds its skins in outfit order, so the skin sits beside it.
            // A palette too short for this skin keeps the outfit's current material.
            if (body < _outfitMaterials.Length) _outfits[outfit / Themes].sharedMaterial = _outfitMaterials[body];
            int hat = Step(_shownHelmet, characterClass, _headgear.Length);
            // Heads are laid out two per head shape, one per skin.
            Show(_heads, look.Head * Appearance.Skins + look.Skin);
            // Faces and hair use five colours per shape, so colour 2 of style 1 is index 7.
            Show(_faces, look.Face * Appearance.HairColors + look.HairColor);
            // A hat index past the cover table counts as covering the hair.
            bool hatHidesHair = hat >= 0 && (hat >= _headgearCoversHair.Length || _headgearCoversHair[hat]);
            Show(_hair, hatHidesHair ? -1 : look.HairStyle * Appearance.HairColors + look.HairColor);
            Show(_hatHair, hatHidesHair ? look.HairColor : -1);   // the hair the hats bring, in the chosen colour.
            Show(_headgear, hat);
            // With gear to show, the pack's own props are hidden.
            bool armed = _inventory != null || _previewGear != null;
            foreach (var prop in _packProps) prop.SetActive(!armed);
            Show(_weapons, armed ? Step(_shownWeapon, characterClass, _weapons.Length) : -1);
            Show(_shields, armed ? Step(_shownOffhand, characterClass, _shields.Length, true) : -1);
        }

        private static void Show(GameObject[] variants, int index)
        {
            // An index of -1 or one past the end hides every variant.
            for (int i = 0; i < variants.Length; i++) variants[i].SetActive(i == index);
        }

        // Equipment grades in its own item order, scaled onto however many looks the part has, so
        // a piece picks the nearest look: nothing worn is -1 and keeps the default showing.
        private static int Step(int itemId, CharacterClass characterClass, int steps, bool offhand = false)
        {
            // Nothing worn or a part with no looks gives -1, which hides every variant.
            if (itemId == 0 || steps == 0) return -1;
            var item = ItemCatalog.Instance.Get(itemId);
            // A weapon held in the off hand is no shield, so it gives -1 there.
            if (item == null || (offhand && item.Kind == ItemKind.Weapon)) return -1;
            var ladder = Ladder(item.Kind, characterClass);
            int index = ladder.IndexOf(itemId);
            // A three-item ladder over five looks maps items 0, 1 and 2 to looks 0, 2 and 4; a
            // one-item ladder always gets look 0.
            return index < 0 ? -1 : (ladder.Count > 1 ? Mathf.RoundToInt(index * (steps - 1f) / (ladder.Count - 1f)) : 0);
        }

        // Every piece of one kind the class may use, from the lowest required level up.
        private static readonly Dictionary<(ItemKind, CharacterClass), List<int>> Ladders = new Dictionary<(ItemKind, CharacterClass), List<int>>();
        private static List<int> Ladder(ItemKind kind, CharacterClass characterClass)
        {
            // Ladders are cached per kind and class and never rebuilt, so catalogue changes after
            // the first call are not seen.
            if (Ladders.TryGetValue((kind, characterClass), out var cached)) return cached;
            // Only pieces the class may use are graded.
            cached = ItemCatalog.Instance.Items
                .Where(i => i.Kind == kind && (i.WeaponType == WeaponType.None || ClassRules.CanUse(characterClass, i.WeaponType)))
                .OrderBy(i => i.RequiredLevel).ThenBy(i => i.Id).Select(i => i.Id).ToList();
            Ladders[(kind, characterClass)] = cached;
            return cached;
        }
    }
}
