/*
 * Checks the world and client rules of Valberex.Core: attack permission, targeting, the party
 * roster, movement and wandering, map conversions and area layouts, spawn grouping, bots, GM
 * command parsing, graphics and HUD settings, touch buttons, bosses and the border war. Random
 * draws come from seeded System.Random or from FixedRandom, so every run gives the same values.
 * Times are built as UTC through the At helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Valberex.Core;
using Xunit;

namespace Valberex.Tests;

public class CoreCombatTests
{
    [Theory]
    [InlineData(1, 1, 1, false, false, true, true, AttackCheck.Self)]
    [InlineData(1, 2, 1, false, false, false, true, AttackCheck.Dead)]     // dead beats same nation
    [InlineData(1, 2, 1, false, false, true, true, AttackCheck.SameAlliance)]
    [InlineData(1, 2, 2, true, false, true, true, AttackCheck.SafeZone)]
    [InlineData(1, 2, 2, false, true, true, true, AttackCheck.SafeZone)]
    [InlineData(1, 2, 2, false, false, true, true, AttackCheck.Ok)]
    [InlineData(1, 2, 0, true, true, true, false, AttackCheck.Ok)]         // monsters even from a safe zone
    public void AttackChecksRunInOrder(int attackerId, int victimId, int victimNation, bool attackerSafe,
        bool victimSafe, bool alive, bool victimIsPlayer, AttackCheck expected)
    {
        // The attacker is always a living player of nation 1 outside a safe zone. A victim of
        // nation 1 is therefore in the same alliance, and a monster victim never carries a nation
        // or a safe flag.
        var attacker = Combatant.Player(attackerId, 1, attackerSafe, true);
        var victim = victimIsPlayer ? Combatant.Player(victimId, victimNation, victimSafe, alive) : Combatant.Monster(victimId, alive);
        Assert.Equal(expected, PvpRules.CanAttack(attacker, victim));
    }

    [Fact]
    public void NearestLivingTargetInRangeWinsAndTiesGoToTheSmallerId()
    {
        // Ids 4 and 2 are both 3 away and dead id 1 is skipped, so the tie goes to id 2. Within a
        // range of 2 only the dead one would qualify, so there is no target.
        var candidates = new[]
        {
            new TargetCandidate(4, new Vector3(3, 0, 0), true),
            new TargetCandidate(2, new Vector3(0, 0, 3), true),
            new TargetCandidate(1, new Vector3(1, 0, 0), false),
        };
        Assert.Equal(2, TargetingRules.SelectNearest(Vector3.zero, candidates, 10f));
        Assert.Equal(TargetingRules.NoTarget, TargetingRules.SelectNearest(Vector3.zero, candidates, 2f));
        Assert.Equal(TargetingRules.NoTarget, TargetingRules.SelectNearest(Vector3.zero, new TargetCandidate[0], 10f));
    }

    [Fact]
    public void PartyHoldsEightAndTheNextMemberLeadsWhenTheLeaderGoes()
    {
        // A roster holding only its leader counts as disbanded. Ids 2 to 8 bring it to eight
        // members, and once the leader leaves, the next member, 2, leads.
        var party = new PartyRoster<int>(1);
        Assert.True(party.IsDisbanded);
        Assert.True(party.TryAdd(2));
        Assert.False(party.TryAdd(2));
        Assert.False(party.IsDisbanded);
        for (int i = 3; i <= 8; i++) party.TryAdd(i);
        Assert.True(party.IsFull);
        Assert.False(party.TryAdd(9));
        Assert.True(party.Remove(1));
        Assert.Equal(2, party.Leader);
        Assert.False(party.Contains(1));
    }

    [Fact]
    public void MoveCheckUsesTheGroundDistance()
    {
        // Height is ignored: (6, 50, 0) counts as 6 on the ground and passes at speed 5 over 1 s.
        // The 7-unit move fails with the default allowance and passes when 1.4 is passed as the
        // last argument.
        Assert.True(MovementRules.IsMoveAllowed(Vector3.zero, new Vector3(6, 50, 0), 5f, 1.0));
        Assert.False(MovementRules.IsMoveAllowed(Vector3.zero, new Vector3(0, 0, 7), 5f, 1.0));
        Assert.True(MovementRules.IsMoveAllowed(Vector3.zero, new Vector3(0, 0, 7), 5f, 1.0, 1.4f));
    }

    [Fact]
    public void WanderPointsLieInTheRingAroundTheSpawn()
    {
        var spawn = new Vector3(10, 2, -4);
        // The fixed seed makes all 50 points repeatable; each must lie between 3 and 9 from the
        // spawn on the ground plane and keep the spawn height 2.
        var rng = new System.Random(7);
        for (int i = 0; i < 50; i++)
        {
            var p = WanderRules.PickPoint(spawn, 9f, rng);
            float d = Geometry.HorizontalDistance(p, spawn);
            Assert.InRange(d, 2.999f, 9f);
            Assert.Equal(2f, p.y);
        }
        // A maximum below the minimum returns the minimum. With draw 0.5 the pause is halfway from
        // 2 to 5, which is 3.5.
        Assert.Equal(2f, WanderRules.NextPause(2f, 1f, rng));
        Assert.Equal(3.5f, WanderRules.NextPause(2f, 5f, new FixedRandom(0.5)));
    }
}

public class CoreMapTests
{
    /// <summary>
    /// A map 100 wide in x and 50 deep in z around this centre.
    /// </summary>
    static readonly Vector3 Center = new Vector3(100, 7, 200);
    static readonly Vector2 Half = new Vector2(50, 25);

    [Fact]
    public void WorldAndMapConvertBothWays()
    {
        // The centre maps to (0.5, 0.5). x 150 is centre + 50, the east edge, so 1; z 175 is
        // centre - 25, the south edge, so 0. ToWorld takes its height from the centre's y 7.
        Assert.Equal(new Vector2(0.5f, 0.5f), MapRules.ToMap(Center, Center, Half));
        Assert.Equal(new Vector2(1f, 0f), MapRules.ToMap(new Vector3(150, 0, 175), Center, Half));
        Assert.Equal(new Vector3(150, 7, 175), MapRules.ToWorld(new Vector2(1f, 0f), Center, Half));
    }

    [Fact]
    public void MinimapOffsetScalesAndClipsAtTheMargin()
    {
        // The world offset (10, -5) on the ground, scaled by 100/50 = 2, gives (20, -10). (90,
        // -90) lies 127 from the centre yet counts as inside, so each axis is checked on its own
        // against 100 - 10 = 90.
        Assert.Equal(new Vector2(20, -10), MapRules.MinimapOffset(Vector3.zero, new Vector3(10, 5, -5), 50f, 100f));
        Assert.True(MapRules.InsideMinimap(new Vector2(90, -90), 100f, 10f));
        Assert.False(MapRules.InsideMinimap(new Vector2(91, 0), 100f, 10f));
    }

    [Fact]
    public void OvaAreasAndRiver()
    {
        // AreaAt picks the area with the highest score, so a point far outside every area still
        // gets the best-scoring one.
        Assert.Equal(OvaLayout.City, OvaLayout.AreaAt(0, 0));
        Assert.True(OvaLayout.Areas[OvaLayout.City].IsCity);
        Assert.Equal(OvaLayout.Farms, OvaLayout.AreaAt(160, -290));
        Assert.Equal(OvaLayout.WatchHills, OvaLayout.AreaAt(2000, 0)); // outside every area: the lowest score
        Assert.True(OvaLayout.Score(OvaLayout.Marsh, -300, -300) < 1f);
        Assert.Equal(0f, OvaLayout.RiverDistance(OvaLayout.RiverX(120f), 120f), 3);
        Assert.Equal(3.2f, OvaLayout.RiverBed(-900f), 4);
        Assert.Equal(4.8f + 0.75f, OvaLayout.RiverSurface(600f), 4);
    }

    [Fact]
    public void ContinentLandCoastAndRiver()
    {
        // Walked land reaches x 2200 but not 2201 and stops before z 700. The river beyond the Ova
        // follows the Ova river at x 100 and leaves it by x 700.
        Assert.True(ContinentLayout.OnWalkedLand(0, 0));
        Assert.True(ContinentLayout.OnWalkedLand(2200, -800));
        Assert.False(ContinentLayout.OnWalkedLand(0, 700));
        Assert.False(ContinentLayout.OnWalkedLand(2201, 0));
        Assert.InRange(ContinentLayout.CoastZ(300f), -960f, -820f);
        Assert.InRange(ContinentLayout.MountainZ(300f), 640f, 730f);
        Assert.Equal(OvaLayout.RiverX(100f), ContinentLayout.RiverXBeyond(100f));
        Assert.NotEqual(OvaLayout.RiverX(700f), ContinentLayout.RiverXBeyond(700f));
        var crater = ContinentLayout.Places.Single(p => p.Name == "Yıldız Çukuru");
        Assert.Equal(new Vector2(1340, 110), crater.Position);
    }

    [Theory]
    [InlineData(0f, 0f, Biome.Meadow)]
    [InlineData(500f, 0f, Biome.Volcano)]
    [InlineData(0f, 500f, Biome.Snow)]
    [InlineData(-500f, 0f, Biome.Forest)]
    [InlineData(0f, -500f, Biome.Desert)]
    public void AvlakBiomesRingTheCrater(float dx, float dz, Biome expected)
    {
        // Crater is a Vector2 whose y is the world z. Each row moves 500 east, north, west or
        // south, and the five biome weights must sum to 1.
        float x = AvlakLayout.Crater.x + dx, z = AvlakLayout.Crater.y + dz;
        Assert.Equal(expected, AvlakLayout.BiomeAt(x, z));
        float sum = 0f;
        for (var b = Biome.Meadow; b <= Biome.Volcano; b++) sum += AvlakLayout.Weight(b, x, z);
        Assert.Equal(1f, sum, 3);
    }

    [Fact]
    public void AvlakBordersBlendAndLevelsClimb()
    {
        // 45° lies halfway between the volcano (east) and snow (north) directions, so both weights
        // are 0.5.
        var p = AvlakLayout.Crater + AvlakLayout.Polar(45f, 400f);
        Assert.Equal(0.5f, AvlakLayout.Weight(Biome.Volcano, p.x, p.y), 3);
        Assert.Equal(0.5f, AvlakLayout.Weight(Biome.Snow, p.x, p.y), 3);
        Assert.Equal((20, 25), AvlakLayout.Levels(Biome.Meadow));
        Assert.Equal((40, 45), AvlakLayout.Levels(Biome.Volcano));
        Assert.Equal("Dreadasylum", AvlakLayout.DisplayName(Biome.Volcano));
    }

    [Fact]
    public void WarFieldCampsAndLanes()
    {
        float a = 22.5f * Mathf.Deg2Rad;
        // Camp 0 sits 60 from the origin at 22.5°.
        var camp = WarFieldLayout.Camp(0);
        Assert.Equal(60f * Mathf.Cos(a), camp.x, 3);
        Assert.Equal(60f * Mathf.Sin(a), camp.y, 3);
        Assert.Equal(46, WarFieldLayout.CampLevel(0));
        Assert.Equal(47, WarFieldLayout.CampLevel(9));
        Assert.Equal(new Vector2(-170, 180), WarFieldLayout.Waypoint(1, 0, 0));
        Assert.Equal(new Vector2(170, 160), WarFieldLayout.Waypoint(-1, 2, 4));
        Assert.Equal(new Vector2(170, 180), WarFieldLayout.Waypoint(1, 7, 0));
        // A point 10 up on a circle of radius 80 has x √(6400 − 100) ≈ 79.37; the expected x is
        // that plus the push of 5, about 84.37.
        var pushed = WarFieldLayout.Waypoint(1, 1, 2); // centre lane at y 10, pushed right
        Assert.Equal(Mathf.Sqrt(6400 - 100) + 5, pushed.x, 3);
        Assert.Equal(10f, pushed.y, 3);
    }
}

public class CoreSpawnTests
{
    [Fact]
    public void SpawnPointsChainIntoAreasOfOneKind()
    {
        // Kind-1 points 140 apart chain into one area (levels 5 to 7), the kind-2 point at 10
        // stays apart, and the kind-1 point at 1000 is too far to join.
        var points = new[]
        {
            new SpawnPoint(1, 5, new Vector3(0, 0, 0)), new SpawnPoint(1, 7, new Vector3(140, 0, 0)),
            new SpawnPoint(1, 6, new Vector3(280, 0, 0)), new SpawnPoint(2, 3, new Vector3(10, 0, 0)),
            new SpawnPoint(1, 9, new Vector3(1000, 0, 0)),
        };
        var areas = HuntingAreaRules.Group(points);
        // Areas come out ordered by minimum level.
        Assert.Equal(new[] { (2, 3, 3), (1, 5, 7), (1, 9, 9) }, areas.Select(a => (a.Kind, a.MinLevel, a.MaxLevel)));
        // The centre is the mean of the chained points, 140. NearestPoint ignores height and picks
        // 280 for a query at x 500; an area with no points answers with its centre.
        Assert.Equal(new Vector3(140, 0, 0), areas[1].Center);
        Assert.Equal(new Vector3(280, 0, 0), areas[1].NearestPoint(new Vector3(500, 9, 0)));
        Assert.Equal(new Vector3(5, 5, 5), new HuntingArea { Center = new Vector3(5, 5, 5) }.NearestPoint(Vector3.zero));
    }

    [Theory]
    [InlineData(10, 14, 0)]
    [InlineData(18, 22, 1)]
    [InlineData(23, 25, 2)]
    [InlineData(26, 30, 3)]
    public void DifficultyFromThePlayersLevel(int min, int max, int expected)
    {
        // For a level-20 player, 10–14 is 0, 18–22 is 1, 23–25 is 2 and 26–30 is 3.
        Assert.Equal(expected, HuntingAreaRules.Difficulty(20, min, max));
    }

    [Fact]
    public void MapPointsFloodIntoCampsPerZone()
    {
        // Zone-1 points 10 apart flood into one camp, and the zone-2 point forms its own.
        var points = new[]
        {
            new MapPoint(1, 7, 4, 0, 0, 1), new MapPoint(1, 8, 6, 10, 0, 2), new MapPoint(1, 7, 5, 20, 0, 3),
            new MapPoint(2, 9, 1, 5, 0),
        };
        var camps = MapSpawnRules.Group(points);
        Assert.Equal(2, camps.Count);
        var camp = camps[0];
        // The camp keeps prefab 7 (the first and most frequent), 3 points, levels 4 to 6, and the
        // mean position and height (10, 2). Its radius is 10, the distance to the farthest point.
        Assert.Equal((1, 7, 3, 4, 6, 10f, 2f, 10f), (camp.Zone, camp.Prefab, camp.Count, camp.Level, camp.LevelMax, camp.X, camp.Y, camp.Radius));
        Assert.Equal(new[] { (0f, 0f), (10f, 0f), (20f, 0f) }, MapSpawnRules.Positions(camp));
        Assert.Equal(new[] { 7, 8, 7 }, MapSpawnRules.PointPrefabs(camp));
        Assert.Equal(new[] { 4, 6, 5 }, MapSpawnRules.PointLevels(camp));
        Assert.Equal(3f, MapSpawnRules.PointHeight(camp, 2));
        // A one-point camp gets MinRadius rather than a radius of 0.
        Assert.Equal(MapSpawnRules.MinRadius, camps[1].Radius);
    }

    [Fact]
    public void CampsWithoutExactListsAreSynthesised()
    {
        // Without exact lists, Level 7 and LevelMax 5 still spread as 5, 6, 7; the four prefabs
        // are cut to Count 3; every point takes the camp height 9.
        var camp = new SpawnCamp { X = 3, Z = 4, Y = 9, Prefab = 2, Count = 3, Level = 7, LevelMax = 5, Prefabs = new[] { 4, 4, 6, 4 } };
        Assert.Equal(new[] { 5, 6, 7 }, MapSpawnRules.PointLevels(camp));
        Assert.Equal(new[] { 4, 6, 4 }, MapSpawnRules.PointPrefabs(camp));
        Assert.Equal(9f, MapSpawnRules.PointHeight(camp, 1));
        Assert.Equal(new[] { 2 }, MapSpawnRules.PointPrefabs(new SpawnCamp { Prefab = 2 }));
        // A camp with Count 0 still yields one position, at its centre.
        Assert.Equal(new[] { (3f, 4f) }, MapSpawnRules.Positions(new SpawnCamp { X = 3, Z = 4 }));
        // Count 100 is capped at MaxCount distinct positions, all within radius 4, with 16.01
        // allowing float error on 4².
        var big = MapSpawnRules.Positions(new SpawnCamp { Count = 100, Radius = 4 });
        Assert.Equal(MapSpawnRules.MaxCount, big.Distinct().Count());
        Assert.All(big, p => Assert.True(p.x * p.x + p.z * p.z <= 16.01f));
    }
}

public class CoreBotAndCommandTests
{
    [Theory]
    [InlineData(10, 0, 9)]
    [InlineData(10, 1, 11)]
    [InlineData(1, 0, 1)]
    [InlineData(60, 3, 60)]
    public void EscortsAreOneLevelBelowOrAbove(int player, int index, int expected)
    {
        // Index 0 gives one level below and index 1 one above, held within 1 and 60.
        Assert.Equal(expected, BotRules.EscortLevel(player, index));
    }

    [Fact]
    public void NamesAreUniqueAndNumberedOnceThePoolIsUsed()
    {
        var used = new HashSet<string>();
        var rng = new System.Random(3);
        // The seeded draws use up all MaxCount names without a repeat. The next name is the same
        // base with a 2 appended.
        for (int i = 0; i < BotRules.MaxCount; i++) Assert.True(used.Add(BotRules.PickName(used, rng)));
        Assert.All(used, n => Assert.StartsWith(BotRules.NamePrefix, n));
        var extra = BotRules.PickName(used, rng);
        Assert.EndsWith("2", extra);
        Assert.DoesNotContain(extra, used);
    }

    [Fact]
    public void EscortWarAndPreyThresholds()
    {
        // The escort ring is inclusive from 40 to 120. A new area is needed only past 220, retreat
        // happens below 0.3, and ready starts at 0.9. For a level-10 player, prey runs from 6 to
        // 12.
        Assert.True(BotRules.InEscortRing(40f) && BotRules.InEscortRing(120f));
        Assert.False(BotRules.InEscortRing(39.9f) || BotRules.InEscortRing(120.1f));
        Assert.False(BotRules.NeedsNewArea(220f));
        Assert.True(BotRules.NeedsNewArea(220.1f));
        Assert.True(BotRules.WarRetreat(0.29f));
        Assert.False(BotRules.WarRetreat(0.3f));
        Assert.True(BotRules.WarReady(0.9f));
        Assert.False(BotRules.WarReady(0.89f));
        Assert.True(BotRules.IsPrey(10, 6) && BotRules.IsPrey(10, 12));
        Assert.False(BotRules.IsPrey(10, 5) || BotRules.IsPrey(10, 13));
    }

    [Fact]
    public void SquadWalksBackAndForth()
    {
        var steps = new List<int>();
        (int step, int dir) = (0, 1);
        // With 3 positions the step walks 1, 2, then turns at 2 and turns again at 0.
        for (int i = 0; i < 5; i++) { (step, dir) = BotRules.SquadStep(step, dir, 3); steps.Add(step); }
        Assert.Equal(new[] { 1, 2, 1, 0, 1 }, steps);
    }

    [Fact]
    public void CommandSplitsIntoPlainVerbAndArguments()
    {
        Assert.True(GmRules.TryParse("/IŞINLA  Ali +5", out var verb, out var args));
        Assert.Equal("isinla", verb);
        Assert.Equal(new[] { "Ali", "+5" }, args);
        Assert.True(GmRules.TryParse("/KICK", out verb, out args));
        Assert.Equal("kick", verb);
        Assert.Empty(args);
        Assert.True(GmRules.TryInt("+5", out var n));
        Assert.Equal(5, n);
        Assert.False(GmRules.TryInt("x", out _));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("/")]
    [InlineData("kick")]
    [InlineData("/   ")]
    public void CommandRefusals(string text)
    {
        // Every refusal still sets verb to an empty string and args to an empty list, never null.
        Assert.False(GmRules.TryParse(text, out var verb, out var args));
        Assert.Equal("", verb);
        Assert.Empty(args);
    }
}

public class CoreClientRuleTests
{
    [Fact]
    public void PresetsPickScalesAndDistances()
    {
        var battery = GraphicsRules.Preset(GraphicsRules.Battery);
        // Presets give indexes into RenderScales and ViewDistances. Battery selects 0.6 and 220
        // with the idle saver on, and an unknown preset 99 gets 1, 650 and no idle saver.
        Assert.Equal(0.6f, GraphicsRules.RenderScales[battery.RenderScale]);
        Assert.Equal(220f, GraphicsRules.ViewDistances[battery.ViewDistance]);
        Assert.True(battery.IdleSaver);
        var high = GraphicsRules.Preset(99);
        Assert.Equal((1f, 650f, false), (GraphicsRules.RenderScales[high.RenderScale], GraphicsRules.ViewDistances[high.ViewDistance], high.IdleSaver));
    }

    [Fact]
    public void ClipPullsFogInOnlyWhenTheViewIsShortened()
    {
        // A 380 limit under a 1000 view cuts far to 380 and pulls the fog in to 96.9–323. A 300
        // view is already under the limit, so nothing changes.
        GraphicsRules.Clip(1000f, 100f, 800f, 380f, out var far, out var start, out var end);
        Assert.Equal(380f, far);
        Assert.Equal(323f, end, 3);
        Assert.Equal(96.9f, start, 3);
        GraphicsRules.Clip(300f, 200f, 290f, 380f, out far, out start, out end);
        Assert.Equal((300f, 200f, 290f), (far, start, end));
    }

    [Theory]
    [InlineData(1f, GraphicsRules.FilterFsr, true, GraphicsRules.FilterLinear)]
    [InlineData(0.5f, GraphicsRules.FilterFsr, true, GraphicsRules.FilterFsr)]
    [InlineData(0.5f, GraphicsRules.FilterFsr, false, GraphicsRules.FilterLinear)]
    [InlineData(0.5f, GraphicsRules.FilterStp, false, GraphicsRules.FilterStp)]
    [InlineData(0.5f, 7, true, GraphicsRules.FilterLinear)]
    public void UpscaleFilter(float scale, int upscaler, bool fsr, int expected)
    {
        // Scale 1 needs no upscaler and gets linear. FSR is used only when supported, STP is used
        // either way, and an unknown upscaler 7 falls back to linear.
        Assert.Equal(expected, GraphicsRules.Filter(scale, upscaler, fsr));
    }

    [Theory]
    [InlineData(true, 0, 60.0, 1, -1)]
    [InlineData(true, 30, 60.0, 0, 30)]
    [InlineData(true, 59, 59.94, 1, -1)]
    [InlineData(false, 0, 60.0, 0, -1)]
    [InlineData(false, 90, 60.0, 0, 90)]
    public void FramePacingUsesVSyncUnlessTheLimitIsBelowTheScreen(bool vsync, int limit, double refresh, int vSync, int fps)
    {
        // With vsync on, a limit of 0 keeps vsync, as does 59 against 59.94 Hz. A limit of 30
        // turns vsync off and targets 30. With vsync off, the target is the limit, or -1 when the
        // limit is 0.
        GraphicsRules.FramePacing(vsync, limit, refresh, out var count, out var target);
        Assert.Equal((vSync, fps), (count, target));
    }

    [Fact]
    public void IdleAndPing()
    {
        // Idle starts at 55 but not 54.9 for these arguments; with the third argument false it is
        // never idle. Pings below 100 are tier 0, 100 is tier 1 and 200 is tier 2.
        Assert.True(GraphicsRules.IsIdle(10f, 55f, true));
        Assert.False(GraphicsRules.IsIdle(10f, 54.9f, true));
        Assert.False(GraphicsRules.IsIdle(0f, 999f, false));
        Assert.Equal(new[] { 0, 1, 2 }, new long[] { 99, 100, 200 }.Select(GraphicsRules.PingTier));
    }

    [Fact]
    public void HudOffsetKeepsAnEdgeOnScreen()
    {
        float dx = -1000f, dy = 5000f;
        // Offsets far off screen are pulled back, so a piece of this element stays visible; the
        // width (200, then 30) changes the x result.
        HudLayoutRules.ClampOffset(100, 50, 200, 100, 1920, 1080, ref dx, ref dy);
        Assert.Equal((-260f, 990f), (dx, dy));
        dx = 5000f; dy = -5000f;
        HudLayoutRules.ClampOffset(100, 50, 30, 100, 1920, 1080, ref dx, ref dy);
        Assert.Equal((1790f, -110f), (dx, dy));
        // Scale is held within 0.6–1.5, and opacity is raised to at least 0.3.
        Assert.Equal((1.5f, 0.6f, 0.3f), (HudLayoutRules.ClampScale(2f), HudLayoutRules.ClampScale(0.1f), HudLayoutRules.ClampOpacity(0f)));
    }

    [Fact]
    public void HudLayoutWritesAndReadsBack()
    {
        // Opacity is written first, then each entry as name:dx,dy,scale with one decimal; 12.34
        // becomes 12.3 and scale 2 is capped at 1.5.
        var text = HudLayoutRules.Write(new Dictionary<string, HudPlacement> { ["hp"] = new HudPlacement { Dx = 12.34f, Dy = -5f, Scale = 2f } }, 0.5f);
        Assert.Equal("opacity:0.5;hp:12.3,-5,1.5", text);
        var read = HudLayoutRules.Read(text, out var opacity);
        Assert.Equal(0.5f, opacity);
        Assert.Equal((12.3f, -5f, 1.5f), (read["hp"].Dx, read["hp"].Dy, read["hp"].Scale));
    }

    [Fact]
    public void HudLayoutReadSkipsBadEntries()
    {
        // Opacity 2 is capped at 1. Skipped: an entry with no colon, an empty name, a pair with
        // only two values, and a NaN. The later "c" overwrites the earlier one, and null input
        // gives an empty map.
        var read = HudLayoutRules.Read("opacity:2;x;:1,2,3;a:1,2;b:NaN,1,1;c:1,2,9;c:4,5,1", out var opacity);
        Assert.Equal(1f, opacity);
        Assert.Equal(new[] { "c" }, read.Keys);
        Assert.Equal((4f, 5f, 1f), (read["c"].Dx, read["c"].Dy, read["c"].Scale));
        Assert.Empty(HudLayoutRules.Read(null, out opacity));
    }

    [Fact]
    public void TouchSlotsSitOnTwoArcs()
    {
        // Slots 0 to 3 sit on the inner arc, from 252 right of the corner (size 72) up to 252
        // above it. Slot 4 starts the outer arc at 342 (size 62). A slot index of SlotCount or
        // more throws.
        var first = TouchArc.Slot(0);
        Assert.Equal((252f, 90f, 72f), (first.CenterRight, first.CenterBottom, first.Size));
        var top = TouchArc.Slot(3);
        Assert.Equal(90f, top.CenterRight, 3);
        Assert.Equal(252f, top.CenterBottom, 3);
        var outer = TouchArc.Slot(4);
        Assert.Equal((342f, 90f, 62f), (outer.CenterRight, outer.CenterBottom, outer.Size));
        Assert.Equal((408f, 90f, 46f), (TouchArc.Page.CenterRight, TouchArc.Page.CenterBottom, TouchArc.Page.Size));
        Assert.Equal((30f, 30f), (TouchArc.Attack.Right, TouchArc.Attack.Bottom));
        Assert.Equal(252f + 90f, TouchArc.Target.CenterBottom, 0);
        Assert.Throws<ArgumentOutOfRangeException>(() => TouchArc.Slot(TouchArc.SlotCount));
    }
}

public class CoreBossAndWarTests
{
    [Fact]
    public void MeteorRainLastsForEveryDrop()
    {
        // Five drops 2 s apart after a 1.5 s wind-up give 9.5, matching four gaps between five
        // drops. With no drops only the wind-up remains, and Nova ignores Count.
        Assert.Equal(9.5f, new BossAttack { Kind = BossAttackKind.MeteorRain, Count = 5, Interval = 2f, WindUp = 1.5f }.Duration);
        Assert.Equal(1.5f, new BossAttack { Kind = BossAttackKind.MeteorRain, Count = 0, Interval = 2f, WindUp = 1.5f }.Duration);
        Assert.Equal(1.5f, new BossAttack { Kind = BossAttackKind.Nova, Count = 5, Interval = 2f, WindUp = 1.5f }.Duration);
        // A tiny multiplier still deals at least 1 damage.
        Assert.Equal(350, BossRules.Damage(1000, BossRules.TripleHit));
        Assert.Equal(1, BossRules.Damage(1, 0.01f));
    }

    [Theory]
    [InlineData(BossAttackKind.Circle, 10f, 0f, true)]     // on the edge
    [InlineData(BossAttackKind.Circle, 10.1f, 0f, false)]
    [InlineData(BossAttackKind.SafeZone, 5f, 0f, false)]   // inside the safe circle
    [InlineData(BossAttackKind.SafeZone, 0f, 5f, true)]
    public void BossHitsInsideTheRingButOutsideTheSafeSpot(BossAttackKind kind, float x, float y, bool expected)
    {
        // The ring is centred on the origin with radius 10, and the safe circle is radius 2 around
        // (5, 0). A point on the ring edge is hit, the safe centre is not, and (0, 5) is outside
        // the safe circle so it is hit.
        Assert.Equal(expected, BossRules.Hits(kind, new Vector2(x, y), Vector2.zero, 10f, new Vector2(5, 0), 2f));
    }

    [Fact]
    public void SafeSpotStaysBetweenItsBounds()
    {
        var rng = new System.Random(5);
        for (int i = 0; i < 30; i++)
            Assert.InRange((BossRules.SafeSpot(Vector2.zero, 20f, 4f, rng)).magnitude, 5.999f, 16.001f);
        var boss = new Vector2(1, 1);
        Assert.Equal(7.5f, (BossRules.SafeSpot(boss, 10f, 5f, rng) - boss).magnitude, 3); // no room: fixed at 1.5 safe radii
    }

    [Fact]
    public void NextAttackSkipsTheLastOne()
    {
        // A single attack always gives 0. With four attacks the last one (2) never repeats, and a
        // last value outside 0–3 leaves all four possible.
        Assert.Equal(0, BossRules.NextAttack(1, 0, new System.Random(1)));
        var rng = new System.Random(2);
        var seen = Enumerable.Range(0, 100).Select(_ => BossRules.NextAttack(4, 2, rng)).Distinct().OrderBy(x => x);
        Assert.Equal(new[] { 0, 1, 3 }, seen);
        foreach (int last in new[] { -1, 4 })
            Assert.Equal(new[] { 0, 1, 2, 3 }, Enumerable.Range(0, 100).Select(_ => BossRules.NextAttack(4, last, rng)).Distinct().OrderBy(x => x));
        // A second value below the first returns the first, 5.
        Assert.Equal(5f, BossRules.RespawnDelay(5f, 3f, rng));
    }

    [Theory]
    [InlineData(601, 599, 10)]
    [InlineData(61, 59, 1)]
    [InlineData(700, 30, 10)]
    [InlineData(599, 500, 0)]
    public void AnnouncementFiresWhenAThresholdIsCrossed(double before, double now, int expected)
    {
        // Crossing 600 s reports 10 and crossing 60 s reports 1. A drop past several marks (700 to
        // 30) reports the largest, 10, and 599 to 500 crosses none.
        Assert.Equal(expected, BossRules.AnnouncementDue(before, now));
    }

    /// <summary>
    /// Builds a UTC time in January for the given day and time of day.
    /// </summary>
    static DateTime At(int day, int hour, int minute) => new DateTime(2024, 1, day, hour, minute, 0, DateTimeKind.Utc);

    [Fact]
    public void BorderWarStartsDailyUntilTheRunEnds()
    {
        // The war starts daily at 05:30. Until 05:50 the next start is still today's, and from
        // 05:50 it moves to tomorrow.
        Assert.Equal(At(1, 5, 30), BorderWarRules.NextStart(At(1, 5, 0)));
        Assert.Equal(At(1, 5, 30), BorderWarRules.NextStart(At(1, 5, 49)));
        Assert.Equal(At(2, 5, 30), BorderWarRules.NextStart(At(1, 5, 50)));
    }

    [Theory]
    [InlineData("2024-01-02 10:00", true)]
    [InlineData("2024-01-01 12:00", false)] // equal to now
    [InlineData("tomorrow", false)]
    [InlineData(null, false)]
    public void OneOffWarMustBeInTheFuture(string text, bool parsed)
    {
        // Only a "yyyy-MM-dd HH:mm" time later than now parses; equal times, free text and null
        // give no value.
        var start = BorderWarRules.ParseOneOff(text, At(1, 12, 0));
        Assert.Equal(parsed, start.HasValue);
        if (parsed) Assert.Equal(At(2, 10, 0), start.Value);
    }

    [Theory]
    [InlineData(-11, BorderWarPhase.Idle)]
    [InlineData(-10, BorderWarPhase.Registration)]
    [InlineData(0, BorderWarPhase.Running)]
    [InlineData(20, BorderWarPhase.Idle)]
    public void PhaseFollowsTheClock(int minutesFromStart, BorderWarPhase expected)
    {
        // Registration opens 10 minutes before the start, the run lasts until 20 minutes after,
        // and then the phase is idle again.
        Assert.Equal(expected, BorderWarRules.PhaseAt(At(1, 5, 30).AddMinutes(minutesFromStart), At(1, 5, 30)));
    }

    [Fact]
    public void WinnerPointsGoldAndTeam()
    {
        // Winner gives 1, 2 or 0 for a draw. A win earns 5 points, the other flag 3, and neither
        // 2. Winners get double gold (6000 against 3000 for 30). Team keeps the first four ids.
        Assert.Equal(new[] { 1, 2, 0 }, new[] { BorderWarRules.Winner(3, 1), BorderWarRules.Winner(1, 3), BorderWarRules.Winner(2, 2) });
        Assert.Equal(new[] { 5, 3, 2 }, new[] { BorderWarRules.NationalPoints(true, false), BorderWarRules.NationalPoints(false, true), BorderWarRules.NationalPoints(false, false) });
        Assert.Equal((6000L, 3000L), (BorderWarRules.Gold(30, true), BorderWarRules.Gold(30, false)));
        Assert.Equal(new[] { 1, 2, 3, 4 }, BorderWarRules.Team(new[] { 1, 2, 3, 4, 5, 6 }));
    }
}
