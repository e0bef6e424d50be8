// Items through the example's world: bag and equipment, warehouse, shop, smith, pet, weapon tree.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Valberex.Core;
using Valberex.Data;
using Valberex.Example;
using Valberex.Network;
using Valberex.Services;
using Xunit;

namespace Valberex.Tests
{
    [Collection("World")]
    public sealed class GameItemTests : PlayerTests
    {
        public GameItemTests(WorldFixture world) : base(world) { }

        /// <summary>Arda by the town's traders and warehouse, with the account's bag: potions 10, 11, 12 and scrolls in 0..3.</summary>
        PlayerInventory Arda(float x = 0, float z = -8) => Login<PlayerInventory>("Arda", x, z);

        [Fact]
        public void The_bag_moves_equips_drinks_drops_takes_back_and_destroys()
        {
            var bag = Arda();
            var health = bag.GetComponent<Health>();
            // Moving bag slot 0 to 10 leaves slot 0 empty (item id 0) and puts the stack of item
            // 10 in slot 10.
            bag.ServerMove(0, 10);
            Assert.Equal((0, 10), (bag.ServerGet(0).ItemId, bag.ServerGet(10).ItemId));

            // Damage comes first because a potion is refused at full health; the drink then adds
            // 60 health and takes one from the stack of 20.
            health.ServerApplyDamage(100, null);
            int hp = health.Current;
            bag.ServerUse(10);
            Assert.Equal((hp + 60, 19), (health.Current, bag.ServerGet(10).Count));

            // Using a bag slot that holds item 61 equips it as the helmet; using 101 takes the
            // helmet off into the bag, here into slot 0.
            bag.ServerSetSlot(6, new ItemStack(61));
            bag.ServerUse(6);
            Assert.Equal(61, bag.HelmetItemId);
            bag.ServerUse(101);
            Assert.Equal((0, 61), (bag.HelmetItemId, bag.ServerGet(0).ItemId));

            // Dropping spawns a loot box; the newest box that holds item 61 is the one just
            // dropped, and its first entry goes back to slot 0.
            bag.ServerDrop(0);
            var box = LootBox.All.Last(b => b.Items.Any(i => i.ItemId == 61));
            bag.ServerTakeLoot(box.NetworkObject, 0);
            Assert.Equal(61, bag.ServerGet(0).ItemId);
            // Slot 3 holds three of item 130, and taking the whole box brings all three back.
            bag.ServerDrop(3);
            bag.ServerTakeAllLoot(LootBox.All.Last(b => b.Items.Any(i => i.ItemId == 130)).NetworkObject);
            Assert.Equal(3, bag.ServerCountInBag(130));
            // After W.Run(1) no loot box is left with an empty item list, so emptied boxes are
            // removed.
            W.Run(1);
            Assert.DoesNotContain(LootBox.All, b => b.Items.Count == 0);

            // ServerFindInBag gives -1 once the item is in no bag slot.
            bag.ServerDestroy(0);
            Assert.Equal(-1, bag.ServerFindInBag(61));
        }

