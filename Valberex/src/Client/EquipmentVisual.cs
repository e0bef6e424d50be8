using System.Collections.Generic;
using UnityEngine;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;

namespace Valberex.Client
{
    /// <summary>
    /// Worn equipment across the character's entire active model.
    /// Every finished model shares one convention: its weapon and shield
    /// sockets are "handslot.r" and "handslot.l", models with a head bone
    /// wear helmets, and each piece of armor is its own tinted part per
    /// slot. Gear appears when it is put on (even live, from a model
    /// swapped in mid-battle) and hangs on to the skeleton bone it was
    /// fitted to, so it animates with the model. The inventory already
    /// replicates to every client, so everyone sees everything worn.
    /// </summary>
    [RequireComponent(typeof(PlayerInventory))]
    public sealed class EquipmentVisual : MonoBehaviour
    {
        private const string HandSlot = "handslot.r";
        private const string OffhandSlot = "handslot.l";
        private const string HeadBone = "head";

        private PlayerInventory _inventory;
        private Transform _shownModel;
        /// <summary>
        /// -1 never matches an item id, so the first frame with a model rebuilds every slot; 0
        /// means an empty slot.
        /// </summary>
        private int _shownWeapon = -1, _shownOffhand = -1, _shownHelmet = -1;
        private int _shownArmor = -1, _shownGloves = -1, _shownBoots = -1;
        private MaterialPropertyBlock _block;
        private GameObject _weapon, _offhand, _helmet;

        // Class-built offhands render into the left hand slot; they are
        // parts of the model and get switched with it.
        private readonly System.Collections.Generic.Dictionary<Transform,
            System.Collections.Generic.List<GameObject>> _classOffhand =
            new System.Collections.Generic.Dictionary<Transform,
                System.Collections.Generic.List<GameObject>>();

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        private void Awake()
        {
            _inventory = GetComponent<PlayerInventory>();
        }

        private void LateUpdate()
        {
            Transform model = FindActiveModel();
            // Comparing against the last model also catches a model going inactive: the next model
            // that appears counts as a swap and refits everything.
            bool swapped = model != _shownModel;
            _shownModel = model;
            // With no active model the shown ids are kept, so gear already spawned on the old
            // model stays until one appears.
            if (model == null) return;

            if (swapped || _inventory.WeaponItemId != _shownWeapon)
            {
                _shownWeapon = _inventory.WeaponItemId;
                Replace(ref _weapon, Item(_shownWeapon)?.HandModel,
                    Find(model, HandSlot));
            }

            if (swapped || _inventory.OffhandItemId != _shownOffhand)
            {
                _shownOffhand = _inventory.OffhandItemId;
                ItemDefinition item = Item(_shownOffhand);
                // Shields use their dedicated offhand model; any other offhand item reuses its
                // hand model in the left socket.
                GameObject prefab = item == null ? null
                    : item.Kind == ItemKind.Shield ? item.OffhandModel
                    : item.HandModel;
                Transform socket = Find(model, OffhandSlot);
                Replace(ref _offhand, prefab, socket);
                // A model's shield lives in its left hand; a class's sword
                // renders there too and yields to a better-forged offhand.
                SetClassOffhand(socket, prefab == null);
            }

            if (swapped || _inventory.HelmetItemId != _shownHelmet)
            {
                _shownHelmet = _inventory.HelmetItemId;
                GameObject prefab = Item(_shownHelmet)?.HeadModel;
                Transform head = Find(model, HeadBone);
                Replace(ref _helmet, prefab, head);
                // A helmet without a HeadModel counts as nothing worn, so class headgear stays
                // visible.
                SetClassHeadgear(head, prefab == null);
            }

            // The three tinted slots share one pass over the renderers, so a change to any one of
            // them reapplies all three.
            if (swapped || _inventory.ArmorItemId != _shownArmor
                || _inventory.GlovesItemId != _shownGloves
                || _inventory.BootsItemId != _shownBoots)
            {
                _shownArmor = _inventory.ArmorItemId;
                _shownGloves = _inventory.GlovesItemId;
                _shownBoots = _inventory.BootsItemId;
                ApplyTints(model);
            }
        }

