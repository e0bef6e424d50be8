/*
 * Checks level and experience growth, stat effects, reward scaling by level gap, skill ranks, cast
 * checks, area targeting and cooldowns, the weapon tree and mastery book, and the quest log.
 * Positions use UnityEngine's Vector3, and each test calls the static rules directly or uses a
 * fresh stateful object.
 */
using System.Linq;
using UnityEngine;
using Valberex.Core;
using Xunit;

namespace Valberex.Tests;

public class CoreLevelTests
{
    [Fact]
    public void ExpCanPassSeveralLevelsAndKeepsTheRest()
    {
        long gain = LevelRules.ExpToNext(1) + LevelRules.ExpToNext(2) + 3;
        // The tuple is level, leftover exp and levels gained: the gain covers levels 1 and 2 with
        // 3 over, so it ends at level 3 with 3 exp after 2 level-ups.
        Assert.Equal((3, 3L, 2), LevelRules.AddExp(1, 0, gain));
    }

    [Fact]
    public void NegativeExpIsIgnoredAndMaxLevelDropsTheRest()
    {
        // A negative gain changes nothing. From 59 a huge gain stops at MaxLevel 60 with 0 exp and
        // 1 level gained, and ExpToNext is 0 at the cap.
        Assert.Equal((5, 10L, 0), LevelRules.AddExp(5, 10, -50));
        Assert.Equal((60, 0L, 1), LevelRules.AddExp(59, 0, 10_000_000));
        Assert.Equal(0, LevelRules.ExpToNext(LevelRules.MaxLevel));
    }

    [Fact]
    public void HealthManaAndDamageGrowPerLevel()
    {
        Assert.Equal(260, LevelRules.MaxHealth(3, 10));
        Assert.Equal(8, LevelRules.DamageBonus(5));
        Assert.Equal(120, LevelRules.MaxMana(3));
        // Level 0 gives exactly BaseMana, so no per-level mana is added below level 1.
        Assert.Equal(LevelRules.BaseMana, LevelRules.MaxMana(0));
    }

    [Fact]
    public void StatsFeedDamageHealthDefenseManaAndSkillPower()
    {
        Assert.Equal(5, StatEffects.Damage(5));
        Assert.Equal(30, StatEffects.Health(3));
        Assert.Equal(3, StatEffects.Defense(7));
        Assert.Equal(16, StatEffects.Mana(2));
        Assert.Equal(1.2f, StatEffects.SkillPower(10), 4);
    }
}

public class CoreRewardRateTests
{
    [Theory]
    [InlineData(20, 15, 1f)]   // gap of 5 still full
    [InlineData(20, 13, 0.7f)]
    [InlineData(20, 10, 0.1f)] // floor from a gap of 10
    public void ExpShrinksWithTheLevelGap(int player, int monster, float expected)
    {
        // With the default rates a gap of 5 keeps full exp, a gap of 7 gives 0.7, and a gap of 10
        // hits the 0.1 floor.
        Assert.Equal(expected, RewardRates.Default.ExpScale(player, monster), 4);
    }

    [Fact]
    public void SteepSlopeStillStopsAtTheFloor()
    {
        var rates = new RewardRates { GapPerLevel = 0.5f };
        // A slope of 0.5 per level over a gap of 9 would fall far below zero; the result still
        // stops at the 0.1 floor.
        Assert.Equal(0.1f, rates.ExpScale(20, 11), 4);
    }

    [Fact]
    public void SanitizedClampsAndRestoresDefaults()
    {
        // NaN Exp goes back to 1, Gold 50 is capped at 20, and Drop -1 is raised to 0.
        // GapFloorFrom 3, below GapFull 5, becomes 6, and an infinite GapFloor goes back to 0.1;
        // GapFull 70 is capped at 60.
        var rates = new RewardRates { Exp = float.NaN, Gold = 50f, Drop = -1f, GapFull = 5, GapFloorFrom = 3, GapFloor = float.PositiveInfinity }.Sanitized();
        Assert.Equal(1f, rates.Exp);
        Assert.Equal(20f, rates.Gold);
        Assert.Equal(0f, rates.Drop);
        Assert.Equal(6, rates.GapFloorFrom);
        Assert.Equal(0.1f, rates.GapFloor);
        Assert.Equal(60, new RewardRates { GapFull = 70 }.Sanitized().GapFull);
    }
}

