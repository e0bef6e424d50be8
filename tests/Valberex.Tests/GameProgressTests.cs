// Player progress through the example's world: fights, PvP, skills, stats, quests, movement check.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using UnityEngine;
using Valberex.Core;
using Valberex.Example;
using Valberex.Network;
using Valberex.Server;
using Valberex.Services;
using Valberex.Shared;
using Xunit;

namespace Valberex.Tests
{
    /// <summary>
    /// Logs players in for one test and lets them go after it (the fixture's login starts each from
    /// its seed data); the escort bots stay out of these fights.
    /// </summary>
    public abstract class PlayerTests : IDisposable
    {
        protected readonly WorldFixture W;
        /// <summary>
        /// Collects every ClientMessage text sent during the test; assertions read its last entry.
        /// </summary>
        protected readonly List<string> Messages = new();
        readonly List<NetworkConnection> _connections = new();
        readonly List<object> _rigged = new();
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the configured bot
        /// count from before it is set to 0, and Dispose puts it back.
        /// </summary>
        readonly int _bots = ServerConfig.Instance.BotCount;

        protected PlayerTests(WorldFixture world)
        {
            W = world;
            PlayerStats.ClientMessage += Messages.Add;
            // The bot count stays at 0 for the test, and the loop removes the bots already in the
            // world; ToList copies the list first because removing bots changes ServerPlayers.
            World.Set(ServerConfig.Instance, "_botCount", 0);
            var manager = world.World.BorderWar.GetComponent<BotManager>();
            foreach (var bot in PlayerIdentity.ServerPlayers.Where(p => p.IsBot).ToList()) manager.RemoveBot(bot.GetComponent<BotBrain>());
        }

        public void Dispose()
        {
            PlayerStats.ClientMessage -= Messages.Add;
            World.Set(ServerConfig.Instance, "_botCount", _bots);
            // Each rigged object gets a fresh System.Random so the fixed roll does not reach later
            // tests; the final run lets the disconnects take effect before the next test logs in.
            foreach (var target in _rigged) World.Set(target, "_rng", new System.Random());
            foreach (var connection in _connections) connection.Disconnect(true);
            W.Run(1);
        }

        /// <summary>
        /// Logs the character in from its account data (a body left by an earlier test goes first)
        /// and sends it to the spot as a server teleport does.
        /// </summary>
        protected T Login<T>(string name, float x, float z) where T : Component
        {
            // A body with the same name left by an earlier test is disconnected first; bots are
            // skipped.
            PlayerIdentity.ServerPlayers.FirstOrDefault(p => p.DisplayName == name && !p.IsBot)?.Owner.Disconnect(true);
            var player = W.Login(name, out var connection);
            // Connections are kept so that Dispose can close them.
            _connections.Add(connection);
            Teleport(player, x, z);
            return player.GetComponent<T>();
        }

        protected static void Teleport(Component player, float x, float z) =>
            player.GetComponent<PlayerTravel>().ServerTeleport(new Vector3(x, 0, z));

        /// <summary>Every roll of the object's die comes out as the value (0: lowest roll, every chance met).</summary>
        protected T Rig<T>(T target, double roll)
        {
            // World.Set replaces the object's private _rng field; FixedRoll's Sample override
            // makes NextDouble return the value on every call.
            World.Set(target, "_rng", new FixedRoll(roll));
            _rigged.Add(target);
            return target;
        }

        /// <summary>Game time passes in steps of a quarter second.</summary>
        protected static void Seconds(float seconds)
        {
            // Steps of 0.25 round up: 1.5 seconds runs six frames and 1 second four, while 1.1
            // seconds runs five frames, which is 1.25 seconds of game time.
            for (float t = 0; t < seconds; t += 0.25f) EngineLoop.Frame(0.25f);
        }

        /// <summary>One of the three wolves, once an earlier kill among them has respawned.</summary>
        protected static MonsterBrain Wolf(int index)
        {
            // Sorting by x gives each wolf a fixed index; if one is dead, 11 seconds are run so
            // that it respawns, and the list taken before the wait still holds it.
            var wolves = MonsterBrain.ServerAll.Where(m => m.Definition.TypeId == 1).OrderBy(m => m.transform.position.x).ToList();
            if (wolves.Any(w => !w.GetComponent<Health>().IsAlive)) Seconds(11);
            return wolves[index];
        }