        /// <summary>Worn pieces are the model's other parts named per slot.</summary>
        private void ApplyTints(Transform model)
        {
            // One block is reused for every renderer; SetPropertyBlock copies its values, so
            // clearing it between renderers is enough.
            if (_block == null) _block = new MaterialPropertyBlock();
            Color body = Item(_shownArmor)?.WornTint ?? Color.white;
            Color arms = Item(_shownGloves)?.WornTint ?? Color.white;
            Color legs = Item(_shownBoots)?.WornTint ?? Color.white;
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                string part = renderer.name;
                // Parts are matched by name suffix: "Knight_Body" takes the armour tint,
                // "_ArmLeft"/"_ArmRight" the gloves, "_LegLeft"/"_LegRight" the boots; other
                // renderers are left alone.
                Color? tint = part.EndsWith("_Body") ? body
                    : part.EndsWith("_ArmLeft") || part.EndsWith("_ArmRight") ? arms
                    : part.EndsWith("_LegLeft") || part.EndsWith("_LegRight") ? legs
                    : (Color?)null;
                if (tint == null) continue;
                // White means untinted, so the block is removed and the material's own colour
                // shows rather than being multiplied by white.
                if (tint.Value == Color.white)
                {
                    renderer.SetPropertyBlock(null);
                    continue;
                }
                _block.Clear();
                _block.SetColor(BaseColorId, tint.Value);
                renderer.SetPropertyBlock(_block);
            }
        }

        private static ItemDefinition Item(int id)
        {
            // Id 0 is an empty slot and is never looked up in the catalog.
            return id == 0 ? null : ItemCatalog.Instance.Get(id);
        }

        /// <summary>Destroys the old piece and instantiates the new one.</summary>
        private static void Replace(ref GameObject current, GameObject prefab, Transform parent)
        {
            if (current != null) Destroy(current);
            // A missing prefab or socket leaves the slot empty rather than parenting the piece
            // elsewhere.
            current = prefab != null && parent != null
                ? Instantiate(prefab, parent, false) : null;
        }

        /// <summary>
        /// Class headgear is baked into the models under "*_Hat"/
        /// "*_Helmet" parts; hide them while a helmet is worn so they
        /// don't poke through it, and show them again otherwise.
        /// </summary>
        private void SetClassHeadgear(Transform head, bool visible)
        {
            if (head == null) return;
            foreach (Transform child in head)
            {
                // The worn helmet is a child of the head bone too and must not be hidden with the
                // class headgear.
                if (_helmet != null && child == _helmet.transform) continue;
                string n = child.name;
                if (n.EndsWith("_Hat") || n.EndsWith("_Helmet"))
                    child.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Initial children of a model's left-hand socket are its built-in
        /// offhand; hide or restore them when gear is worn over them.
        /// </summary>
        private void SetClassOffhand(Transform leftHand, bool visible)
        {
            if (leftHand == null) return;
            // The built-in parts are recorded once per socket, on the first visit, and reused
            // afterwards, because later visits could see them already hidden or find a worn piece
            // among the children.
            if (!_classOffhand.TryGetValue(leftHand, out List<GameObject> built))
            {
                built = new List<GameObject>();
                foreach (Transform child in leftHand)
                {
                    // Children already inactive at that moment are not treated as built-in, so
                    // they are never switched on.
                    if (!child.gameObject.activeSelf) continue;
                    if (_offhand != null && child == _offhand.transform) continue;
                    built.Add(child.gameObject);
                }
                _classOffhand[leftHand] = built;
            }
            foreach (GameObject part in built) part.SetActive(visible);
        }

        private Transform FindActiveModel()
        {
            foreach (Transform child in transform)
            {
                // The first active child that has an Animator is the model; inactive alternate
                // models are skipped.
                if (child.gameObject.activeSelf
                    && child.GetComponent<Animator>() != null)
                    return child;
            }
            return null;
        }

        private static Transform Find(Transform root, string name)
        {
            // Inactive children are searched too, so sockets are found under disabled parts; the
            // first name match wins.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name) return t;
            }
            return null;
        }
    }
}