        [Fact]
        public void A_two_handed_weapon_and_a_shield_push_each_other_back_into_the_bag()
        {
            var bag = Arda();
            // Item 50 goes to the off hand; item 22 then takes the weapon hand and pushes both the
            // old weapon 20 and item 50 into the bag.
            bag.ServerSetSlot(6, new ItemStack(50));
            bag.ServerUse(6);
            bag.ServerSetSlot(7, new ItemStack(22));
            bag.ServerUse(7);
            Assert.Equal((22, 0), (bag.WeaponItemId, bag.OffhandItemId));
            Assert.True(bag.ServerFindInBag(50) >= 0 && bag.ServerFindInBag(20) >= 0);

            // Equipping item 50 again sends 22 back to the bag and leaves the weapon hand empty,
            // so the two never share the hands.
            bag.ServerUse(bag.ServerFindInBag(50));
            Assert.Equal((0, 50), (bag.WeaponItemId, bag.OffhandItemId));
            Assert.True(bag.ServerFindInBag(22) >= 0);

            bag.ServerUse(bag.ServerFindInBag(22));
            // Every empty slot is filled with 99 of item 1150, so taking off the weapon (slot 100)
            // is refused with a full-bag message.
            for (int slot = 0; slot < Inventory.BagSize; slot++)
                if (bag.ServerGet(slot).IsEmpty) bag.ServerSetSlot(slot, new ItemStack(1150, 99));
            bag.ServerUse(100);
            Assert.Equal("Çanta dolu.", Messages.Last());
            // Equipping item 51 from slot 0 is refused for lack of bag space for what the other
            // hand holds, and both hands stay as they were.
            bag.ServerSetSlot(0, new ItemStack(51));
            bag.ServerUse(0);
            Assert.Equal("Önce diğer elini boşalt: çantada yer yok.", Messages.Last());
            Assert.Equal((22, 0), (bag.WeaponItemId, bag.OffhandItemId));
        }

        [Fact]
        public void A_potion_is_refused_at_full_health_and_within_its_cooldown()
        {
            var bag = Arda();
            // At full health the drink is refused and the stack stays at 20.
            bag.ServerUse(0);
            Assert.Equal(20, bag.ServerGet(0).Count);
            bag.GetComponent<Health>().ServerApplyDamage(300, null);
            // Two drinks in the same instant use only one potion; after one second of game time
            // the cooldown has run out and the third drink is taken.
            bag.ServerUse(0);
            bag.ServerUse(0);
            Assert.Equal(19, bag.ServerGet(0).Count);
            Seconds(1);
            bag.ServerUse(0);
            Assert.Equal(18, bag.ServerGet(0).Count);
        }

        [Fact]
        public void The_warehouse_keeps_items_only_beside_its_keeper()
        {
            var bag = Arda();
            // Slots 200 and up belong to the warehouse; using one next to the keeper sends the
            // item back to the bag, here to slot 3.
            bag.ServerMove(3, 200);
            Assert.Equal(130, bag.ServerGet(200).ItemId);
            bag.ServerUse(200);
            Assert.Equal((0, 130), (bag.ServerGet(200).ItemId, bag.ServerGet(3).ItemId));

            bag.ServerMove(3, 201);
            // From (30, -8) the keeper is out of reach: moving out of the warehouse is refused
            // with a message, and destroying or dropping the warehouse slot leaves item 130 in
            // place.
            Teleport(bag, 30, -8);
            bag.ServerMove(201, 4);
            Assert.Equal("Depoya erişmek için Depocu'ya yaklaşmalısın.", Messages.Last());
            bag.ServerDestroy(201);
            bag.ServerDrop(201);
            Assert.Equal(130, bag.ServerGet(201).ItemId);
        }

        [Fact]
        public void The_merchant_sells_one_and_ten_and_buys_one_stack_and_several()
        {
            var shop = Arda().GetComponent<PlayerShop>();
            var stats = shop.GetComponent<PlayerStats>();
            var bag = shop.GetComponent<PlayerInventory>();
            long gold = stats.Gold;
            // Buying 1 and then 10 of item 10 adds 11 to the 20 in the bag and costs 220 gold, 20
            // a piece.
            shop.ServerBuy(1, 10, 1);
            shop.ServerBuy(1, 10, 10);
            Assert.Equal((gold - 220, 31), (stats.Gold, bag.ServerCountInBag(10)));
            Assert.Equal("Küçük Can İksiri x10 satın aldın.", Messages.Last());

            // Selling bag slot 1 sells its whole stack of ten.
            shop.ServerSell(1, 1);
            Assert.Equal("Can İksiri x10 sattın.", Messages.Last());
            gold = stats.Gold;
            // Slot 3 appears twice in the list but counts once, so the message reports two items
            // sold and slots 1 to 3 end empty.
            shop.ServerSellMany(1, new[] { 2, 3, 3 });
            Assert.True(stats.Gold > gold);
            Assert.StartsWith("2 eşya sattın: ", Messages.Last());
            Assert.True(bag.ServerGet(1).IsEmpty && bag.ServerGet(2).IsEmpty && bag.ServerGet(3).IsEmpty);
            // The first argument differs by stock: 1 for the potions, 2 for item 130.
            shop.ServerBuy(2, 130, 1);
            Assert.Equal(1, bag.ServerCountInBag(130));
        }

