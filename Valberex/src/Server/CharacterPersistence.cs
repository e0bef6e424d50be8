using Valberex.Network;
using Valberex.Services;
using Valberex.Shared;

namespace Valberex.Server
{
    /// <summary>
    /// A character's state between a body in the world and the stored <see cref="CharacterData"/>.
    /// </summary>
    public static class CharacterPersistence
    {
        private static GameServerApi _api;

        /// <summary>
        /// A player's body leaves the world for good (logout, kick, a dropped connection): its live
        /// state over the data it was loaded from goes back to the account service. Bots are never
        /// stored.
        /// </summary>
        public static void Save(PlayerIdentity body, CharacterData data)
        {
            if (body.IsBot) return;
            ApplyLiveState(body, data);
            _api ??= new GameServerApi(ServerConfig.Instance.AccountServiceUrl, ServerConfig.Instance.ServerKey);
            _ = _api.SaveCharacterAsync(data);
        }

        /// <summary>
        /// A second login while the old body is still in the world: what that body won since the
        /// last save (level, gold, items, quests...) is copied over the freshly redeemed data, so the
        /// new body goes on from it. Clan and name stay as the account service sent them.
        /// </summary>
        public static void ApplyLiveState(PlayerIdentity existing, CharacterData data)
        {
            var stats = existing.GetComponent<PlayerStats>();
            data.Level = stats.Level;
            data.Exp = stats.Exp;
            data.Gold = stats.Gold;
            data.NationalPoints = stats.NationalPoints;
            data.DailyBossDay = stats.ServerDailyBossDay;
            data.StatStrength = stats.Stat(StatKind.Strength);
            data.StatVitality = stats.Stat(StatKind.Vitality);
            data.StatDexterity = stats.Stat(StatKind.Dexterity);
            data.StatIntelligence = stats.Stat(StatKind.Intelligence);
            data.StatWisdom = stats.Stat(StatKind.Wisdom);
            data.Masteries = stats.ServerMasteries.Pack();
            data.Health = existing.GetComponent<Health>().Current;

            data.Items = existing.GetComponent<PlayerInventory>().ServerSnapshot();
            data.Quests = existing.GetComponent<PlayerQuests>().ServerSnapshot();
            data.Skills = existing.GetComponent<PlayerSkills>().ServerSnapshot();
            data.Friends = existing.GetComponent<PlayerFriends>().ServerSnapshot();
            var dungeon = existing.GetComponent<PlayerDungeon>();
            data.DungeonLedger = dungeon.ServerSnapshot();

            // A body inside a dungeon copy keeps the stored place: the copy is left when the old
            // body goes, and its rooms with it.
            if (dungeon.ServerCopy != null) return;
            var position = existing.transform.position;
            data.X = position.x;
            data.Y = position.y;
            data.Z = position.z;
        }
    }
}