public class CoreSkillTests
{
    [Fact]
    public void RankPointsPowerAndManaFollowTheRank()
    {
        // Points never go negative: at level 2 with 5 ranks spent, 0 are left. Rank 3 gives 1.3
        // power and 1.2 mana cost, and rank 0 keeps power at 1.
        Assert.Equal(1, SkillRankRules.AvailablePoints(5, new[] { 3, 2 }));
        Assert.Equal(0, SkillRankRules.AvailablePoints(2, new[] { 5 }));
        Assert.Equal(1.3f, SkillRankRules.Power(3), 4);
        Assert.Equal(1f, SkillRankRules.Power(0), 4);
        Assert.Equal(1.2f, SkillRankRules.ManaCost(3), 4);
    }

    [Theory]
    [InlineData(10, 5, 2, 1, true)]
    [InlineData(10, 5, 2, 0, false)] // no free point
    [InlineData(4, 5, 2, 1, false)]  // level too low
    [InlineData(10, 5, 5, 1, false)] // max rank
    public void UpgradeNeedsPointLevelAndRoom(int level, int required, int rank, int available, bool expected)
    {
        // The first row meets every condition; each later row breaks exactly one.
        Assert.Equal(expected, SkillRankRules.CanUpgrade(level, required, rank, available));
    }

    [Theory]
    [InlineData(1, 5, 0, 50, false, 99f, 1f, true, false, CastResult.TooLowLevel)]
    [InlineData(5, 5, 0, 50, false, 99f, 1f, true, false, CastResult.OnCooldown)]
    [InlineData(5, 5, 0, 50, true, 99f, 1f, true, false, CastResult.NotEnoughMana)]
    [InlineData(5, 5, 50, 50, true, 99f, 1f, true, false, CastResult.NoTarget)]
    [InlineData(5, 5, 50, 50, true, 99f, 1f, true, true, CastResult.OutOfRange)]
    [InlineData(5, 5, 50, 50, true, 1f, 1f, true, true, CastResult.Ok)]
    [InlineData(5, 5, 50, 50, true, 99f, 1f, false, false, CastResult.Ok)] // untargeted ignores range
    public void CastReportsTheFirstFailingReason(int level, int required, int mana, int cost, bool ready,
        float distance, float range, bool needsTarget, bool hasTarget, CastResult expected)
    {
        var request = new CastRequest(level, required, mana, cost, ready, distance, range, needsTarget, hasTarget);
        // The rows are ordered so that each one passes one more check than the last: level,
        // cooldown (ready), mana, target, then range. Check reports the first check that fails.
        Assert.Equal(expected, SkillRules.Check(request));
    }

    [Fact]
    public void ScaleRoundsBothEnds()
    {
        // 10 × 1.3 and 20 × 1.3 carry float error, so both results are rounded to 13 and 26.
        Assert.Equal((13, 26), SkillRules.Scale(10, 20, 1.3f));
    }

    [Fact]
    public void AreaTargetsAreLivingNearestFirstWithSmallerIdOnTies()
    {
        // Ids 5 and 3 are both 2 away, dead id 1 is skipped, id 7 at 10 is outside the radius, and
        // id 9 at exactly 5 is inside. The tie at 2 puts the smaller id 3 first, and a limit of 2
        // cuts off id 9.
        var candidates = new[]
        {
            new TargetCandidate(5, new Vector3(2, 0, 0), true),
            new TargetCandidate(3, new Vector3(0, 0, 2), true),
            new TargetCandidate(1, new Vector3(1, 0, 0), false),
            new TargetCandidate(7, new Vector3(10, 0, 0), true),
            new TargetCandidate(9, new Vector3(0, 0, 5), true),
        };
        Assert.Equal(new[] { 3, 5, 9 }, SkillRules.InRadius(Vector3.zero, candidates, 5f, 10));
        Assert.Equal(new[] { 3, 5 }, SkillRules.InRadius(Vector3.zero, candidates, 5f, 2));
    }

    [Fact]
    public void CooldownIsReadyExactlyAtItsEnd()
    {
        var cooldowns = new SkillCooldowns();
        // A skill never started is ready and has 0 remaining. Starting at time 10 for 5 s makes it
        // ready at 15, with 3 s remaining at 12.
        Assert.True(cooldowns.IsReady(1, 0));
        cooldowns.Start(1, 10, 5f);
        Assert.False(cooldowns.IsReady(1, 14.9));
        Assert.Equal(3, cooldowns.Remaining(1, 12), 6);
        Assert.True(cooldowns.IsReady(1, 15));
        Assert.Equal(0, cooldowns.Remaining(1, 20));
        Assert.Equal(0, cooldowns.Remaining(2, 20));
    }
}

