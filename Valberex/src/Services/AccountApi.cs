using System.Net.Http;
using System.Threading.Tasks;
using Valberex.Shared;

namespace Valberex.Services
{
    /// <summary>
    /// The client's calls to the account service; these are public and carry no server key.
    /// </summary>
    public sealed class AccountApi
    {
        private readonly string _url;

        public AccountApi(string url)
        {
            _url = url;
        }

        public Task<ApiResult<RankingsDto>> GetRankingsAsync()
            => ServiceHttp.SendAsync<RankingsDto>(HttpMethod.Get, _url, "/rankings");
    }
}