        [Fact]
        public void The_shop_refuses_out_of_reach_without_gold_and_with_a_full_bag()
        {
            // Logging in at (30, -8) puts Arda away from the trader, so buying and selling are
            // both refused and the 20 potions stay.
            var shop = Arda(30, -8).GetComponent<PlayerShop>();
            var stats = shop.GetComponent<PlayerStats>();
            var bag = shop.GetComponent<PlayerInventory>();
            shop.ServerBuy(1, 10, 1);
            Assert.Equal("Tüccara yaklaşmalısın.", Messages.Last());
            shop.ServerSell(1, 0);
            Assert.Equal("Tüccara yaklaşmalısın.", Messages.Last());
            Assert.Equal(20, bag.ServerCountInBag(10));

            Teleport(shop, 0, -8);
            // With 30 gold, two potions at 20 each cost 40 and are refused.
            stats.ServerSetGold(30);
            shop.ServerBuy(1, 10, 2);
            Assert.Equal("Yeterli altının yok.", Messages.Last());
            // With every slot full even one potion is refused, and the gold stays at 30 because
            // none of the refusals charged anything.
            for (int slot = 0; slot < Inventory.BagSize; slot++) bag.ServerSetSlot(slot, new ItemStack(1150, 99));
            shop.ServerBuy(1, 10, 1);
            Assert.Equal("Çanta dolu.", Messages.Last());
            Assert.Equal(30, stats.Gold);
        }

        [Fact]
        public void The_smith_raises_keeps_or_burns_the_item_for_a_scroll_gold_and_from_plus_three_a_crystal()
        {
            var bag = Arda();
            // A roll of 0 meets every chance, so the first upgrade succeeds.
            var smith = Rig(bag.GetComponent<PlayerUpgrade>(), 0);
            var stats = bag.GetComponent<PlayerStats>();
            var results = new List<(bool, bool, int)>();
            // ClientResult is static, so the handler is removed in the finally block even when an
            // assertion fails; otherwise later tests would keep adding to this list.
            void Result(bool success, bool burned, int plus) => results.Add((success, burned, plus));
            PlayerUpgrade.ClientResult += Result;
            try
            {
                long gold = stats.Gold;
                bag.ServerSetSlot(5, new ItemStack(21));
                smith.ServerUpgrade(2, 5);
                // The success raises +0 to +1, uses one of the three scrolls and takes the gold
                // cost GoldCost gives for plus 0.
                Assert.Equal((1, 2, gold - UpgradeRules.GoldCost(0, 74)), (bag.ServerGet(5).Plus, bag.ServerCountInBag(130), stats.Gold));

                // A roll of 0.99 misses the chance: the failure at +1 keeps the item and its plus
                // but still uses a scroll.
                Rig(smith, 0.99);
                smith.ServerUpgrade(2, 5);
                Assert.Equal((1, 1), (bag.ServerGet(5).Plus, bag.ServerCountInBag(130)));

                // From +3 the next step also needs item 3; once it is given, the failed roll burns
                // the item and uses both the crystal and the last scroll.
                bag.ServerSetSlot(5, new ItemStack(21, 1, 3));
                smith.ServerUpgrade(2, 5);
                Assert.Equal("+4 için Ruh Kristali gerekli.", Messages.Last());
                bag.ServerSetSlot(6, new ItemStack(3));
                smith.ServerUpgrade(2, 5);
                Assert.True(bag.ServerGet(5).IsEmpty);
                Assert.Equal((0, 0), (bag.ServerCountInBag(3), bag.ServerCountInBag(130)));
                // Each upgrade raises ClientResult once with success, burned and the resulting
                // plus.
                Assert.Equal(new[] { (true, false, 1), (false, false, 1), (false, true, 0) }, results);

                var world = new List<string>();
                // Reaching +7 is announced to every player through the static ClientWorldMessage,
                // so the list is unsubscribed right after the upgrade.
                PlayerStats.ClientWorldMessage += world.Add;
                Rig(smith, 0);
                bag.ServerSetSlot(5, new ItemStack(21, 1, 6));
                bag.ServerSetSlot(6, new ItemStack(3));
                // A fresh scroll goes to slot 7 because the three from slot 3 are used up.
                bag.ServerSetSlot(7, new ItemStack(130));
                smith.ServerUpgrade(2, 5);
                PlayerStats.ClientWorldMessage -= world.Add;
                Assert.Equal(7, bag.ServerGet(5).Plus);
                Assert.Contains("Arda, Demir Kılıç eşyasını +7 yaptı!", world);
            }
            finally
            {
                PlayerUpgrade.ClientResult -= Result;
            }
        }

