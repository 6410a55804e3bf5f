// Stand-in for ShippingEasy's web API (not reachable here): a small ASP.NET Core program on loopback. It keeps the orders
// it is sent per store key in memory, answers the replacement client of stubs/ShippingEasy, and, in place of ShippingEasy's
// page where a label is bought, takes shipments and sends the signed shipment notification to the store's callback URL.
// Options (command line or configuration): --urls, --ApiKey, --ApiSecret, --CallbackUrl (none: no notification is sent).
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ShippingEasy;

namespace ShippingEasyServer
{
    public static class ServerProgram
    {
        private static readonly HttpClient _callbackClient = new() { Timeout = TimeSpan.FromSeconds(60) };

        public static Task Main(string[] args) => Build(args).RunAsync();

        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var apiKey = app.Configuration["ApiKey"] ?? "";
            var apiSecret = app.Configuration["ApiSecret"] ?? "";
            var callbackUrl = app.Configuration["CallbackUrl"];
            var stores = new Dictionary<string, List<Order>>(); // store key -> orders; used only under lock (stores)

            Order Find(string storeKey, string id) =>
                stores.TryGetValue(storeKey, out var list) ? list.Find(o => o.ExternalOrderIdentifier == id) : null;

            // Every request carries api_key, api_timestamp and api_signature in its query; the body is kept for the handlers.
            app.Use(async (ctx, next) =>
            {
                var body = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
                ctx.Items["body"] = body;
                var query = ctx.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
                var error = query.GetValueOrDefault("api_key") != apiKey ? "Invalid API key."
                    : query.GetValueOrDefault("api_signature") != new Signature(apiSecret, ctx.Request.Method, ctx.Request.Path.Value, query, body).ToString()
                        ? "Invalid API signature." : null;
                if (error == null) await next();
                else await Error(401, error).ExecuteAsync(ctx);
            });

            // Body {"order":{...}} -> 201 {"order":{...}}.
            app.MapPost("/api/stores/{storeKey}/orders", (string storeKey, HttpContext ctx) =>
            {
                var order = Read<OrderEnvelope>(ctx)?.Order;
                if (string.IsNullOrWhiteSpace(order?.ExternalOrderIdentifier))
                    return Error(422, "Order: external_order_identifier is required.");
                lock (stores)
                {
                    if (Find(storeKey, order.ExternalOrderIdentifier) != null)
                        return Error(422, $"Order {order.ExternalOrderIdentifier} already exists in store {storeKey}.");
                    order.OrderStatus ??= "awaiting_shipment";
                    order.UpdatedAt = DateTimeOffset.UtcNow;
                    order.Shipments.Clear();
                    (stores.TryGetValue(storeKey, out var list) ? list : stores[storeKey] = new()).Add(order);
                    return Json(201, new { order });
                }
            });

            app.MapPost("/api/stores/{storeKey}/orders/{id}/cancellations", (string storeKey, string id) =>
            {
                lock (stores)
                {
                    var order = Find(storeKey, id);
                    if (order == null) return Error(404, $"Order {id} not found in store {storeKey}.");
                    order.OrderStatus = "cancelled";
                    order.UpdatedAt = DateTimeOffset.UtcNow;
                    return Json(200, new { order });
                }
            });

            // Query status, store_key, last_updated_at (orders updated at or after it), page (from 1), per_page (50).
            app.MapGet("/api/orders", (HttpRequest request) =>
            {
                string status = request.Query["status"], storeKey = request.Query["store_key"], since = request.Query["last_updated_at"];
                var page = int.TryParse(request.Query["page"], out var p) && p > 0 ? p : 1;
                var perPage = int.TryParse(request.Query["per_page"], out var n) && n > 0 ? n : 50;
                var after = DateTimeOffset.MinValue;
                if (!string.IsNullOrEmpty(since) && !DateTimeOffset.TryParse(since, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out after))
                    return Error(400, "Invalid last_updated_at.");
                lock (stores)
                {
                    var found = stores.Where(s => string.IsNullOrEmpty(storeKey) || s.Key == storeKey).SelectMany(s => s.Value)
                        .Where(o => (string.IsNullOrEmpty(status) || o.OrderStatus == status) && o.UpdatedAt >= after).ToList();
                    int? nextPage = (long)page * perPage < found.Count ? page + 1 : null;
                    return Json(200, new
                    {
                        orders = found.Skip((page - 1) * perPage).Take(perPage),
                        meta = new JObject { ["current_page"] = page, ["per_page"] = perPage, ["total_count"] = found.Count, ["next_page"] = nextPage }
                    });
                }
            });

