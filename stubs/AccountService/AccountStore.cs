// Stand-in of the account web service: characters, join tickets, clans, config rows and admin
// commands held in memory, seeded from seed.json; nothing is written back to disk.
using System.Security.Cryptography;
using Valberex.Shared;

namespace AccountService
{
    public sealed class Seed
    {
        public string ServerKey { get; set; } = "";
        /// <summary>Where the login sends players: the game server's address.</summary>
        public string GameHost { get; set; } = "127.0.0.1";
        public int GamePort { get; set; }
        public List<CharacterData> Characters { get; set; } = new List<CharacterData>();
        public List<SeedClan> Clans { get; set; } = new List<SeedClan>();
        public List<GameConfigEntry> Config { get; set; } = new List<GameConfigEntry>();
    }

    /// <summary>The nation is the leader's; members are character ids, the leader among them.</summary>
    public sealed class SeedClan
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public long LeaderCharacterId { get; set; }
        public long Points { get; set; }
        public List<long> Members { get; set; } = new List<long>();
    }

    public sealed class ServiceError : Exception
    {
        public int Status { get; }
        public string Code { get; }

        public ServiceError(int status, string code) : base(code)
        {
            Status = status;
            Code = code;
        }
    }

    public sealed class JoinTicketDto
    {
        public string Host { get; set; } = "";
        public int Port { get; set; }
        public string JoinTicket { get; set; } = "";
        public long CharacterId { get; set; }
    }

    public sealed class AdminCommandState
    {
        public AdminCommandDto Command { get; set; }
        public bool Done { get; set; }
        public bool Applied { get; set; }
    }

    public sealed class AccountStore
    {
        private static readonly TimeSpan TicketLife = TimeSpan.FromMinutes(5);
        private const int RankingSize = 50;

        private readonly object _gate = new object();
        private readonly Seed _seed;
        private readonly Dictionary<long, CharacterData> _characters;
        private readonly Dictionary<long, SeedClan> _clans;
        private readonly Dictionary<string, GameConfigEntry> _config;
        private readonly Dictionary<string, (long CharacterId, DateTimeOffset Expires)> _tickets =
            new Dictionary<string, (long, DateTimeOffset)>();
        private readonly List<AdminCommandState> _commands = new List<AdminCommandState>();
        /// <summary>Ids are never reused, so a disbanded clan's id cannot name a new one.</summary>
        private long _lastClanId;

        public AccountStore(Seed seed)
        {
            _seed = seed;
            _characters = seed.Characters.ToDictionary(c => c.Id);
            _clans = seed.Clans.ToDictionary(c => c.Id);
            _config = seed.Config.ToDictionary(e => e.Key);
            _lastClanId = _clans.Count == 0 ? 0 : _clans.Keys.Max();
            foreach (var c in _characters.Values) { c.ClanId = 0; c.ClanName = ""; }
            foreach (var clan in _clans.Values)
                foreach (long id in clan.Members)
                {
                    _characters[id].ClanId = clan.Id;
                    _characters[id].ClanName = clan.Name;
                }
        }

        public JoinTicketDto IssueTicket(string name)
        {
            lock (_gate)
            {
                var character = ByName(name) ?? throw new ServiceError(404, "not_found");
                string ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                _tickets[ticket] = (character.Id, DateTimeOffset.UtcNow + TicketLife);
                return new JoinTicketDto { Host = _seed.GameHost, Port = _seed.GamePort, JoinTicket = ticket, CharacterId = character.Id };
            }
        }

        /// <summary>A ticket is removed by its first redeem, so a second one is refused.</summary>
        public CharacterData Redeem(string ticket)
        {
            lock (_gate)
            {
                if (ticket == null || !_tickets.Remove(ticket, out var entry) || entry.Expires < DateTimeOffset.UtcNow
                    || !_characters.TryGetValue(entry.CharacterId, out var character))
                    throw new ServiceError(404, "ticket_invalid");
                return character;
            }
        }

        public CharacterSummaryDto Find(string name)
        {
            lock (_gate)
            {
                var c = ByName(name) ?? throw new ServiceError(404, "not_found");
                return new CharacterSummaryDto { Id = c.Id, Name = c.Name, Class = c.Class, Nation = c.Nation, Level = c.Level };
            }
        }

        /// <summary>The live fields replace the stored ones; name, class, nation, looks, GM and clan stay.</summary>
        public CharacterData Save(long id, CharacterData data)
        {
            lock (_gate)
            {
                var c = Character(id);
                (data.Id, data.Name, data.Class, data.Nation, data.Appearance, data.IsGm, data.ClanId, data.ClanName)
                    = (c.Id, c.Name, c.Class, c.Nation, c.Appearance, c.IsGm, c.ClanId, c.ClanName);
                return _characters[id] = data;
            }
        }

        public ClanDto CreateClan(string name, long characterId)
        {
            lock (_gate)
            {
                var founder = Character(characterId);
                if (founder.ClanId != 0) throw new ServiceError(409, "in_clan");
                name = (name ?? "").Trim();
                if (name.Length == 0) throw new ServiceError(400, "name_invalid");
                if (_clans.Values.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                    throw new ServiceError(409, "name_taken");
                var clan = new SeedClan { Id = ++_lastClanId, Name = name, LeaderCharacterId = characterId };
                _clans[clan.Id] = clan;
                Enter(clan, founder);
                return ToDto(clan);
            }
        }

        public ClanDto GetClan(long clanId)
        {
            lock (_gate) return ToDto(Clan(clanId));
        }

        /// <summary>A clan holds one nation and at most ClanRules.MaxMembers of its level.</summary>
        public ClanDto AddMember(long clanId, long characterId)
        {
            lock (_gate)
            {
                var clan = Clan(clanId);
                var character = Character(characterId);
                if (character.ClanId == clanId) return ToDto(clan);
                if (character.ClanId != 0) throw new ServiceError(409, "in_clan");
                if (character.Nation != NationOf(clan)) throw new ServiceError(409, "wrong_nation");
                if (clan.Members.Count >= ClanRules.MaxMembers(ClanRules.Level(clan.Points)))
                    throw new ServiceError(409, "clan_full");
                Enter(clan, character);
                return ToDto(clan);
            }
        }

        /// <summary>
        /// The last member leaving disbands the clan (null). A leaving leader hands the lead to the
        /// longest-standing member, since the game has no other way to name a new one.
        /// </summary>
        public ClanDto RemoveMember(long clanId, long characterId)
        {
            lock (_gate)
            {
                var clan = Clan(clanId);
                if (!clan.Members.Remove(characterId)) throw new ServiceError(404, "not_member");
                if (_characters.TryGetValue(characterId, out var character))
                {
                    character.ClanId = 0;
                    character.ClanName = "";
                }
                if (clan.Members.Count == 0)
                {
                    _clans.Remove(clanId);
                    return null;
                }
                if (clan.LeaderCharacterId == characterId) clan.LeaderCharacterId = clan.Members[0];
                return ToDto(clan);
            }
        }

        public List<GameConfigEntry> Config()
        {
            lock (_gate) return _config.Values.ToList();
        }

        public GameConfigEntry SetConfig(string key, string value)
        {
            lock (_gate)
            {
                var entry = new GameConfigEntry { Key = key, Value = value ?? "", UpdatedAt = DateTimeOffset.UtcNow };
                _config[key] = entry;
                return entry;
            }
        }

        public List<AdminCommandDto> PendingCommands()
        {
            lock (_gate) return _commands.Where(s => !s.Done).Select(s => s.Command).ToList();
        }

        public AdminCommandDto AddCommand(AdminCommandDto command)
        {
            lock (_gate)
            {
                command.Id = _commands.Count + 1;
                _commands.Add(new AdminCommandState { Command = command });
                return command;
            }
        }

        public AdminCommandDone CommandDone(long id, bool applied)
        {
            lock (_gate)
            {
                var state = CommandStateOf(id);
                state.Done = true;
                state.Applied = applied;
                return new AdminCommandDone { Applied = applied };
            }
        }

        public AdminCommandState CommandState(long id)
        {
            lock (_gate) return CommandStateOf(id);
        }

        public RankingsDto Rankings()
        {
            lock (_gate)
            {
                var all = _characters.Values.Where(c => c.Id > 0).ToList();
                return new RankingsDto
                {
                    ByLevel = all.OrderByDescending(c => c.Level).ThenByDescending(c => c.Exp)
                        .Take(RankingSize).Select(Ranked).ToList(),
                    ByNationalPoints = all.OrderByDescending(c => c.NationalPoints).ThenByDescending(c => c.Level)
                        .Take(RankingSize).Select(Ranked).ToList(),
                    Clans = _clans.Values.OrderByDescending(c => c.Points).ThenByDescending(c => c.Members.Count)
                        .Take(RankingSize)
                        .Select(c => new RankedClanDto { Name = c.Name, Nation = NationOf(c), Points = c.Points, Members = c.Members.Count })
                        .ToList(),
                };
            }
        }

        private static RankedCharacterDto Ranked(CharacterData c) => new RankedCharacterDto
        {
            Name = c.Name, Class = c.Class, Nation = c.Nation, Level = c.Level, ClanName = c.ClanName ?? "", NationalPoints = c.NationalPoints,
        };

        private CharacterData ByName(string name)
            => _characters.Values.FirstOrDefault(c => string.Equals(c.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

        private CharacterData Character(long id)
            => _characters.TryGetValue(id, out var c) ? c : throw new ServiceError(404, "not_found");

        private SeedClan Clan(long id)
            => _clans.TryGetValue(id, out var c) ? c : throw new ServiceError(404, "clan_not_found");

        private AdminCommandState CommandStateOf(long id)
            => _commands.FirstOrDefault(s => s.Command.Id == id) ?? throw new ServiceError(404, "not_found");

        private Nation NationOf(SeedClan clan)
            => _characters.TryGetValue(clan.LeaderCharacterId, out var leader) ? leader.Nation : Nation.None;

        private static void Enter(SeedClan clan, CharacterData character)
        {
            clan.Members.Add(character.Id);
            character.ClanId = clan.Id;
            character.ClanName = clan.Name;
        }

        private ClanDto ToDto(SeedClan clan) => new ClanDto
        {
            Id = clan.Id,
            Name = clan.Name,
            Nation = NationOf(clan),
            LeaderCharacterId = clan.LeaderCharacterId,
            Members = clan.Members.Where(_characters.ContainsKey)
                .Select(id => new ClanMemberDto { CharacterId = id, Name = _characters[id].Name, Level = _characters[id].Level })
                .ToList(),
        };
    }
}
