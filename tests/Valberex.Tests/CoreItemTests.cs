/*
 * Checks the loot, inventory, upgrade and shop rules of Valberex.Core under xUnit. FixedRandom
 * pins every random draw, so loot and upgrade rolls give one fixed outcome per test. TestCatalog
 * supplies the item kinds, stack sizes and hand rules that Inventory looks up when it places,
 * merges and equips stacks. xUnit builds a new test-class instance for each test method, so every
 * inventory test starts from an empty Inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valberex.Core;
using Xunit;

namespace Valberex.Tests;

/// <summary>A random source that always gives the same draw: NextDouble = Value, Next(a, b) = b - 1, Next(n) = Roll.</summary>
sealed class FixedRandom : Random
{
    /// <summary>
    /// Returned by every NextDouble call; tests use 0 so any positive chance hits, and 0.5 to miss
    /// a chance of 0.5.
    /// </summary>
    public double Value;
    public int Roll;
    public FixedRandom(double value = 0, int roll = 0) { Value = value; Roll = roll; }
    public override double NextDouble() => Value;
    /// <summary>
    /// Returns the top of the half-open range, so every ranged integer roll lands on its largest
    /// possible value.
    /// </summary>
    public override int Next(int minValue, int maxValue) => maxValue - 1;
    /// <summary>
    /// Ignores maxValue, so Roll has to stay below the bound the caller passes for the result to be
    /// in range.
    /// </summary>
    public override int Next(int maxValue) => Roll;
}

/// <summary>Item catalog for the inventory rules.</summary>
sealed class TestCatalog : IItemCatalog
{
    /// <summary>
    /// Only Ore stacks (to 20); Greatsword is the one two-hander, Dagger the one weapon allowed in
    /// the offhand, and Mace a weapon that is neither.
    /// </summary>
    public const int Ore = 1, Dagger = 10, Greatsword = 11, Shield = 12, Ring = 13, Helmet = 14, Mace = 15;
    static readonly Dictionary<int, ItemKind> Kinds = new Dictionary<int, ItemKind>
    {
        [Ore] = ItemKind.Material, [Dagger] = ItemKind.Weapon, [Greatsword] = ItemKind.Weapon,
        [Shield] = ItemKind.Shield, [Ring] = ItemKind.Ring, [Helmet] = ItemKind.Helmet, [Mace] = ItemKind.Weapon,
    };
    public bool Exists(int itemId) => Kinds.ContainsKey(itemId);
    /// <summary>
    /// Throws KeyNotFoundException for an id missing from the table, such as the 99 used in the
    /// inventory tests.
    /// </summary>
    public ItemKind KindOf(int itemId) => Kinds[itemId];
    public int MaxStack(int itemId) => itemId == Ore ? 20 : 1;
    public bool IsTwoHanded(int itemId) => itemId == Greatsword;
    public bool CanOffhand(int itemId) => itemId == Dagger;
}

public class CoreLootTests
{
    [Fact]
    public void GearChanceScalesByTier()
    {
        // A chance of 0.5 with the final argument 0 gives 0.15, and a chance of 1 with 9 gives
        // 0.03; a negative chance gives 0, never a negative probability.
        Assert.Equal(0.15f, LootRules.GearChance(new LootEntry(1, 0.5f, 1, 1, true, 0)), 4);
        Assert.Equal(0.03f, LootRules.GearChance(new LootEntry(1, 1f, 1, 1, true, 9)), 4);
        Assert.Equal(0f, LootRules.GearChance(new LootEntry(1, -1f, 1, 1, true, 0)));
    }

    [Fact]
    public void GearGoesFirstAndTheBoxHoldsThreeStacks()
    {
        var table = new[]
        {
            new LootEntry(1, 1f, 1, 4), new LootEntry(2, 1f, 5, 2), new LootEntry(3, 1f, 1, 1),
            new LootEntry(4, 1f, 1, 1), new LootEntry(5, 0f, 1, 1), new LootEntry(9, 1f, 1, 1, gear: true),
        };
        // With draw 0 every entry with a positive chance hits and entry 5 (chance 0) never does.
        // The gear id 9 comes first; the rest keep table order, and only two non-gear stacks fit
        // beside it, so ids 3 and 4 are dropped. Since ranged rolls take their top value, entry 1
        // (1 to 4) yields 4, and entry 2 yields 5 even though its fourth argument is only 2.
        var drops = LootRules.Roll(table, new FixedRandom(0));
        Assert.Equal(new[] { (9, 1), (1, 4), (2, 5) }, drops.Select(s => (s.ItemId, s.Count)));
    }

    [Fact]
    public void MissedRollsDropNothing()
    {
        var table = new[] { new LootEntry(1, 0.5f, 1, 1), new LootEntry(9, 1f, 1, 1, gear: true) };
        // A draw equal to the chance counts as a miss, so a 0.5 entry drops nothing at 0.5; the
        // gear entry misses at this draw too.
        Assert.Empty(LootRules.Roll(table, new FixedRandom(0.5)));
    }

    [Fact]
    public void GoldRollIsInclusiveAndRaisesMaxToMin()
    {
        // FixedRandom gives the highest draw, so getting 3 shows the upper bound can be rolled.
        // The second call passes a maximum below the minimum and expects the minimum, whatever the
        // seed.
        Assert.Equal(3, LootRules.RollGold(1, 3, new FixedRandom()));
        Assert.Equal(10, LootRules.RollGold(10, 5, new Random(1)));
    }

    [Fact]
    public void TopAttackerGetsTheRoundingRest()
    {
        // 100 split 2:1 is 66.67 and 33.33; whole shares of 66 and 33 leave 1 over, and the top
        // attacker "a" gets it, giving 67.
        var shares = LootRules.SplitByShare(new Dictionary<string, int> { ["a"] = 2, ["b"] = 1 }, 100);
        Assert.Equal(67, shares["a"]);
        Assert.Equal(33, shares["b"]);
    }

    [Fact]
    public void NoDamageNoShare()
    {
        // Zero and negative damage earn no entry, so "a" takes all 10. A split comes back empty
        // when nobody did damage or the amount is 0.
        var shares = LootRules.SplitByShare(new Dictionary<string, int> { ["a"] = 5, ["b"] = 0, ["c"] = -3 }, 10);
        Assert.Equal(new[] { "a" }, shares.Keys);
        Assert.Equal(10, shares["a"]);
        Assert.Empty(LootRules.SplitByShare(new Dictionary<string, int> { ["a"] = 0 }, 10));
        Assert.Empty(LootRules.SplitByShare(new Dictionary<string, int> { ["a"] = 4 }, 0));
    }

    [Theory]
    [InlineData(ItemKind.Potion, 0, LootGear.Rare, false)]
    [InlineData(ItemKind.Material, 0, LootGear.None, true)]
    [InlineData(ItemKind.Pet, 0, LootGear.None, true)]
    [InlineData(ItemKind.Weapon, 0, LootGear.Magic, false)]
    [InlineData(ItemKind.Ring, 1, LootGear.Magic, true)]
    [InlineData(ItemKind.Armor, 5, LootGear.None, false)]
    public void FilterSortsByKindAndRarity(ItemKind kind, int rarity, LootGear gear, bool expected)
    {
        // With these two flags, the rows expect potions refused, materials and pets allowed, and
        // armour of rarity 5 refused when gear is None. A ring of rarity 1 passes the Magic
        // threshold, but a weapon of rarity 0 does not.
        Assert.Equal(expected, new LootFilter(false, true, gear).Allows(kind, rarity));
    }

    [Fact]
    public void FilterPacksIntoOneByte()
    {
        var filter = new LootFilter(true, false, LootGear.Rare);
        // The packed form of these settings is 13, and Unpack rebuilds an equal filter from it.
        Assert.Equal(13, filter.Pack());
        Assert.Equal(filter, LootFilter.Unpack(filter.Pack()));
        Assert.True(LootFilter.All.Allows(ItemKind.Weapon, 0));
    }
}

public class CoreInventoryTests
{
    /// <summary>
    /// Recreated for every test, because xUnit builds a new class instance per test method.
    /// </summary>
    readonly Inventory _inv = new Inventory(new TestCatalog());

    [Fact]
    public void StackablesFillMatchingStacksThenEmptySlots()
    {
        // 50 ore at 20 per stack fills slots 0 and 1 and puts 10 in slot 2. Adding 15 more tops
        // slot 2 up to 20 and leaves 5 in slot 3, so 24 of the 28 bag slots (0 to 27) stay free.
        Assert.Equal(0, _inv.TryAdd(TestCatalog.Ore, 50));
        Assert.Equal(new[] { 20, 20, 10 }, _inv.NonEmpty().Select(e => e.stack.Count));
        Assert.Equal(0, _inv.TryAdd(TestCatalog.Ore, 15));
        Assert.Equal((20, 5), (_inv.Get(2).Count, _inv.Get(3).Count));
        Assert.Equal(24, _inv.FreeBagSlots);
        Assert.Equal(0, _inv.FindInBag(TestCatalog.Ore));
        Assert.Equal(-1, _inv.FindInBag(TestCatalog.Ring));
    }

    [Theory]
    [InlineData(99, 5)]
    [InlineData(TestCatalog.Ore, 0)]
    public void UnknownItemsAndEmptyCountsAreNotAdded(int itemId, int count)
    {
        // An unknown id hands the whole count back unplaced, and a count of 0 places nothing;
        // CanAdd refuses both.
        Assert.Equal(count, _inv.TryAdd(itemId, count));
        Assert.False(_inv.CanAdd(itemId, count));
        Assert.Empty(_inv.NonEmpty());
    }

    [Fact]
    public void PlusPiecesNeverMergeAndFullBagReturnsTheRest()
    {
        // Three ore at +2 become three single pieces in slots 0 to 2, and a plain ore does not
        // join them (slot 3). 23 daggers then fill slots 4 to 26, and one mace takes slot 27, so 2
        // come back. Of 38 ore only 19 fit, into the plain stack of 1 in slot 3, so 19 come back.
        Assert.Equal(0, _inv.TryAdd(new ItemStack(TestCatalog.Ore, 3, 2)));
        Assert.Equal(0, _inv.TryAdd(TestCatalog.Ore, 1));
        Assert.Equal(new[] { (1, 2), (1, 2), (1, 2), (1, 0) }, _inv.NonEmpty().Select(e => (e.stack.Count, e.stack.Plus)));
        Assert.Equal(0, _inv.TryAdd(TestCatalog.Dagger, 23));
        Assert.Equal(2, _inv.TryAdd(new ItemStack(TestCatalog.Mace, 3, 1)));
        Assert.Equal(19, _inv.TryAdd(TestCatalog.Ore, 38));
    }

    [Fact]
    public void CanAddCountsEmptySlotsAndRoomInMatchingStacks()
    {
        // Daggers fill slots 0 to 25, and the ore takes slot 26, leaving slot 27 empty. Room is 5
        // in the ore stack plus 20 in the empty slot, so 25 fits and 26 does not.
        _inv.TryAdd(TestCatalog.Dagger, 26);
        _inv.TryAdd(TestCatalog.Ore, 15);
        Assert.True(_inv.CanAdd(TestCatalog.Ore, 25));
        Assert.False(_inv.CanAdd(TestCatalog.Ore, 26));
    }

    [Fact]
    public void InvalidSlotsReadEmptyAndIgnoreWrites()
    {
        // Slot 50 is outside every slot range, so the write is dropped; writing a count of 0
        // leaves slot 0 empty.
        _inv.Set(50, new ItemStack(TestCatalog.Ore, 1));
        _inv.Set(0, new ItemStack(TestCatalog.Ore, 0));
        Assert.True(_inv.Get(50).IsEmpty);
        Assert.Empty(_inv.NonEmpty());
        _inv.Set(Inventory.StorageStart, new ItemStack(TestCatalog.Ore, 1));
        Assert.Equal(Inventory.StorageStart + 1, _inv.FirstFreeStorageSlot());
        // Clear empties storage too, so the first free storage slot goes back to StorageStart.
        _inv.Clear();
        Assert.Equal(Inventory.StorageStart, _inv.FirstFreeStorageSlot());
    }

    [Fact]
    public void MoveMergesUpToTheStackSize()
    {
        // 18 + 5 would pass the stack size, so the target stops at 20 and the source keeps 3. A
        // second move onto the full stack is refused. A +1 piece cannot merge with plain ore, so
        // moving it onto slot 1 swaps the two slots.
        _inv.Set(0, new ItemStack(TestCatalog.Ore, 18));
        _inv.Set(1, new ItemStack(TestCatalog.Ore, 5));
        Assert.True(_inv.Move(1, 0));
        Assert.Equal((20, 3), (_inv.Get(0).Count, _inv.Get(1).Count));
        Assert.False(_inv.Move(1, 0));
        _inv.Set(2, new ItemStack(TestCatalog.Ore, 1, 1));
        Assert.True(_inv.Move(2, 1));
        Assert.Equal((1, 3), (_inv.Get(1).Plus, _inv.Get(2).Count));
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(0, 28)]
    [InlineData(-1, 1)]
    [InlineData(5, 1)]                                          // empty source
    [InlineData(0, Inventory.HelmetSlot)]                       // ore is no helmet
    [InlineData(1, Inventory.OffhandSlot)]                      // two-handed never in the offhand
    [InlineData(2, Inventory.OffhandSlot)]                      // mace cannot be held in the offhand
    [InlineData(Inventory.WeaponSlot, 3)]                       // the ring would land in the weapon slot
    public void MoveRefusals(int from, int to)
    {
        // Each row breaks one rule against this layout. The first three rows move a slot onto
        // itself, move to slot 28 just past the bag, and move from a negative slot.
        _inv.Set(0, new ItemStack(TestCatalog.Ore, 1));
        _inv.Set(1, new ItemStack(TestCatalog.Greatsword));
        _inv.Set(2, new ItemStack(TestCatalog.Mace));
        _inv.Set(3, new ItemStack(TestCatalog.Ring));
        _inv.Set(Inventory.WeaponSlot, new ItemStack(TestCatalog.Dagger));
        Assert.False(_inv.Move(from, to));
    }

    [Fact]
    public void OffhandTakesOffhandWeaponsButNotBesideATwoHander()
    {
        _inv.Set(0, new ItemStack(TestCatalog.Dagger));
        // A dagger may go to the offhand, but with a greatsword in the weapon slot the same move
        // is refused.
        Assert.True(_inv.Move(0, Inventory.OffhandSlot));
        _inv.Set(Inventory.OffhandSlot, ItemStack.Empty);
        _inv.Set(Inventory.WeaponSlot, new ItemStack(TestCatalog.Greatsword));
        _inv.Set(0, new ItemStack(TestCatalog.Dagger));
        Assert.False(_inv.Move(0, Inventory.OffhandSlot));
    }

    [Fact]
    public void EquipPicksTheSlotAndFreeRingSide()
    {
        // The helmet lands in slot 0 and the rings in slots 1 to 3, since rings stack to 1.
        // Equipping slots 1 and 2 fills both ring sides.
        _inv.TryAdd(TestCatalog.Helmet, 1);
        _inv.TryAdd(TestCatalog.Ring, 3);
        Assert.True(_inv.Equip(0));
        Assert.True(_inv.Equip(1));
        Assert.True(_inv.Equip(2));
        Assert.True(_inv.Equip(3));
        Assert.Equal(TestCatalog.Helmet, _inv.Get(Inventory.HelmetSlot).ItemId);
        Assert.False(_inv.Get(Inventory.RingRightSlot).IsEmpty);
        Assert.Equal(TestCatalog.Ring, _inv.Get(3).ItemId); // third ring swapped the left one out
    }

    [Fact]
    public void TwoHanderAndShieldPushEachOtherBackToTheBag()
    {
        _inv.TryAdd(TestCatalog.Shield, 1);
        _inv.TryAdd(TestCatalog.Greatsword, 1);
        // Equipping the greatsword clears the offhand and puts the shield into bag slot 0, which
        // the greatsword just left. Equipping the shield then pushes the greatsword out of the
        // weapon slot in turn.
        Assert.True(_inv.Equip(0));
        Assert.True(_inv.Equip(1));
        Assert.Equal(TestCatalog.Greatsword, _inv.Get(Inventory.WeaponSlot).ItemId);
        Assert.True(_inv.Get(Inventory.OffhandSlot).IsEmpty);
        Assert.Equal(TestCatalog.Shield, _inv.Get(0).ItemId);
        Assert.True(_inv.Equip(0));
        Assert.Equal(TestCatalog.Shield, _inv.Get(Inventory.OffhandSlot).ItemId);
        Assert.True(_inv.Get(Inventory.WeaponSlot).IsEmpty);
    }

    [Fact]
    public void EquipRefusals()
    {
        _inv.Set(Inventory.OffhandSlot, new ItemStack(TestCatalog.Shield));
        _inv.TryAdd(TestCatalog.Greatsword, 1);
        _inv.TryAdd(TestCatalog.Ore, 1);
        // The 26 daggers fill bag slots 2 to 27, leaving no empty bag slot.
        _inv.TryAdd(TestCatalog.Dagger, 26);
        Assert.False(_inv.Equip(0));  // no other bag slot for the shield
        Assert.False(_inv.Equip(1));  // ore is not equipment
        // Equip only works on bag slots, and a refused Equip leaves the offhand shield where it
        // was.
        Assert.False(_inv.Equip(Inventory.OffhandSlot));
        Assert.Equal(TestCatalog.Shield, _inv.Get(Inventory.OffhandSlot).ItemId);
    }

    [Fact]
    public void RemoveTakesAtMostWhatIsThere()
    {
        _inv.Set(0, new ItemStack(TestCatalog.Ore, 4));
        // Removing 0 returns an empty stack. Asking for 10 from 4 returns the 4 there and empties
        // the slot.
        Assert.True(_inv.RemoveAt(0, 0).IsEmpty);
        Assert.Equal(4, _inv.RemoveAt(0, 10).Count);
        Assert.True(_inv.Get(0).IsEmpty);
    }

    [Fact]
    public void SlotRangesAndEquipKinds()
    {
        // Bag slots run 0 to 27 and storage ends at 239; bag slot 0 gives Material, the answer for
        // a slot that is not equipment.
        Assert.True(Inventory.IsBagSlot(27) && !Inventory.IsBagSlot(28));
        Assert.True(Inventory.IsEquipSlot(Inventory.BeltSlot) && !Inventory.IsEquipSlot(112));
        Assert.True(Inventory.IsStorageSlot(239) && !Inventory.IsStorageSlot(240));
        Assert.Equal(ItemKind.Shield, Inventory.EquipKindFor(Inventory.OffhandSlot));
        Assert.Equal(ItemKind.Earring, Inventory.EquipKindFor(Inventory.EarringRightSlot));
        Assert.Equal(ItemKind.Material, Inventory.EquipKindFor(0));
    }
}

public class CoreUpgradeShopTests
{
    [Theory]
    [InlineData(-1, false, 0f)]
    [InlineData(9, true, 0.05f)]
    [InlineData(10, false, 0f)]
    public void UpgradeStopsAtMaxPlus(int plus, bool can, float chance)
    {
        // Only plus values from 0 to 9 can be upgraded; +9 succeeds at 0.05, and -1 or 10 give
        // chance 0.
        Assert.Equal(can, UpgradeRules.CanUpgrade(plus));
        Assert.Equal(chance, UpgradeRules.SuccessChance(plus), 4);
    }

    [Fact]
    public void RiskCostAndBonus()
    {
        // +2 neither burns on failure nor needs a crystal, while +3 does both. A base or plus of 0
        // gives no stat bonus.
        Assert.False(UpgradeRules.BurnsOnFailure(2) || UpgradeRules.NeedsCrystal(2));
        Assert.True(UpgradeRules.BurnsOnFailure(3) && UpgradeRules.NeedsCrystal(3));
        Assert.Equal(750, UpgradeRules.GoldCost(2, 100));
        Assert.Equal(52, UpgradeRules.GoldCost(0, 0));
        Assert.Equal(3, UpgradeRules.StatBonus(5, 3));
        Assert.Equal(30, UpgradeRules.StatBonus(100, 3));
        Assert.Equal(2, UpgradeRules.StatBonus(15, 1));
        Assert.Equal(0, UpgradeRules.StatBonus(0, 3));
        Assert.Equal(0, UpgradeRules.StatBonus(10, 0));
    }

    [Fact]
    public void RollSucceedsBelowTheChance()
    {
        // At +0 a draw of 0.99 still succeeds, at +1 a draw of 0.9 fails, and at +10 even 0 fails
        // because the chance is 0.
        Assert.True(UpgradeRules.Roll(0, new FixedRandom(0.99)));
        Assert.False(UpgradeRules.Roll(1, new FixedRandom(0.9)));
        Assert.False(UpgradeRules.Roll(10, new FixedRandom(0)));
    }

    [Theory]
    [InlineData(100L, 10, 0, ShopResult.InvalidCount)]
    [InlineData(0L, -1, 1, ShopResult.InvalidCount)]
    [InlineData(99L, 10, 10, ShopResult.NotEnoughGold)]
    [InlineData(1L, int.MaxValue, 2, ShopResult.NotEnoughGold)] // no int overflow
    [InlineData(100L, 10, 10, ShopResult.Ok)]
    public void BuyChecksCountAndPriceBeforeGold(long gold, int price, int count, ShopResult expected)
    {
        // A count of 0 or a negative price is invalid even with enough gold. int.MaxValue × 2
        // would wrap to -2 in 32-bit arithmetic and pass the gold check, so the row expects
        // NotEnoughGold.
        Assert.Equal(expected, ShopRules.CheckBuy(gold, price, count));
    }

    [Fact]
    public void SellPricePerPiece()
    {
        // 7 per piece × 3 pieces = 21; selling 0 pieces is worth 0.
        Assert.Equal(21, ShopRules.SellPrice(7, 3));
        Assert.Equal(0, ShopRules.SellPrice(7, 0));
    }
}
