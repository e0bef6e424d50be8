/*
 * Checks the shared rule tables without a world: which weapons each class may use, class attacks,
 * primary stats and starter weapons, nation names and crests, clan levels and limits, and packed
 * appearance. Each test calls the static rules directly and compares the results with fixed
 * values.
 */
using System.Linq;
using Valberex.Shared;
using Xunit;

namespace Valberex.Tests;

/// <summary>
/// An undefined weapon value such as 99 is refused rather than throwing. A mage with no weapon is
/// allowed.
/// </summary>
public class SharedClassTests
{
    [Theory]
    [InlineData(CharacterClass.Mage, WeaponType.None, true)]
    [InlineData(CharacterClass.Warrior, WeaponType.Axe, true)]
    [InlineData(CharacterClass.Rogue, WeaponType.Sword, false)]
    [InlineData(CharacterClass.Priest, WeaponType.Shield, true)]
    [InlineData(CharacterClass.Mage, WeaponType.Shield, false)]
    [InlineData(CharacterClass.Rogue, WeaponType.Bow, true)]
    [InlineData(CharacterClass.Priest, WeaponType.Spellbook, true)]
    [InlineData(CharacterClass.Warrior, (WeaponType)99, false)]
    public void WeaponsBelongToClasses(CharacterClass cls, WeaponType type, bool expected)
    {
        Assert.Equal(expected, ClassRules.CanUse(cls, type));
    }

    /// <summary>
    /// UsableTypes never lists None, even for the mage, who may go unarmed. Every type it does list
    /// passes CanUse, and the mage's list is the staff alone.
    /// </summary>
    [Fact]
    public void UsableTypesListTheArmedOptionsCanUseAllows()
    {
        foreach (var cls in new[] { CharacterClass.Warrior, CharacterClass.Rogue, CharacterClass.Mage, CharacterClass.Priest })
        {
            var types = ClassRules.UsableTypes(cls);
            Assert.DoesNotContain(WeaponType.None, types);
            Assert.All(types, t => Assert.True(ClassRules.CanUse(cls, t)));
        }
        Assert.Equal(new[] { WeaponType.Staff }, ClassRules.UsableTypes(CharacterClass.Mage));
    }

    /// <summary>
    /// A bow makes the rogue ranged and a dagger does not. The mage's attack ignores the weapon
    /// passed in, so Attack(Mage, Bow) equals Attack(Mage). The priest deals 7 to 12 at range, and
    /// the warrior reaches 2.4.
    /// </summary>
    [Fact]
    public void ABowMakesTheRogueRanged()
    {
        Assert.True(ClassRules.Attack(CharacterClass.Rogue, WeaponType.Bow).Ranged);
        Assert.False(ClassRules.Attack(CharacterClass.Rogue, WeaponType.Dagger).Ranged);
        Assert.Equal(ClassRules.Attack(CharacterClass.Mage), ClassRules.Attack(CharacterClass.Mage, WeaponType.Bow));
        var priest = ClassRules.Attack(CharacterClass.Priest);
        Assert.Equal((7, 12, true), (priest.MinDamage, priest.MaxDamage, priest.Ranged));
        Assert.Equal(2.4f, ClassRules.Attack(CharacterClass.Warrior).Range);
    }

    /// <summary>
    /// The priest shares the warrior's Strength. Starter weapon ids follow the class order Warrior,
    /// Rogue, Mage, Priest: 20, 33, 34, 26.
    /// </summary>
    [Fact]
    public void PrimaryStatAndStarterWeapon()
    {
        Assert.Equal(StatKind.Strength, ClassRules.PrimaryStat(CharacterClass.Warrior));
        Assert.Equal(StatKind.Dexterity, ClassRules.PrimaryStat(CharacterClass.Rogue));
        Assert.Equal(StatKind.Intelligence, ClassRules.PrimaryStat(CharacterClass.Mage));
        Assert.Equal(StatKind.Strength, ClassRules.PrimaryStat(CharacterClass.Priest));
        Assert.Equal(new[] { 20, 33, 34, 26 }, new[] { CharacterClass.Warrior, CharacterClass.Rogue, CharacterClass.Mage, CharacterClass.Priest }.Select(ClassRules.StarterWeaponId));
    }
}

