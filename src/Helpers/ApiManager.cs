/*
 * Logs a bot into the API with an API key and a bot token, then keeps the session cookies the
 * server sets and the bot's identity read from the JSON reply. One HttpClient shares a single
 * CookieContainer, so cookies from the login POST land in the container and are then joined into
 * CookieHeader for callers that open other connections. CookieHeader, BotUserKey and BotNickname
 * hold usable values only after LoginBotAsync returns true. Every failure is reported as false
 * with a reason in LastError, never as an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Zalrerel.BotManager.Libs;

namespace Zalrerel.BotManager.Core.Helpers
{
    /// <summary>
    /// Bot login ve logout: bot token ile login olunur, oturum çerezleri
    /// birleştirilerek tek bir başlık halinde tutulur.
    /// </summary>
    public sealed class ApiManager : IDisposable
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Owned by this instance and filled from each response's Set-Cookie headers, so cookies
        /// from an earlier login are still present on later calls.
        /// </summary>
        private readonly CookieContainer _cookieContainer = new CookieContainer();

        /// <summary>Oturum sonrası "Cookie:" başlığı.</summary>
        public string CookieHeader { get; private set; } = "";
        public string BotUserKey { get; private set; } = "";
        public string BotNickname { get; private set; } = "";
        /// <summary>
        /// Cleared at the start of each login and set on every failing path; LogoutAsync never
        /// changes it.
        /// </summary>
        public string LastError { get; private set; } = "";

        public ApiManager()
        {
            var handler = new HttpClientHandler
            {
                CookieContainer = _cookieContainer,
                UseCookies = true,
                AllowAutoRedirect = false
            };
            // When this timeout expires the request throws a TaskCanceledException that is not
            // tied to the caller's token, so it falls to the general catch and its message ends up
            // in LastError.
            _httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"ZalrerelBotManager/{Config.VERSION_NUMBER}");
        }

        public async Task<bool> LoginBotAsync(string apiKey, string botToken, CancellationToken ct = default)
        {
            LastError = "";
            try
            {
                var baseUrl = AppSettings.Current.ApiBaseUrl;
                // The API key travels escaped in the query string, while the bot token goes in the
                // form body.
                var url = baseUrl + "/api/v1/login?api_key=" + Uri.EscapeDataString(apiKey);
                using var form = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("bot_token", botToken)
                });
                using var response = await _httpClient.PostAsync(url, form, ct);
                var body = await response.Content.ReadAsStringAsync(ct);

                if (!response.IsSuccessStatusCode)
                {
                    LastError = response.StatusCode == HttpStatusCode.Unauthorized
                        ? "401 Unauthorized: bot token veya API key hatalı ya da bu API key botun sahibine ait değil."
                        : $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
                    return false;
                }

                JObject json;
                try
                {
                    json = JObject.Parse(body);
                }
                catch
                {
                    LastError = "Sunucu JSON yerine beklenmeyen bir yanıt döndü.";
                    return false;
                }
                // Both identity values are stored before the session check, so they can hold data
                // even when the method returns false.
                BotUserKey = json["data"]?["you_are"]?["user_key"]?.ToString() ?? "";
                BotNickname = json["data"]?["you_are"]?["nickname"]?.ToString() ?? "";

                // Only cookies the container would send to the base URL are read, and a session is
                // recognised only if a cookie name ends with usr_data (case-sensitive). For
                // example, cookies sid=1 and x_usr_data=2 give CookieHeader "sid=1; x_usr_data=2".
                var cookies = _cookieContainer.GetCookies(new Uri(baseUrl)).Cast<Cookie>().ToList();
                var hasSession = cookies.Any(c => c.Name.EndsWith("usr_data", StringComparison.Ordinal));
                CookieHeader = string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value));

                if (string.IsNullOrEmpty(BotUserKey) || !hasSession)
                {
                    LastError = "Login başarılı ama oturum çerezi ya da bot kullanıcı anahtarı alınamadı.";
                    return false;
                }
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation through the caller's token lands here; other cancellations
                // fall to the general handler below.
                LastError = "İptal edildi.";
                return false;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Best-effort sign-out with its own 5-second limit: it sends an empty form, ignores the
        /// response status and swallows every error, so it can be awaited during shutdown without
        /// throwing.
        /// </summary>
        public async Task LogoutAsync(string apiKey)
        {
            try
            {
                var url = AppSettings.Current.ApiBaseUrl + "/api/v1/logout?api_key=" + Uri.EscapeDataString(apiKey);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using var content = new FormUrlEncodedContent(Array.Empty<KeyValuePair<string, string>>());
                using var response = await _httpClient.PostAsync(url, content, cts.Token);
            }
            catch { /* kapanışta hatayı yut */ }
        }

        /// <summary>
        /// The client was built with the default handler ownership, so disposing it also disposes
        /// the handler, and no further login is possible afterwards.
        /// </summary>
        public void Dispose() => _httpClient.Dispose();
    }
}
