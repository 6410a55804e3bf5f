// Stand-in for the ShippingEasy .NET client library (not available here): HTTP client, request signing, responses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using ShippingEasy.Responses;

namespace ShippingEasy
{
    public static class Serialization
    {
        public static readonly JsonSerializerSettings Settings = new()
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore
        };
    }

    // HMAC-SHA256 (lowercase hex) under the API secret of "METHOD&path&name=value&...(sorted, no signature)&body".
    public class Signature
    {
        private readonly string _secret;
        private readonly string _plainText;

        public Signature(string secret, string method, string path, IDictionary<string, string> queryParams, string body)
        {
            _secret = secret ?? "";
            var query = queryParams.Where(p => p.Key != "api_signature" && p.Key != "x-se-signature")
                .OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key}={p.Value}");
            _plainText = $"{method.ToUpperInvariant()}&{path}&{string.Join("&", query)}&{body}";
        }

        public string ToPlainTextString() => _plainText;

        public override string ToString() =>
            Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(_secret), Encoding.UTF8.GetBytes(_plainText)));
    }

    // Checks the x-se-signature that ShippingEasy puts in the query of its callbacks.
    public class Authenticator
    {
        private readonly string _apiSecret;

        public Authenticator(string apiSecret) => _apiSecret = apiSecret;

        public bool Verify(string method, string path, string queryString, string body)
        {
            var query = new Dictionary<string, string>();
            foreach (var pair in (queryString ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var i = pair.IndexOf('=');
                query[WebUtility.UrlDecode(i < 0 ? pair : pair[..i])] = i < 0 ? "" : WebUtility.UrlDecode(pair[(i + 1)..]);
            }
            return query.TryGetValue("x-se-signature", out var given) && CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(given), Encoding.UTF8.GetBytes(new Signature(_apiSecret, method, path, query, body).ToString()));
        }
    }

    public class Client
    {
        private static readonly HttpClient _http = new();
        private readonly string _apiKey;
        private readonly string _apiSecret;
        private readonly Uri _baseUri;

        public Client(string apiKey, string apiSecret, string baseUrl)
        {
            _apiKey = apiKey;
            _apiSecret = apiSecret;
            _baseUri = new Uri((baseUrl ?? "https://app.shippingeasy.com/").TrimEnd('/') + "/");
        }

        public Task<ApiResponse> CreateOrderAsync(string storeKey, Order order) =>
            SendAsync<ApiResponse>(HttpMethod.Post, $"api/stores/{Uri.EscapeDataString(storeKey)}/orders",
                new(), JsonConvert.SerializeObject(new { order }, Serialization.Settings));

        public Task<ApiResponse> CancelOrderAsync(string storeKey, string externalOrderId) =>
            SendAsync<ApiResponse>(HttpMethod.Post,
                $"api/stores/{Uri.EscapeDataString(storeKey)}/orders/{Uri.EscapeDataString(externalOrderId)}/cancellations", new(), "");

        public Task<OrdersResponse> GetOrdersAsync(OrderQuery query)
        {
            var q = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(query.StoreKey)) q["store_key"] = query.StoreKey;
            if (!string.IsNullOrEmpty(query.Status)) q["status"] = query.Status;
            if (query.Page != null) q["page"] = query.Page.ToString();
            if (query.ResultsPerPage != null) q["per_page"] = query.ResultsPerPage.ToString();
            if (query.LastUpdated != null) q["last_updated_at"] = query.LastUpdated.Value.ToString("yyyy-MM-dd'T'HH:mm:sszzz");
            return SendAsync<OrdersResponse>(HttpMethod.Get, "api/orders", q, "");
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string relativePath, Dictionary<string, string> query, string body)
            where T : ApiResponse, new()
        {
            var uri = new Uri(_baseUri, relativePath);
            query["api_key"] = _apiKey;
            query["api_timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            query["api_signature"] = new Signature(_apiSecret, method.Method, uri.AbsolutePath, query, body).ToString();
            var url = uri.GetLeftPart(UriPartial.Path) + "?" +
                string.Join("&", query.Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value ?? "")}"));
            using var request = new HttpRequestMessage(method, url);
            if (method != HttpMethod.Get) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await _http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            var result = new T
            {
                Success = response.IsSuccessStatusCode,
                HttpResponse = new RawResponse { Status = (int)response.StatusCode, Body = text }
            };
            if (!result.Success)
                result.Errors = ErrorText(text, response);
            else if (text.TrimStart().StartsWith('{'))
                JsonConvert.PopulateObject(text, result, Serialization.Settings);
            return result;
        }

        // The "errors" of the body ({"errors":[{"message":..}]} or strings) joined; else the body; else the status.
        private static string ErrorText(string body, HttpResponseMessage response)
        {
            try
            {
                var errors = JObject.Parse(body)["errors"];
                if (errors is JArray list && list.Count > 0)
                    return string.Join("; ", list.Select(e => e is JObject o ? (string)o["message"] ?? o.ToString(Formatting.None) : (string)e));
                if (errors != null) return errors.ToString(Formatting.None);
            }
            catch (JsonException) { }
            return string.IsNullOrWhiteSpace(body) ? $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}" : body;
        }
    }
}

namespace ShippingEasy.Responses
{
    public class RawResponse
    {
        public int Status { get; set; }
        public string Body { get; set; } = "";
    }

    public class ApiResponse
    {
        [JsonIgnore] public bool Success { get; set; }
        [JsonIgnore] public string Errors { get; set; }
        [JsonIgnore] public RawResponse HttpResponse { get; set; }
    }

    public class Meta
    {
        public int CurrentPage { get; set; }
        public int? NextPage { get; set; }
        public int TotalCount { get; set; }
    }

    public class OrdersResponse : ApiResponse
    {
        public Meta Meta { get; set; }
        public List<Order> Orders { get; set; } = new();
    }
}