        sealed class FixedRoll : System.Random
        {
            readonly double _value;
            public FixedRoll(double value) => _value = value;
            protected override double Sample() => _value;
        }
    }

    [Collection("World")]
    public sealed class GameProgressTests : PlayerTests
    {
        public GameProgressTests(WorldFixture world) : base(world) { }

        [Fact]
        public void A_wolf_chases_fights_back_dies_with_rewards_and_respawns()
        {
            // Quest 1 from giver 4 counts the wolf kill.
            var quests = Login<PlayerQuests>("Kerem", 0, -8);
            quests.ServerAccept(4, 1);
            var stats = quests.GetComponent<PlayerStats>();
            var health = stats.GetComponent<Health>();
            long exp = stats.Exp, gold = stats.Gold;

            // With the wolf's roll at 0 every drop chance is met, so its loot box holds item 1150.
            var wolf = Rig(Wolf(2), 0);
            var wolfHealth = wolf.GetComponent<Health>();
            // Standing 5 units off the wolf draws a chase; the wait ends once the wolf has come
            // within 2.5 of that spot.
            var start = wolf.transform.position + new Vector3(5, 0, -3);
            Teleport(stats, start.x, start.z);
            Assert.True(W.RunUntil(() => Vector3.Distance(wolf.transform.position, start) < 2.5f, 30));
            stats.GetComponent<PlayerCombat>().RequestAttack(wolfHealth);

            // The wolf fought back, so the player's health is below its maximum after the kill.
            Assert.True(W.RunUntil(() => !wolfHealth.IsAlive, 30));
            Assert.True(health.Current < health.Max);
            Assert.True(stats.Exp > exp && stats.Gold > gold);
            Assert.Contains(LootBox.All.Last(b => b.OwnerName == "Kerem").Items, i => i.ItemId == 1150);
            Assert.Equal(1, quests.ClientQuests[1].Progress);

            // After RespawnDelay plus one second the same Health component is back at full.
            Seconds(wolf.Definition.RespawnDelay + 1);
            Assert.Equal(wolfHealth.Max, wolfHealth.Current);
        }

        [Fact]
        public void A_wolf_led_past_its_leash_walks_home_heals_and_fights_again()
        {
            var wolf = Wolf(1);
            var life = wolf.GetComponent<Health>();
            var at = wolf.transform.position;
            var kerem = Login<Health>("Kerem", at.x + 3, at.z);
            // Damage credited to Kerem draws the wolf, and moving Kerem 60 units away takes it
            // past its leash.
            life.ServerApplyDamage(50, kerem.NetworkObject);
            Teleport(kerem, at.x + 60, at.z);

            // The wolf heals to full and ends within WanderRadius + 1 of where it stood.
            Assert.True(W.RunUntil(() => life.Current == life.Max, 30));
            Assert.InRange(Vector3.Distance(wolf.transform.position, at), 0, wolf.Definition.WanderRadius + 1);
            at = wolf.transform.position;
            // Standing three units from its new spot, Kerem is attacked within five seconds
            // without striking first.
            Teleport(kerem, at.x + 3, at.z);
            int hp = kerem.Current;
            Seconds(5);
            Assert.True(kerem.Current < hp);
        }

