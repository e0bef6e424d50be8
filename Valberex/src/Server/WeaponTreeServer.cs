using System.Linq;
using Valberex.Core;
using Valberex.Data;
using Valberex.Network;
using Valberex.Services;

namespace Valberex.Server
{
    /// <summary>The weapon-tree rules on the host: experience on kills, mastery per branch, and the
    /// evolution a player may attempt. Everything here stops when the config switch is off.</summary>
    public static class WeaponTreeServer
    {
        private static readonly System.Random Rng = new();

        public static bool On => ServerConfig.Instance != null && ServerConfig.Instance.WeaponTree;

        /// <summary>A kill's experience for the weapon and mastery for the staff stream and the weapon's
        /// branch: the monster's experience share feeds the masteries.</summary>
        public static void OnKill(PlayerStats killer, int monsterLevel, long expShare)
        {
            if (!On || killer == null || !killer.TryGetComponent(out PlayerInventory inventory)) return;

            // Slot 100 is the slot this class reads and writes as the weapon everywhere.
            var weapon = inventory.ServerGet(Inventory.WeaponSlot);
            var node = WeaponTreeCatalog.Get(weapon.ItemId);
            if (node == null) return; // no weapon, or one without a tree node

            // The base experience is scaled by the live experience rate and rounded to whole
            // points.
            var exp = UnityEngine.Mathf.RoundToInt(Core.WeaponTreeRules.KillWeaponExp(monsterLevel, killer.Level) * LiveConfig.Rates.Exp);
            var grown = Core.WeaponTreeRules.AddWeaponExp(weapon.Exp, exp, node.Tier);
            // The slot is rewritten only when experience actually changed, so a capped weapon
            // causes no slot update.
            if (grown != weapon.Exp)
            {
                inventory.ServerSetSlot(Inventory.WeaponSlot, weapon.WithExp(grown, weapon.Fails));
                // The message fires only on the kill that makes the weapon full, and only when the
                // node has somewhere to evolve to.
                if (Core.WeaponTreeRules.IsFull(grown, node.Tier) && !Core.WeaponTreeRules.IsFull(weapon.Exp, node.Tier)
                    && node.Next.Length > 0)
                    killer.ServerMessage(Data.Loc.Fmt("{0} doldu! Evrim için Silah penceresini aç (Y).", Name(weapon.ItemId)));
            }

            // the staff stream always, plus the weapon's own branch when it is another one.
            foreach (var stream in node.Branch == WeaponTreeCatalog.Staff
                         ? new[] { WeaponTreeCatalog.Staff }
                         : new[] { WeaponTreeCatalog.Staff, node.Branch })
            {
                // A positive result from Add is taken as a level gained and is announced with the
                // new level.
                if (killer.ServerMasteries.Add(stream, expShare, killer.Level) > 0)
                    killer.ServerMessage(Data.Loc.Fmt("{1} ustalığı {0} oldu.", killer.ServerMasteries.Level(stream), WeaponTreeCatalog.BranchName(stream)));
            }

            // Masteries are sent once after both streams are updated, not once per stream.
            killer.ServerSendMasteries();
        }

