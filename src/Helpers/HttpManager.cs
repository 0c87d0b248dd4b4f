/*
 * Performs HTTP requests for bots and always answers with a JSON string describing either the
 * response or the failure, never throwing. FetchAsync reads a URL and an options object (method,
 * headers, body, auth) and sends the request through one lazily built shared client. It caps the
 * response size while streaming the body, then tries to parse that body as JSON. The client's
 * connect hook resolves host names itself and, when the Fetch settings ask for it, drops any
 * address IsPrivate reports before opening a socket. Error produces the failure shape with the
 * same fields as a success reply, so callers read a single format.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zalrerel.BotManager.Libs;

namespace Zalrerel.BotManager.Core.Helpers
{
    /// <summary>
    /// Botlara açık dış HTTP köprüsü. İstemci tüm URL'ler için bir kez kurulur
    /// ve DNS çözümü bağlantı kurulurken yerel/özel adresleri elediği için
    /// DNS yeniden bağlama (DNS rebinding) ile yerel erişim pratikte kapanır.
    /// </summary>
    public static class HttpManager
    {
        /// <summary>
        /// Built on the first FetchAsync call, so the Fetch settings it captures (timeout, network
        /// blocking) are read once; later changes to them are not seen by this client.
        /// </summary>
        private static readonly Lazy<HttpClient> _client = new(CreateClient);

        private static HttpClient CreateClient()
        {
            var fetch = AppSettings.Current.Fetch;
            var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = 5,
                AutomaticDecompression = DecompressionMethods.All,
                ConnectCallback = async (ctx, ct) =>
                {
                    // The handler runs this hook for every new connection, including those opened
                    // after a redirect, so each host the request reaches is resolved and filtered
                    // here.
                    var addresses = await Dns.GetHostAddressesAsync(ctx.DnsEndPoint.Host, ct);
                    if (fetch.BlockPrivateNetworks)
                        addresses = addresses.Where(a => !IsPrivate(a)).ToArray();

                    // If filtering removed every address, or resolution returned none, the
                    // connection fails with this message instead of falling back to anything else.
                    if (addresses.Length == 0)
                        throw new HttpRequestException($"'{ctx.DnsEndPoint.Host}' yerel ağ adresine çıkıyor; botların yerel ağa erişimi kapalı.");

                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    try
                    {
                        // Given a list of addresses, ConnectAsync tries them in turn. On failure
                        // the socket is disposed before rethrowing; on success the returned stream
                        // owns the socket and closes it later.
                        await socket.ConnectAsync(addresses, ctx.DnsEndPoint.Port, ct);
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch
                    {
                        socket.Dispose();
                        throw;
                    }
                }
            };
            var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(Math.Max(1, fetch.TimeoutSeconds))
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd($"ZalrerelBotManager/{Config.VERSION_NUMBER}");
            return client;
        }

        /// <summary>loopback, özel ağ (RFC1918), link-local, CGNAT ve çok noktaya yayın adresleri.</summary>
        internal static bool IsPrivate(IPAddress ip)
        {
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any))
                return true;

            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                var b = ip.GetAddressBytes();
                return b[0] == 10
                    || b[0] == 127
                    || b[0] == 0
                    || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                    || (b[0] == 192 && b[1] == 168)
                    || (b[0] == 169 && b[1] == 254)
                    || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                    || b[0] >= 224; // çok noktaya yayın / ayrılmış
            }
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                var b = ip.GetAddressBytes();
                // Unique-local example: fd12:: has a first byte of 0xFD, and 0xFD & 0xFE = 0xFC,
                // so it is private. Address families other than IPv4 and IPv6 reach the final
                // false.
                return ip.IsIPv6LinkLocal
                    || ip.IsIPv6SiteLocal
                    || ip.IsIPv6Multicast
                    || (b[0] & 0xFE) == 0xFC; // unique-local
            }
            return false;
        }

        /// <summary>Botun isteği: API çağrısı buradan geçer, dönüş her zaman tek bir JSON nesnesidir.</summary>
        public static async Task<string> FetchAsync(string url, string optionsJson, CancellationToken ct)
        {
            try
            {
                // Relative URLs and schemes other than http and https are rejected before any
                // options are parsed.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                    return Error("Geçersiz adres: yalnız http/https desteklenir.");

                // A malformed options string throws here and becomes an error reply via the
                // general catch. The method defaults to GET and is uppercased, so "post" becomes
                // POST.
                var options = string.IsNullOrWhiteSpace(optionsJson) ? new JObject() : JObject.Parse(optionsJson);
                var method = new HttpMethod((options["method"]?.ToString() ?? "GET").ToUpperInvariant());

                using var request = new HttpRequestMessage(method, uri);

                string? contentType = null;
                if (options["headers"] is JObject headers)
                {
                    foreach (var prop in headers.Properties())
                    {
                        // Content-Type is held back because it can only be set on request.Content,
                        // so it takes effect only when a body is sent. Other headers are added
                        // without validation, and any the request header collection refuses are
                        // dropped silently.
                        if (prop.Name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                            contentType = prop.Value.ToString();
                        else
                            request.Headers.TryAddWithoutValidation(prop.Name, prop.Value.ToString());
                    }
                }

                // İçeriği yalnız Content-Type taşır: varsayılan JSON, string ise metin olarak gider.
                var body = options["body"];
                // A body is sent only when it is present, is not JSON null and the method is
                // neither GET nor HEAD. For example, body "hi" is sent as text/plain hi, and body
                // {"a":1} is sent compact as application/json; a Content-Type header overrides
                // either default.
                if (body != null && body.Type != JTokenType.Null && method != HttpMethod.Get && method != HttpMethod.Head)
                {
                    var isText = body.Type == JTokenType.String;
                    var content = isText ? body.ToString() : body.ToString(Formatting.None);
                    request.Content = new StringContent(content, Encoding.UTF8);
                    request.Content.Headers.ContentType =
                        new System.Net.Http.Headers.MediaTypeHeaderValue(contentType ?? (isText ? "text/plain" : "application/json"));
                }

                if (options["auth"] is JObject auth)
                {
                    // Missing username or password fields interpolate as empty text, so the pair
                    // becomes ":" before it is UTF-8 encoded and Base64 encoded.
                    var raw = $"{auth["username"]}:{auth["password"]}";
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                        "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(raw)));
                }

                // ResponseHeadersRead returns as soon as the headers arrive, so the size checks
                // below run before the body is buffered.
                using var response = await _client.Value.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

                // For example, MaxResponseKb 512 gives 524288 bytes, and zero or below gives 1024.
                // The declared length is checked first; the read loop enforces the same limit when
                // the length is missing or understated.
                var maxBytes = Math.Max(1, AppSettings.Current.Fetch.MaxResponseKb) * 1024;
                if (response.Content.Headers.ContentLength > maxBytes)
                    return Error($"Yanıt çok büyük ({response.Content.Headers.ContentLength} bayt, sınır {maxBytes}).");

                await using var stream = await response.Content.ReadAsStreamAsync(ct);
                using var ms = new MemoryStream();
                var buffer = new byte[16 * 1024];
                int read;
                while ((read = await stream.ReadAsync(buffer, ct)) > 0)
                {
                    // The check runs before each chunk is written, so the buffer never grows past
                    // maxBytes.
                    if (ms.Length + read > maxBytes)
                        return Error($"Yanıt {maxBytes} bayt sınırını aşıyor.");
                    ms.Write(buffer, 0, read);
                }

                // The body is decoded as UTF-8 whatever charset the server declares. text always
                // holds the raw body, while data stays null for an empty or non-JSON body.
                var text = Encoding.UTF8.GetString(ms.ToArray());
                JToken? data = null;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    try { data = JToken.Parse(text); } catch { /* JSON değilse metin olarak döner */ }
                }

                var responseHeaders = new JObject();
                // Names are lowercased and repeated values joined with ", ". If a name appears in
                // both collections, the content header's value wins because it is assigned later.
                foreach (var header in response.Headers.Concat(response.Content.Headers))
                    responseHeaders[header.Key.ToLowerInvariant()] = string.Join(", ", header.Value);

                // A non-2xx status still yields a full reply with ok false, the real status and
                // error null; status 0 appears only when no response was obtained.
                return JsonConvert.SerializeObject(new
                {
                    ok = response.IsSuccessStatusCode,
                    status = (int)response.StatusCode,
                    statusText = response.ReasonPhrase,
                    headers = responseHeaders,
                    text,
                    data,
                    error = (string?)null
                });
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // A client timeout surfaces as TaskCanceledException while the caller's token is
                // not cancelled. Caller cancellation goes to the general catch instead and also
                // returns an error reply rather than throwing.
                return Error("Zaman aşımı.");
            }
            catch (Exception ex)
            {
                return Error(ex.Message);
            }
        }

        /// <summary>
        /// Uses the same field names as a success reply, so callers can always test ok and error.
        /// </summary>
        private static string Error(string message) => JsonConvert.SerializeObject(new
        {
            ok = false,
            status = 0,
            statusText = "Network Error",
            headers = new JObject(),
            text = "",
            data = (object?)null,
            error = message
        });
    }
}