        [Fact]
        public void Kill_exp_splits_by_damage_then_across_the_party_and_the_loot_waits_for_the_top_attackers_party()
        {
            var wolf = Rig(Wolf(0), 0);
            var at = wolf.transform.position;
            var arda = Login<PlayerStats>("Arda", at.x + 3, at.z);
            var selin = Login<PlayerStats>("Selin", at.x - 3, at.z);
            var kerem = Login<PlayerStats>("Kerem", at.x, at.z + 3);
            // All three are set to level 4 so their exp can be compared; Arda and Selin form a
            // party, and Kerem stays alone.
            foreach (var player in new[] { arda, selin, kerem }) player.ServerSetLevel(4);
            arda.GetComponent<PlayerParty>().ServerInvite(selin.NetworkObject);
            selin.GetComponent<PlayerParty>().ServerRespond(true);
            long ardaGold = arda.Gold, keremGold = kerem.Gold;

            var health = wolf.GetComponent<Health>();
            // Kerem deals a fifth of the wolf's health, and Arda's hit, although it asks for full
            // health, can only take the remaining four fifths.
            health.ServerApplyDamage(health.Max / 5, kerem.NetworkObject);
            health.ServerApplyDamage(health.Max, arda.NetworkObject);

            // Exp splits by damage and then Arda's share across the party: 5 for Kerem's fifth,
            // and 20 for Arda's four fifths, split 10 and 10. Gold goes to Arda, the top attacker,
            // and none to Kerem.
            Assert.Equal((10L, 10L, 5L), (arda.Exp, selin.Exp, kerem.Exp));
            Assert.True(arda.Gold > ardaGold);
            Assert.Equal(keremGold, kerem.Gold);
            var box = LootBox.All.Last(b => b.OwnerName == "Arda");
            int items = box.Items.Count;
            // While the owner-only time runs, Kerem is refused, but Selin, in Arda's party, may
            // take an item; once it has passed, Kerem may take one too.
            kerem.GetComponent<PlayerInventory>().ServerTakeLoot(box.NetworkObject, 0);
            Assert.Equal("Bu ganimet Arda için ayrıldı.", Messages.Last());
            selin.GetComponent<PlayerInventory>().ServerTakeLoot(box.NetworkObject, 0);
            Assert.Equal(items - 1, box.Items.Count);
            Seconds(LootBox.OwnerOnlySeconds + 1);
            kerem.GetComponent<PlayerInventory>().ServerTakeLoot(box.NetworkObject, 0);
            Assert.Equal(items - 2, box.Items.Count);
            // LifetimeSeconds minus OwnerOnlySeconds more brings the total past LifetimeSeconds,
            // and the box is gone.
            Seconds(LootBox.LifetimeSeconds - LootBox.OwnerOnlySeconds);
            Assert.DoesNotContain(box, LootBox.All);
        }

        [Fact]
        public void A_war_zone_kill_scores_and_the_victim_respawns_at_its_nations_point()
        {
            // Around z 2500 Arda and Kerem may fight; Arda is brought down to 20 health first.
            var arda = Login<Health>("Arda", 0, 2500);
            var kerem = Login<PlayerCombat>("Kerem", 2, 2500);
            var stats = kerem.GetComponent<PlayerStats>();
            int points = stats.NationalPoints;
            arda.ServerApplyDamage(arda.Current - 20, null);

            kerem.RequestAttack(arda);
            Assert.True(W.RunUntil(() => !arda.IsAlive));
            // One more run lets the kill be scored: Kerem's national points rise by one and his
            // target is cleared.
            W.Run(1);
            Assert.Equal(points + 1, stats.NationalPoints);
            Assert.Null(kerem.ServerTarget);

            // Within five seconds Arda respawns at full health at (-200, 0, 2300).
            Seconds(5);
            Assert.Equal(arda.Max, arda.Current);
            Assert.Equal(new Vector3(-200, 0, 2300), arda.transform.position);
        }

        [Fact]
        public void Attacks_on_allies_in_the_safe_town_and_in_a_truce_are_refused()
        {
            var selin = Login<Health>("Selin", 3, 2500);
            var kerem = Login<Health>("Kerem", -3, 2500);
            var arda = Login<PlayerCombat>("Arda", 0, 2500);

            // Selin is an ally of Arda, so the attack is refused with a friendly-player message.
            arda.RequestAttack(selin);
            Assert.Equal("Dost oyuncuya saldıramazsın.", Messages.Last());
            // ServerTruceZone is static; while it is 3 even Kerem cannot be targeted, and the
            // finally block sets it back to -1 for later tests.
            Attackability.ServerTruceZone = 3;
            try
            {
                arda.RequestAttack(kerem);
            }
            finally
            {
                Attackability.ServerTruceZone = -1;
            }
            Assert.Null(arda.ServerTarget);
            // In the town at (0, -8) players cannot attack each other at all.
            Teleport(arda, 0, -8);
            Teleport(kerem, 2, -8);
            arda.RequestAttack(kerem);
            Assert.StartsWith("Burada oyuncular birbirine saldıramaz", Messages.Last());
            Assert.Null(arda.ServerTarget);
        }