        [Fact]
        public void The_smith_refuses_out_of_reach_other_items_and_without_scroll_or_gold()
        {
            var bag = Arda(30, -8);
            var smith = bag.GetComponent<PlayerUpgrade>();
            bag.ServerSetSlot(5, new ItemStack(21));
            // From (30, -8) the smith is out of reach.
            smith.ServerUpgrade(2, 5);
            Assert.Equal("Demirciye yaklaşmalısın.", Messages.Last());
            Teleport(bag, 0, -8);
            // Slot 0 holds a potion, which is not equipment.
            smith.ServerUpgrade(2, 0);
            Assert.Equal("Sadece ekipman yükseltilebilir.", Messages.Last());
            // With 10 gold and a scroll present, the refusal names the gold cost; once the scroll
            // is removed, the refusal names the scroll although gold is still short, so the scroll
            // is checked before the gold.
            bag.GetComponent<PlayerStats>().ServerSetGold(10);
            smith.ServerUpgrade(2, 5);
            Assert.Equal($"{UpgradeRules.GoldCost(0, 74)} altın gerekli.", Messages.Last());
            bag.ServerSetSlot(3, ItemStack.Empty);
            smith.ServerUpgrade(2, 5);
            Assert.Equal("Yükseltme Parşömeni gerekli.", Messages.Last());
            Assert.Equal(0, bag.ServerGet(5).Plus);
        }

        [Fact]
        public void The_pet_loots_what_its_filter_wants_and_leaves_with_its_item()
        {
            var bag = Arda();
            var pet = bag.GetComponent<PlayerPet>();
            bag.ServerSetSlot(8, new ItemStack(40));
            // Using item 40 summons the pet.
            bag.ServerUse(8);
            Assert.True(pet.Summoned);
            // ClientFilter is static, so it is set back to LootFilter.All in the finally block
            // before later tests run.
            PlayerPet.ClientFilter = new LootFilter(false, true, LootGear.Normal);
            try
            {
                // The box 6 units away holds 5 of item 10 and 2 of item 1150; within 1.5 seconds
                // the pet takes the 1150 and, under this filter, leaves the potions, whose count
                // stays at 20.
                LootBox.ServerSpawn(bag.transform.position + new Vector3(6, 0, 0), new List<ItemStack> { new(10, 5), new(1150, 2) }, null);
                Seconds(1.5f);
            }
            finally
            {
                PlayerPet.ClientFilter = LootFilter.All;
            }
            Assert.Equal((2, 20), (bag.ServerCountInBag(1150), bag.ServerCountInBag(10)));

            // Destroying the pet's item sends the pet away within 1.5 seconds.
            bag.ServerDestroy(8);
            Seconds(1.5f);
            Assert.False(pet.Summoned);
            Assert.Contains("Peri gitti.", Messages);
        }