            // In place of the label page. Body {"tracking_number","carrier_key","carrier_service_key","shipment_cost" (cents)},
            // signed like every request. The order keeps its status ("awaiting_shipment"): the plug-in's sync lists only
            // orders of that status and reads their shipments from that list, so an order moved to "shipped" here could
            // never bring its shipment back by the sync when the callback is off; listing it again is harmless, as the
            // plug-in skips a tracking number the order already has.
            app.MapPost("/api/stores/{storeKey}/orders/{id}/shipments", async (string storeKey, string id, HttpContext ctx) =>
            {
                var shipment = Read<Shipment>(ctx);
                if (string.IsNullOrWhiteSpace(shipment?.tracking_number)) return Error(422, "Shipment: tracking_number is required.");
                string notification;
                lock (stores)
                {
                    var order = Find(storeKey, id);
                    if (order == null) return Error(404, $"Order {id} not found in store {storeKey}.");
                    if (order.OrderStatus == "cancelled") return Error(422, $"Order {id} is cancelled.");
                    shipment.Orders.Clear();
                    order.Shipments.Add(shipment);
                    order.UpdatedAt = DateTimeOffset.UtcNow;
                    notification = JsonConvert.SerializeObject(new ShipmentNotificationCallback
                    {
                        Shipment = new Shipment
                        {
                            tracking_number = shipment.tracking_number,
                            carrier_key = shipment.carrier_key,
                            carrier_service_key = shipment.carrier_service_key,
                            shipment_cost = shipment.shipment_cost,
                            Orders = { order }
                        }
                    }, Serialization.Settings);
                }
                if (!string.IsNullOrWhiteSpace(callbackUrl)) await NotifyAsync(callbackUrl, apiSecret, notification, app.Logger);
                return Json(201, new { shipment });
            });

            return app;
        }

        // POSTs {"shipment":{...,"orders":[order]}} to the callback URL with api_timestamp and x-se-signature (a Signature
        // over the URL's path and its whole query) added to the query, as Authenticator.Verify on the store's side checks it.
        // Awaited before the shipment is answered, so the store has handled it by then.
        private static async Task NotifyAsync(string callbackUrl, string apiSecret, string body, ILogger log)
        {
            var uri = new Uri(callbackUrl);
            var query = QueryHelpers.ParseQuery(uri.Query).ToDictionary(q => q.Key, q => q.Value.ToString());
            query["api_timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            query["x-se-signature"] = new Signature(apiSecret, "POST", uri.AbsolutePath, query, body).ToString();
            try
            {
                using var response = await _callbackClient.PostAsync(QueryHelpers.AddQueryString(uri.GetLeftPart(UriPartial.Path), query),
                    new StringContent(body, Encoding.UTF8, "application/json"));
                log.LogInformation("Shipment notification to {Url}: {Status}", callbackUrl, (int)response.StatusCode);
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Shipment notification to {Url} failed", callbackUrl);
            }
        }

        private static T Read<T>(HttpContext ctx) where T : class
        {
            try { return JsonConvert.DeserializeObject<T>((string)ctx.Items["body"], Serialization.Settings); }
            catch (JsonException) { return null; }
        }

        private static IResult Json(int status, object value) =>
            Results.Content(JsonConvert.SerializeObject(value, Serialization.Settings), "application/json", Encoding.UTF8, status);

        private static IResult Error(int status, string message) => Json(status, new { errors = new[] { new { message } } });

        private class OrderEnvelope
        {
            public Order Order { get; set; }
        }
    }
}