        [Fact]
        public void Strike_area_buff_projectile_and_heal_each_land_for_their_mana()
        {
            // Boss() waits until the tomb lord is home and healed.
            var boss = Boss();
            var target = boss.GetComponent<Targetable>();
            var life = boss.GetComponent<Health>();
            var at = boss.transform.position;
            var warrior = Login<PlayerSkills>("Arda", at.x + 2, at.z);
            var priest = Login<PlayerSkills>("Ece", at.x - 8, at.z);
            var stats = warrior.GetComponent<PlayerStats>();
            // Skill 101 strikes the target for 8 mana; 102 hits around the caster with no target;
            // 103 raises DamageBonus as a buff.
            int mana = stats.Mana, hp = life.Current;

            warrior.RequestCast(101, target);
            Assert.True(life.Current < hp);
            Assert.Equal(mana - 8, stats.Mana);
            hp = life.Current;
            warrior.RequestCast(102, null);
            Assert.True(life.Current < hp);
            int bonus = stats.DamageBonus;
            warrior.RequestCast(103, null);
            Assert.True(stats.DamageBonus > bonus);

            hp = life.Current;
            // Skill 401, cast from 8 units away, does no damage at once: the projectile lands
            // during the 15 runs after it.
            priest.RequestCast(401, target);
            Assert.Equal(hp, life.Current);
            W.Run(15);
            Assert.True(life.Current < hp);
            var own = priest.GetComponent<Health>();
            own.ServerApplyDamage(200, null);
            hp = own.Current;
            // Skill 402 heals the caster; the gain is kept to compare after a point of
            // Intelligence.
            priest.RequestCast(402, null);
            Assert.True(own.Current > hp);
            int heal = own.Current - hp;
            // Twenty seconds end the buff from 103, and DamageBonus is back at its earlier value.
            Seconds(20);
            Assert.Equal(bonus, stats.DamageBonus);

            // One point of Intelligence makes the same heal restore more than before.
            priest.GetComponent<PlayerStats>().ServerAddStat((byte)StatKind.Intelligence);
            own.ServerApplyDamage(200, null);
            hp = own.Current;
            priest.RequestCast(402, null);
            Assert.True(own.Current - hp > heal);
        }

        [Fact]
        public void A_dash_lands_by_the_target_a_poison_ticks_and_delayed_and_lingering_areas_strike_later()
        {
            var boss = Boss();
            var target = boss.GetComponent<Targetable>();
            var life = boss.GetComponent<Health>();
            var at = boss.transform.position;
            var warrior = Login<PlayerSkills>("Arda", at.x + 8, at.z);
            // Skill 104 dashes the warrior from 8 units away to between 1.3 and 1.5 units from the
            // boss.
            warrior.RequestCast(104, target);
            Assert.InRange(Vector3.Distance(warrior.transform.position, at), 1.3f, 1.5f);
            int hp = life.Current;
            // Skill 105 does no damage at cast time and strikes during the next 20 runs.
            warrior.RequestCast(105, null);
            Assert.Equal(hp, life.Current);
            W.Run(20);
            Assert.True(life.Current < hp);

            var rogue = Login<PlayerSkills>("Tuna", at.x - 2, at.z);
            // Tuna's 202 poisons the boss, which keeps losing health over 40 runs; 206 leaves an
            // area that does damage over the following 15.
            rogue.RequestCast(202, target);
            hp = life.Current;
            W.Run(40);
            Assert.True(life.Current < hp);
            rogue.RequestCast(206, null);
            hp = life.Current;
            W.Run(15);
            Assert.True(life.Current < hp);
        }

        [Fact]
        public void Casts_without_level_target_range_mana_or_a_ready_cooldown_are_refused()
        {
            var wolf = Wolf(0).GetComponent<Targetable>();
            var boss = Boss().GetComponent<Targetable>();
            var skills = Login<PlayerSkills>("Arda", boss.transform.position.x + 2, boss.transform.position.z);
            var stats = skills.GetComponent<PlayerStats>();

            // The refusals come in this order: level for 106, a missing target, a wolf out of
            // range, the cooldown after 101 has landed once on the boss, and mana once it is spent
            // to zero.
            skills.RequestCast(106, null);
            Assert.Equal("Demir Deri için seviye 16 gerekli.", Messages.Last());
            skills.RequestCast(101, null);
            Assert.Equal("Önce bir hedef seç (Z).", Messages.Last());
            skills.RequestCast(101, wolf);
            Assert.Equal("Hedef çok uzakta.", Messages.Last());
            skills.RequestCast(101, boss);
            skills.RequestCast(101, boss);
            Assert.Equal("Güçlü Vuruş henüz hazır değil.", Messages.Last());
            stats.ServerTrySpendMana(stats.Mana);
            skills.RequestCast(102, null);
            Assert.Equal("Yeterli mana yok.", Messages.Last());
        }