        [Fact]
        public void A_full_staff_evolves_with_the_weapon_tree_on()
        {
            var bag = Login<PlayerInventory>("Selin", 0, -8);
            var stats = bag.GetComponent<PlayerStats>();
            bag.ServerSetSlot(9, new ItemStack(1140, 5));
            // The flag lives on the shared ServerConfig instance, so it is switched off again in
            // the finally block.
            World.Set(ServerConfig.Instance, "_weaponTree", true);
            try
            {
                var wolf = Wolf(1).GetComponent<Health>();
                // A kill credited to Selin gives the weapon in slot 100 some exp.
                wolf.ServerApplyDamage(wolf.Max, stats.NetworkObject);
                Assert.True(bag.ServerGet(100).Exp > 0);

                // Item 34 with full exp for step 0 still cannot evolve while the staff mastery is
                // short; once the mastery reaches tier 1 the evolve goes through and uses all five
                // of item 1140.
                bag.ServerSetSlot(100, new ItemStack(34).WithExp(WeaponTreeRules.WeaponExpToFull(0), 4));
                bag.ServerEvolve(1100);
                Assert.Contains("ustalığı {1} gerekli.", Messages.Last());
                stats.ServerMasteries.Set(WeaponTreeCatalog.Staff, WeaponTreeRules.MasteryForTier(1), 0);
                bag.ServerEvolve(1100);
            }
            finally
            {
                World.Set(ServerConfig.Instance, "_weaponTree", false);
            }
            Assert.Equal((1100, 0), (bag.WeaponItemId, bag.ServerCountInBag(1140)));
            // With the weapon tree off again, the same weapon and materials no longer evolve and
            // item 34 stays in hand.
            bag.ServerSetSlot(100, new ItemStack(34).WithExp(WeaponTreeRules.WeaponExpToFull(0), 4));
            bag.ServerSetSlot(9, new ItemStack(1140, 5));
            bag.ServerEvolve(1100);
            Assert.Equal(34, bag.WeaponItemId);
        }

        [Fact]
        public void A_warrior_knows_a_skill_of_its_own_trees_at_its_level_and_a_mage_by_branch_mastery()
        {
            var arda = Arda().GetComponent<PlayerStats>(); // a warrior with a sword
            // Object.Instantiate makes a copy, so setting Tree and RequiredLevel leaves the
            // catalog's skill unchanged for other tests.
            var quake = Object.Instantiate(SkillCatalog.Instance.Get(105));
            quake.Tree = 0;
            quake.RequiredLevel = arda.Level;
            // In tree 0 the skill is known once the level reaches RequiredLevel, and not one level
            // below it.
            Assert.True(WeaponTreeCatalog.Knows(quake, arda.ServerMasteries, 20, arda.Level));
            quake.RequiredLevel = arda.Level + 1;
            Assert.False(WeaponTreeCatalog.Knows(quake, arda.ServerMasteries, 20, arda.Level));

            var selin = Login<PlayerStats>("Selin", 0, -8); // a mage
            var bolt = Object.Instantiate(SkillCatalog.Instance.Get(304));
            bolt.Tree = 2;
            bolt.TreePoints = 1;
            // In tree 2 the level alone is not enough: one point of Lightning mastery makes the
            // skill with TreePoints 1 known.
            Assert.False(WeaponTreeCatalog.Knows(bolt, selin.ServerMasteries, 34, selin.Level));
            selin.ServerMasteries.Set(WeaponTreeCatalog.Lightning, 1, 0);
            Assert.True(WeaponTreeCatalog.Knows(bolt, selin.ServerMasteries, 34, selin.Level));
        }
    }
}
