using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Valberex.Shared;

namespace Valberex.Services
{
    /// <summary>
    /// The game server's client of the account service; every call sends the server key.
    /// </summary>
    public sealed class GameServerApi
    {
        private readonly string _url;
        private readonly string _serverKey;

        public GameServerApi(string accountServiceUrl, string serverKey)
        {
            _url = accountServiceUrl;
            _serverKey = serverKey ?? "";
        }

        /// <summary>A join ticket is good for one redeem.</summary>
        public Task<ApiResult<CharacterData>> RedeemAsync(string ticket)
            => Send<CharacterData>(HttpMethod.Post, "/game/tickets/redeem", new { Ticket = ticket ?? "" });

        /// <summary>Only the live fields are stored: name, class, nation and clan stay as the service has them.</summary>
        public Task<ApiResult<CharacterData>> SaveCharacterAsync(CharacterData data)
            => Send<CharacterData>(HttpMethod.Put, $"/game/characters/{data.Id}", data);

        public Task<ApiResult<ClanDto>> CreateClanAsync(string name, long characterId)
            => Send<ClanDto>(HttpMethod.Post, "/game/clans", new { Name = name, CharacterId = characterId });

        public Task<ApiResult<ClanDto>> AddClanMemberAsync(long clanId, long characterId)
            => Send<ClanDto>(HttpMethod.Post, $"/game/clans/{clanId}/members", new { CharacterId = characterId });

        /// <summary>A null Value means the clan was disbanded by this removal.</summary>
        public Task<ApiResult<ClanDto>> RemoveClanMemberAsync(long clanId, long characterId)
            => Send<ClanDto>(HttpMethod.Delete, $"/game/clans/{clanId}/members/{characterId}");

        public Task<ApiResult<ClanDto>> GetClanAsync(long clanId)
            => Send<ClanDto>(HttpMethod.Get, $"/game/clans/{clanId}");

        /// <summary>The name is matched without regard to case.</summary>
        public Task<ApiResult<CharacterSummaryDto>> FindCharacterAsync(string name)
            => Send<CharacterSummaryDto>(HttpMethod.Get, "/game/characters/by-name/" + Uri.EscapeDataString(name ?? ""));

        public Task<ApiResult<List<GameConfigEntry>>> ConfigAsync()
            => Send<List<GameConfigEntry>>(HttpMethod.Get, "/game/config");

        /// <summary>Pending commands come back on every fetch until they are reported done.</summary>
        public Task<ApiResult<List<AdminCommandDto>>> AdminCommandsAsync()
            => Send<List<AdminCommandDto>>(HttpMethod.Get, "/game/admin-commands");

        public Task<ApiResult<AdminCommandDone>> AdminCommandDoneAsync(long id, bool applied)
            => Send<AdminCommandDone>(HttpMethod.Post, $"/game/admin-commands/{id}/done", new AdminCommandDone { Applied = applied });

        private Task<ApiResult<T>> Send<T>(HttpMethod method, string path, object body = null)
            => ServiceHttp.SendAsync<T>(method, _url, path, body, _serverKey);
    }
}