        [Fact]
        public void Skill_points_raise_a_rank_up_to_the_top_and_run_out_with_the_level()
        {
            var skills = Login<PlayerSkills>("Arda", 0, -8);
            // Rank starts at 1, so four of the five upgrades reach the top rank of 5 and the fifth
            // is refused.
            for (int i = 0; i < 5; i++) skills.ServerUpgrade(101);
            Assert.Equal(5, skills.ClientRank(101));
            Assert.Equal("Güçlü Vuruş en yüksek seviyede.", Messages.Last());

            // At level 5 no skill points are left for skill 102, which stays at rank 1.
            skills.GetComponent<PlayerStats>().ServerSetLevel(5);
            skills.ServerUpgrade(102);
            Assert.Equal("Yeterli skill puanın yok.", Messages.Last());
            Assert.Equal(1, skills.ClientRank(102));
        }

        [Fact]
        public void A_stat_point_and_a_level_up_from_exp_reach_the_client()
        {
            var stats = Login<PlayerStats>("Selin", 0, -8);
            int bonus = stats.DamageBonus, points = stats.StatPointsAvailable, level = stats.Level;
            // One point of Strength raises DamageBonus and sends a message.
            stats.ServerAddStat((byte)StatKind.Strength);
            Assert.Equal(1, stats.Stat(StatKind.Strength));
            Assert.True(stats.DamageBonus > bonus);
            Assert.Equal("Güç 1 oldu.", Messages.Last());

            var levels = new List<int>();
            var bots = W.World.BorderWar.GetComponent<BotManager>();
            // A level 5 arena bot levels up beside Selin, yet ClientLevelUp hears only Selin's own
            // new level.
            var bot = bots.SpawnArenaBot(Nation.AllianceA, 5, new Vector3(0, 0, -8)).GetComponent<PlayerStats>();
            PlayerStats.ClientLevelUp += levels.Add;
            try
            {
                bot.ServerAddExp(bot.ExpToNext - bot.Exp);
                // Selin is hurt first so the level-up can be seen to refill health.
                stats.GetComponent<Health>().ServerApplyDamage(50, null);
                stats.ServerAddExp(stats.ExpToNext - stats.Exp);
            }
            finally
            {
                PlayerStats.ClientLevelUp -= levels.Add;
                bots.RemoveBot(bot.GetComponent<BotBrain>());
            }
            Assert.Equal(6, bot.Level);
            Assert.Equal(new[] { level + 1 }, levels);
            // One point was spent on Strength, so the level-up gave three: points - 1 + 3 = points
            // + 2.
            Assert.Equal(points + 2, stats.StatPointsAvailable);
            Assert.StartsWith($"Seviye atladın! Lv.{level + 1}", Messages.Last());
            Assert.Equal(stats.GetComponent<Health>().Max, stats.GetComponent<Health>().Current);
        }

        [Fact]
        public void A_stat_point_is_refused_without_points_and_an_unknown_stat_is_ignored()
        {
            var stats = Login<PlayerStats>("Selin", 0, -8);
            // The raw stat value 5 is ignored, and Wisdom stays at 0.
            stats.ServerAddStat(5);
            Assert.Equal(0, stats.Stat(StatKind.Wisdom));
            // At level 1 there are no stat points, so Vitality is refused.
            stats.ServerSetLevel(1);
            stats.ServerAddStat((byte)StatKind.Vitality);
            Assert.Equal(0, stats.Stat(StatKind.Vitality));
            Assert.StartsWith("Stat puanın yok.", Messages.Last());
        }