        /// <summary>An evolution attempt: gates are full weapon experience and mastery, the price is the
        /// node's materials. A failure costs half the materials and raises the chance of the next attempt.</summary>
        public static void Evolve(PlayerInventory inventory, PlayerStats stats, int targetItemId)
        {
            if (!On) return;
            var weapon = inventory.ServerGet(Inventory.WeaponSlot);
            var node = WeaponTreeCatalog.Get(weapon.ItemId);
            // The target must be one of this node's listed next items and must exist in the
            // catalog; otherwise the request is dropped silently.
            if (node == null || System.Array.IndexOf(node.Next, targetItemId) < 0 || !ItemCatalog.Instance.Exists(targetItemId)) return;

            var mastery = stats.ServerMasteries.Level(node.GateBranch);
            // Gates are checked in order (experience, mastery, materials), and only the first
            // failing one is reported.
            if (!Core.WeaponTreeRules.IsFull(weapon.Exp, node.Tier))
            { stats.ServerMessage("Silahın EXP'si dolmadı."); return; }
            // The mastery needed is for the next tier, not for the weapon's current tier.
            if (mastery < Core.WeaponTreeRules.MasteryForTier(node.Tier + 1))
            { stats.ServerMessage(Data.Loc.Fmt("{0} ustalığı {1} gerekli.", WeaponTreeCatalog.BranchName(node.GateBranch), Core.WeaponTreeRules.MasteryForTier(node.Tier + 1))); return; }
            // Every material is checked before anything is consumed, so a failed check never takes
            // a partial price.
            foreach (var (materialId, amount) in node.Materials)
                if (inventory.ServerCountInBag(materialId) < amount)
                { stats.ServerMessage(Data.Loc.Fmt("Malzeme eksik: {0} ×{1}.", Name(materialId), amount)); return; }

            var chance = WeaponTreeCatalog.Chance(node, weapon.Fails);
            // chance is a probability from 0 to 1; for example, 0.35 succeeds when the roll is
            // below 0.35.
            if (Rng.NextDouble() < chance)
            {
                foreach (var (materialId, amount) in node.Materials) inventory.ServerConsume(materialId, amount);
                var from = ItemCatalog.Instance.Get(weapon.ItemId);
                var to = ItemCatalog.Instance.Get(targetItemId);
                var plus = Core.WeaponTreeRules.CarryPlus(from.Damage, weapon.Plus, to.Damage);
                // The new stack is built fresh, so the failure count and weapon experience start
                // from zero on the evolved item.
                inventory.ServerSetSlot(Inventory.WeaponSlot, new ItemStack(targetItemId, 1, plus));
                stats.ServerMessage(Data.Loc.Fmt("Evrim başarılı! {0} → {1}", from.DisplayName, to.DisplayName));
            }
            else
            {
                // On failure the loss per material comes from MaterialLoss, and experience is kept
                // while the failure count rises by one.
                foreach (var (materialId, amount) in node.Materials)
                    inventory.ServerConsume(materialId, Core.WeaponTreeRules.MaterialLoss(amount));
                inventory.ServerSetSlot(Inventory.WeaponSlot, weapon.WithExp(weapon.Exp, weapon.Fails + 1));
                // The message shows both the chance just rolled and the chance for the next
                // attempt, as whole percentages.
                stats.ServerMessage(Data.Loc.Fmt("Evrim başarısız (şans %{0}). Malzemenin yarısı gitti; sonraki deneme %{1}.",
                    UnityEngine.Mathf.RoundToInt(chance * 100f), UnityEngine.Mathf.RoundToInt(WeaponTreeCatalog.Chance(node, weapon.Fails + 1) * 100f)));
            }
        }

        /// <summary>Auto-loot: every drop goes into the bag, and what does not fit is returned to stay on
        /// the ground.</summary>
        public static System.Collections.Generic.List<ItemStack> AutoLoot(PlayerStats owner, PlayerInventory bag, System.Collections.Generic.List<ItemStack> drops)
        {
            var remaining = new System.Collections.Generic.List<ItemStack>();
            foreach (var drop in drops)
            {
                // left is the part of the drop that did not fit; the difference is what went into
                // the bag.
                var left = bag.ServerTryAddStack(drop);
                if (left < drop.Count) owner.ServerMessage(Data.Loc.Fmt("+ {0} ×{1}", Name(drop.ItemId), drop.Count - left));
                if (left > 0) remaining.Add(drop.WithCount(left));
            }
            // A single notice covers all overflow, however many drops stayed behind.
            if (remaining.Count > 0) owner.ServerMessage("Çanta dolu: kalanlar yere düştü.");
            return remaining;
        }

        /// <summary>
        /// An unknown id is shown as "#" plus the id, so messages never show a null name.
        /// </summary>
        private static string Name(int itemId) => ItemCatalog.Instance.Get(itemId)?.DisplayName ?? "#" + itemId;
    }
}