public class CoreWeaponTreeTests
{
    [Fact]
    public void MasteryExpRaisesSeveralLevelsUpToTheCharacterLevel()
    {
        int mastery = 1;
        long exp = 0;
        long gain = WeaponTreeRules.MasteryExpToNext(1) + WeaponTreeRules.MasteryExpToNext(2) + 5;
        // The gain covers mastery levels 1 and 2 with 5 over, so it returns 2 levels and leaves
        // mastery 3 with 5 exp.
        Assert.Equal(2, WeaponTreeRules.AddMasteryExp(ref mastery, ref exp, gain, 60));
        Assert.Equal((3, 5L), (mastery, exp));

        mastery = 1; exp = 0;
        // A character level of 2 caps mastery at 2; the exp stops at the full threshold for level
        // 2 instead of being lost.
        Assert.Equal(1, WeaponTreeRules.AddMasteryExp(ref mastery, ref exp, 1_000_000, 2));
        Assert.Equal((2, WeaponTreeRules.MasteryExpToNext(2)), (mastery, exp));
        Assert.Equal(0, WeaponTreeRules.AddMasteryExp(ref mastery, ref exp, -5, 60));
        Assert.Equal(0, WeaponTreeRules.MasteryExpToNext(60));
    }

    [Theory]
    [InlineData(20, 25, 410)]
    [InlineData(20, 27, 262)]
    [InlineData(20, 30, 0)]
    public void KillExpFallsOffPastFiveLevels(int monster, int character, int expected)
    {
        // At monster level 20, a character 5 levels above gets 410, 7 above gets 262, and 10 above
        // gets nothing.
        Assert.Equal(expected, WeaponTreeRules.KillWeaponExp(monster, character));
    }

    [Fact]
    public void WeaponExpFillsToTheTierCap()
    {
        // Tier 0 holds 2000 exp, so 1900 + 500 stops at 2000. Negative inputs give 0, and MaxTier
        // never counts as full.
        Assert.Equal(600000, WeaponTreeRules.WeaponExpToFull(9));
        Assert.Equal(2000, WeaponTreeRules.AddWeaponExp(1900, 500, 0));
        Assert.Equal(0, WeaponTreeRules.AddWeaponExp(-5, -3, 0));
        Assert.True(WeaponTreeRules.IsFull(2000, 0));
        Assert.False(WeaponTreeRules.IsFull(1999, 0));
        Assert.False(WeaponTreeRules.IsFull(int.MaxValue, WeaponTreeRules.MaxTier));
    }

    [Theory]
    [InlineData(1, 2, 0.47f)]
    [InlineData(1, 99, 0.60f)]
    [InlineData(5, 0, 0f)]
    [InlineData(-1, 0, 0f)]
    public void EvolveChanceClimbsWithFailures(int tier, int failures, float expected)
    {
        // At tier 1, two failures raise the chance to 0.47 and many failures stop at 0.60; tiers 5
        // and -1 have no chance.
        Assert.Equal(expected, WeaponTreeRules.EvolveChance(tier, failures), 4);
    }

    [Theory]
    [InlineData(1, 12000, 20, true)]
    [InlineData(1, 12000, 19, false)]
    [InlineData(1, 11999, 20, false)]
    public void EvolveNeedsFullExpAndNextTierMastery(int tier, int exp, int mastery, bool expected)
    {
        // Tier 1 needs 12000 exp and mastery 20, the MasteryForTier value for tier 2.
        Assert.Equal(expected, WeaponTreeRules.CanEvolve(tier, exp, mastery));
    }

    [Theory]
    [InlineData(20, 10, 30, 4)]   // 20+20 = 40: +3 gives 39, +4 gives 42
    [InlineData(10, 0, 14, 0)]    // the new base alone beats the old item
    [InlineData(100, 10, 10, 10)] // nothing beats it: the top plus
    public void CarryPlusIsTheSmallestPlusThatBeatsTheOldItem(int oldBase, int oldPlus, int newBase, int expected)
    {
        Assert.Equal(expected, WeaponTreeRules.CarryPlus(oldBase, oldPlus, newBase));
    }

    [Fact]
    public void LossDamageAndResourceScale()
    {
        Assert.Equal(2, WeaponTreeRules.MaterialLoss(3));
        Assert.Equal(0, WeaponTreeRules.MaterialLoss(0));
        Assert.Equal(20, WeaponTreeRules.MasteryForTier(2));
        Assert.Equal(1.1f, WeaponTreeRules.MasteryDamage(10), 4);
        Assert.Equal(2f, WeaponTreeRules.LevelResource(51), 4);
    }