        [Fact]
        public void A_quest_is_accepted_counts_ten_wolves_and_pays_on_turn_in()
        {
            var quests = Login<PlayerQuests>("Selin", 0, -8);
            var stats = quests.GetComponent<PlayerStats>();
            var bag = quests.GetComponent<PlayerInventory>();
            quests.ServerAccept(4, 1);
            Assert.Equal(QuestState.Active, quests.ClientState(1));

            // Ten wolf kills complete the quest; its message is found among the others by the
            // quest-name prefix.
            KillWolves(stats, 10);
            Assert.Equal(QuestState.Completed, quests.ClientState(1));
            Assert.Equal("Kurt Avı: tamamlandı! Ödül için geri dön.", Messages.Last(m => m.StartsWith("Kurt Avı")));

            long gold = stats.Gold;
            int potions = bag.ServerCountInBag(11);
            // Turning in pays 100 gold, three of item 11 and 200 exp.
            quests.ServerTurnIn(4, 1);
            Assert.Equal(QuestState.TurnedIn, quests.ClientState(1));
            Assert.Equal((gold + 100, potions + 3), (stats.Gold, bag.ServerCountInBag(11)));
            Assert.Contains("+200 EXP", Messages);
        }

        [Fact]
        public void Quests_are_refused_away_from_the_giver_below_their_level_before_completion_and_with_a_full_bag()
        {
            var quests = Login<PlayerQuests>("Kerem", 100, 100);
            // At (100, 100) the giver is out of reach.
            quests.ServerAccept(4, 1);
            Assert.Equal("Görevi veren kişiye yaklaşmalısın.", Messages.Last());
            Teleport(quests, 0, -8);
            quests.GetComponent<PlayerStats>().ServerSetLevel(2);
            // Quest 2 needs level 3, so at level 2 it is refused and stays at None.
            quests.ServerAccept(4, 2);
            Assert.Equal("Bu görev için seviye 3 gerekli.", Messages.Last());
            Assert.Equal(QuestState.None, quests.ClientState(2));

            quests.ServerAccept(4, 1);
            // Turning in before the ten kills leaves the quest Active.
            quests.ServerTurnIn(4, 1);
            Assert.Equal(QuestState.Active, quests.ClientState(1));
            KillWolves(quests, 10);
            var bag = quests.GetComponent<PlayerInventory>();
            // With the bag full the reward cannot be given, and the quest stays Completed.
            for (int slot = 0; slot < Inventory.BagSize; slot++) bag.ServerSetSlot(slot, new ItemStack(1150, 99));
            quests.ServerTurnIn(4, 1);
            Assert.Equal("Ödül için çantanda yer aç.", Messages.Last());
            Assert.Equal(QuestState.Completed, quests.ClientState(1));
        }

        /// <summary>The tomb lord, once it has gone home from a fight with an earlier test's player (and healed there).</summary>
        MonsterBrain Boss()
        {
            // The three runs give the tomb lord time to get home; Single throws unless exactly one
            // monster has TypeId 40.
            W.Run(3);
            return MonsterBrain.ServerAll.Single(m => m.Definition.TypeId == 40);
        }

        /// <summary>Kills living wolves for the player, waiting out their respawn between rounds.</summary>
        static void KillWolves(Component player, int count)
        {
            var killer = player.GetComponent<PlayerStats>().NetworkObject;
            // Each round kills the living wolves, copied with ToList first, and then waits 11
            // seconds for respawns; the check before each kill stops at exactly count, so with
            // three wolves alive ten kills take rounds of 3, 3, 3 and 1.
            for (; ; Seconds(11))
                foreach (var wolf in MonsterBrain.ServerAll.Where(m => m.Definition.TypeId == 1).Select(m => m.GetComponent<Health>()).Where(h => h.IsAlive).ToList())
                {
                    if (count-- == 0) return;
                    wolf.ServerApplyDamage(wolf.Max, killer);
                }
        }

        [Fact]
        public void A_move_too_fast_for_the_server_is_warped_back()
        {
            var arda = Login<Transform>("Arda", 0, -8);
            Login<Transform>("Kerem", 5, -8);
            W.Run(10);
            // A one-unit step set on the client is kept by the server.
            arda.position = new Vector3(1, 0, -8);
            W.Run(10);
            Assert.Equal(new Vector3(1, 0, -8), arda.position);

            // A 59-unit jump in the same time is too fast, and the server puts Arda back at (1, 0,
            // -8).
            arda.position = new Vector3(60, 0, -8);
            W.Run(10);
            Assert.Equal(new Vector3(1, 0, -8), arda.position);
        }
    }
}