/// <summary>
/// Nation.None falls back to the Ardeval name and crest. Only Alliance B's motto differs from
/// Alliance A's, so None shares Alliance A's motto.
/// </summary>
public class SharedNationClanTests
{
    [Theory]
    [InlineData(Nation.AllianceB, "Karvhal", "Crests/karvhal")]
    [InlineData(Nation.None, "Ardeval", "Crests/ardeval")]
    public void NationNameAndCrest(Nation nation, string name, string crest)
    {
        Assert.Equal(name, NationInfo.Name(nation));
        Assert.Equal(crest, NationInfo.Crest(nation));
        Assert.Equal(nation == Nation.AllianceB, NationInfo.Motto(nation) != NationInfo.Motto(Nation.AllianceA));
    }

    /// <summary>
    /// Negative points still give level 1. Exactly 5,000 and exactly 150,000 reach levels 2 and 5,
    /// so a threshold counts once it is met.
    /// </summary>
    [Theory]
    [InlineData(-5L, 1)]
    [InlineData(5_000L, 2)]
    [InlineData(150_000L, 5)]
    public void ClanLevelFromPoints(long points, int level)
    {
        Assert.Equal(level, ClanRules.Level(points));
    }

    /// <summary>
    /// The 0.12 experience bonus at level 9 is compared to four decimal places. The 5,000 and
    /// 150,000 thresholds match the level test above, and 0 at MaxLevel means there is no next
    /// level.
    /// </summary>
    [Fact]
    public void ClanBonusMembersAndThresholds()
    {
        Assert.Equal(0f, ClanRules.ExpBonus(1));
        Assert.Equal(0.12f, ClanRules.ExpBonus(9), 4);
        Assert.Equal(10, ClanRules.MaxMembers(0));
        Assert.Equal(30, ClanRules.MaxMembers(7));
        Assert.Equal(new long[] { 0, 1, 10 }, new long[] { 0, 5, 105 }.Select(ClanRules.PointsForExp));
        Assert.Equal(5_000, ClanRules.NextLevelPoints(1));
        Assert.Equal(150_000, ClanRules.NextLevelPoints(4));
        Assert.Equal(0, ClanRules.NextLevelPoints(ClanRules.MaxLevel));
    }
}

public class SharedAppearanceTests
{
    [Fact]
    public void PackAndUnpackAreInverse()
    {
        // Every packed value from 0 up to Count - 1 must survive Unpack followed by Pack
        // unchanged.
        Assert.Equal(237, new Appearance(1, 0, 2, 3, 4).Pack());
        for (int packed = 0; packed < Appearance.Count; packed++)
            Assert.Equal(packed, Appearance.Unpack(packed).Pack());
    }

    [Theory]
    [InlineData(-1)]
    [InlineData(Appearance.Count)]
    public void OutOfRangeUnpacksToTheDefaultLook(int packed)
    {
        // Both ends outside the valid range unpack to the look that packs to 0.
        Assert.False(Appearance.IsValid(packed));
        Assert.Equal(0, Appearance.Unpack(packed).Pack());
    }

    [Theory]
    [InlineData(0, 1, 0)]   // skin 1 wraps to 0
    [InlineData(1, -1, 1)]  // head 0 wraps back to 1
    [InlineData(4, -1, 3)]  // hair colour 4 steps to 3
    [InlineData(9, 1, 0)]   // any other part is hair colour: 4 wraps to 0
    public void StepWrapsEachPart(int part, int delta, int expected)
    {
        var look = new Appearance(1, 0, 2, 3, 4).Step(part, delta);
        // Any part index other than 0 or 1 reads HairColor, matching how Step treats it. The
        // stepped look must still pack to a valid value.
        int value = part switch { 0 => look.Skin, 1 => look.Head, _ => look.HairColor };
        Assert.Equal(expected, value);
        Assert.True(Appearance.IsValid(look.Pack()));
    }
}