    [Fact]
    public void MasteryBookAddsAndPacksBranches()
    {
        var book = new MasteryBook();
        // A new branch starts at level 0, so one more than ToNext(0) gives 1 level and 1 exp. An
        // empty name or a zero gain adds nothing.
        Assert.Equal(1, book.Add("kilic", WeaponTreeRules.MasteryExpToNext(0) + 1, 60));
        Assert.Equal(0, book.Add("", 100, 60));
        Assert.Equal(0, book.Add("yay", 0, 60));
        // Level 99 and exp -5 are stored as 60 and 0, and Pack then Load carries both branches
        // over unchanged.
        book.Set("yay", 99, -5);
        var copy = new MasteryBook();
        copy.Load(book.Pack());
        Assert.Equal((1, 1L), (copy.Level("kilic"), copy.Exp("kilic")));
        Assert.Equal((60, 0L), (copy.Level("yay"), copy.Exp("yay")));
    }

    [Fact]
    public void MasteryBookLoadSkipsBadRecordsAndKeepsTheLastDuplicate()
    {
        var book = new MasteryBook();
        book.Set("old", 3, 3);
        // Load drops the existing "old" entry. It skips a record without fields, a non-number
        // level and an empty name, and the second "a" record overwrites the first.
        book.Load("a:1:2;bad;b:x:3;:1:1;a:5:6");
        Assert.Equal(new[] { "a" }, book.Branches.ToArray());
        Assert.Equal((5, 6L), (book.Level("a"), book.Exp("a")));
    }
}

public class CoreQuestTests
{
    /// <summary>
    /// Wolves need level 5 and 2 kills of target 40; Bears need level 1 and 1 kill of target 41.
    /// </summary>
    static readonly QuestSpec Wolves = new QuestSpec(1, 5, 40, 2);
    static readonly QuestSpec Bears = new QuestSpec(2, 1, 41, 1);

    [Fact]
    public void QuestRunsFromAcceptToTurnIn()
    {
        var log = new QuestLog();
        Assert.False(log.TryAccept(Wolves, 4));
        Assert.True(log.TryAccept(Wolves, 5));
        Assert.False(log.TryAccept(Wolves, 5));
        Assert.False(log.TryTurnIn(Wolves));
        // OnKill returns the ids of the quests that advanced, so the Bears spec is ignored while
        // it is not accepted.
        Assert.Equal(new[] { 1 }, log.OnKill(40, new[] { Wolves, Bears }));
        Assert.Equal(QuestState.Active, log.StateOf(1));
        log.OnKill(40, new[] { Wolves });
        Assert.Equal(QuestState.Completed, log.StateOf(1));
        // A completed quest takes no more kills and its progress stays at 2; once turned in it
        // cannot be accepted again.
        Assert.Empty(log.OnKill(40, new[] { Wolves }));
        Assert.Equal(2, log.ProgressOf(1));
        Assert.True(log.TryTurnIn(Wolves));
        Assert.Equal(QuestState.TurnedIn, log.StateOf(1));
        Assert.False(log.TryAccept(Wolves, 10));
    }

    [Fact]
    public void KillsOnlyCountForActiveQuestsOfThatTarget()
    {
        var log = new QuestLog();
        // A quest restored as None takes no kills, a target with no quest advances nothing, and an
        // unknown quest id reads None.
        log.Restore(2, QuestState.None, 0);
        Assert.Empty(log.OnKill(41, new[] { Bears }));
        Assert.Empty(log.OnKill(99, new[] { Wolves, Bears }));
        Assert.Equal(QuestState.None, log.StateOf(7));
    }

    [Fact]
    public void StepFactoriesSetKindAndHoldRequiredAtOne()
    {
        // Kill with 0 required is held at 1; Collect keeps its count and chance; GoTo uses target
        // 0 and required 1.
        Assert.Equal((QuestStepKind.Kill, 1), (QuestStepSpec.Kill(5, 0).Kind, QuestStepSpec.Kill(5, 0).Required));
        var collect = QuestStepSpec.Collect(5, 3, 150);
        Assert.Equal((QuestStepKind.Collect, 3, 150), (collect.Kind, collect.Required, collect.Chance));
        Assert.Equal((QuestStepKind.Talk, 8), (QuestStepSpec.Talk(8).Kind, QuestStepSpec.Talk(8).Target));
        var go = QuestStepSpec.GoTo(new Vector3(1, 2, 3), 4f);
        Assert.Equal((QuestStepKind.GoTo, 0, 1, 4f), (go.Kind, go.Target, go.Required, go.Radius));
    }

    [Fact]
    public void ProgressPacksStepAndCount()
    {
        // Step 2 and count 15 pack to 2015, the count filling the last three digits.
        Assert.Equal(2015, QuestProgress.Pack(2, 15));
        Assert.Equal((2, 15), (QuestProgress.Step(2015), QuestProgress.Count(2015)));
    }
}
