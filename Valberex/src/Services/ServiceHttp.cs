using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Valberex.Services
{
    /// <summary>
    /// JSON over HTTP to the account service. A refused call carries {"error": "code"} in its body;
    /// a 2xx body of "null" or nothing gives a null Value.
    /// </summary>
    internal static class ServiceHttp
    {
        public const string ServerKeyHeader = "X-Server-Key";

        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public static async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string baseUrl, string path,
            object body = null, string serverKey = null)
        {
            string url = (baseUrl ?? "").TrimEnd('/') + path;
            try
            {
                using var request = new HttpRequestMessage(method, url);
                if (serverKey != null) request.Headers.Add(ServerKeyHeader, serverKey);
                if (body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                using HttpResponseMessage response = await Client.SendAsync(request);
                string text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    return ApiResult<T>.Fail(ErrorOf(text) ?? "http_" + (int)response.StatusCode);
                T value = string.IsNullOrWhiteSpace(text) ? default : JsonConvert.DeserializeObject<T>(text);
                return ApiResult<T>.Success(value);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException
                                      || e is JsonException || e is UriFormatException || e is InvalidOperationException)
            {
                return ApiResult<T>.Fail("network");
            }
        }

        private static string ErrorOf(string text)
        {
            try
            {
                return JObject.Parse(text).Value<string>("error");
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
