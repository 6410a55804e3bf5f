using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ShippingEasyCom;
using MelveVo.Plugin.Misc.ShippingEasyCom.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using ShippingEasy;
using Xunit;
using Order = Nop.Core.Domain.Orders.Order;
using Shipment = Nop.Core.Domain.Shipping.Shipment;

namespace ShippingEasyCom.Tests
{
    /// <summary>
    /// Upload, cancel, the order events, the webhook and the sync, against the ShippingEasy API stand-in
    /// </summary>
    [Collection("host")]
    public class ShippingTests(HostFixture host)
    {
        /// <summary>
        /// UploadOrder and CancelOrder both answer JSON whose "error" property holds the message,
        /// on success as well. That is why the tests compare it with the success texts.
        /// </summary>
        private async Task<string> UploadAsync(Order order, string action = "UploadOrder") =>
            (await host.Client.GetFromJsonAsync<JsonElement>($"/Admin/ShippingEasySettings/{action}?orderId={order.Id}")).GetProperty("error").GetString();

        /// <summary>
        /// Reads up to 200 orders of the store with the given status and matches on the external
        /// identifier, which is the host's order id. It gives null when the order is not under that
        /// status.
        /// </summary>
        private static async Task<ShippingEasy.Order> ApiOrderAsync(string apiUrl, Order order, string status = "awaiting_shipment") =>
            (await new Client(HostFixture.ApiKey, HostFixture.ApiSecret, apiUrl).GetOrdersAsync(new OrderQuery { StoreKey = HostFixture.StoreKey, Status = status, ResultsPerPage = 200 }))
            .Orders.SingleOrDefault(o => o.ExternalOrderIdentifier == order.Id.ToString());

        private Task<bool> AttributeAsync(Order order, string key) => host.InScopeAsync(sp => sp.GetRequiredService<IGenericAttributeService>().GetAttributeAsync<bool>(order, key));

        private async Task<string[]> NotesAsync(Order order) => (await host.ListAsync<OrderNote>(n => n.OrderId == order.Id)).Select(n => n.Note).ToArray();

        private Task<Order> OrderAsync(Order order) => host.GetAsync<Order>(order.Id);

        /// <summary>
        /// In place of ShippingEasy's label page: a shipment of the order, signed as an API request
        /// </summary>
        private static async Task BuyLabelAsync(string apiUrl, Order order, string tracking)
        {
            // shipment_cost is in cents, so 725 must show up as 7.25 in the order note.
            var body = JsonSerializer.Serialize(new { tracking_number = tracking, carrier_key = "usps", carrier_service_key = "Priority", shipment_cost = 725 });
            var path = $"/api/stores/{HostFixture.StoreKey}/orders/{order.Id}/shipments";
            var query = new Dictionary<string, string> { ["api_key"] = HostFixture.ApiKey, ["api_timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() };
            query["api_signature"] = new Signature(HostFixture.ApiSecret, "POST", path, query, body).ToString();
            using var client = new HttpClient();
            (await client.PostAsync($"{apiUrl}{path}?{string.Join("&", query.Select(p => $"{p.Key}={p.Value}"))}", new StringContent(body))).EnsureSuccessStatusCode();
        }

        [Fact]
        public async Task UploadOrder_SendsTheOrderOnce()
        {
            // With Gtin chosen, the line item's SKU must be the product's GTIN, 0012345, and not
            // its SKU SH-1.
            await host.ConfigureAsync(s => s.ExportSkuKey = ProductSkuKey.Gtin);
            var order = await host.NewOrderAsync();

            Assert.Equal("The order was successfully uploaded to ShipEasy", await UploadAsync(order));

            var sent = await ApiOrderAsync(host.ApiUrl, order);
            var recipient = Assert.Single(sent.Recipients);
            Assert.Equal(("John", "1 Main St", "New York", "NY", "United States"), (recipient.FirstName, recipient.Address, recipient.City, recipient.State, recipient.Country));
            var item = Assert.Single(recipient.LineItems);
            // The weight is per unit in ounces: 1.5 lb times 16 gives 24, with the quantity of 2
            // kept apart.
            Assert.Equal(("0012345", 2, 24m), (item.Sku, item.Quantity, item.WeightInOunces));
            Assert.Contains("ShippingEasy order is successfully created.", await NotesAsync(order));
            // ORDER_UPLOADED marks the order as sent. The second upload below is refused because
            // of it and adds no second note.
            Assert.True(await AttributeAsync(order, ShippingEasyDefaults.ORDER_UPLOADED));

            Assert.NotEqual("The order was successfully uploaded to ShipEasy", await UploadAsync(order));
            Assert.Single(await NotesAsync(order));
        }

        [Fact]
        public async Task CancelOrder_CancelsItInShippingEasy()
        {
            await host.ConfigureAsync();
            var order = await host.NewOrderAsync();
            await UploadAsync(order);

            Assert.Equal("The order was successfully cancel to ShipEasy", await UploadAsync(order, "CancelOrder"));

            Assert.NotNull(await ApiOrderAsync(host.ApiUrl, order, "cancelled"));
            Assert.Contains("ShippingEasy order cancellation was successful.", await NotesAsync(order));
        }

        [Fact]
        public async Task OrderPaid_UploadsAfterPaymentOrQueues()
        {
            await host.ConfigureAsync(s => s.SendOrderMethod = MethodUploadAdjustment.AfterPayment);
            var paid = await host.NewOrderAsync();
            // With AfterPayment, marking the order paid uploads it at once.
            await host.Client.PostAsync($"/Admin/Order/MarkAsPaid/{paid.Id}", null);
            Assert.NotNull(await ApiOrderAsync(host.ApiUrl, paid));

            await host.ConfigureAsync(s => s.SendOrderMethod = MethodUploadAdjustment.OnSchedule);
            var queued = await host.NewOrderAsync();
            await host.Client.PostAsync($"/Admin/Order/MarkAsPaid/{queued.Id}", null);
            Assert.Null(await ApiOrderAsync(host.ApiUrl, queued));
            // With OnSchedule, the paid order is not sent. It is flagged with ORDER_ATTRIBUTE_NAME
            // for the sync task instead.
            Assert.True(await AttributeAsync(queued, ShippingEasyDefaults.ORDER_ATTRIBUTE_NAME));
        }

        [Fact]
        public async Task OrderCancelled_CancelsOrQueues()
        {
            await host.ConfigureAsync(s => s.SendOrderMethod = MethodUploadAdjustment.AfterPayment);
            var order = await host.NewOrderAsync();
            await UploadAsync(order);
            await host.Client.PostAsync($"/Admin/Order/CancelOrder/{order.Id}", null);
            Assert.NotNull(await ApiOrderAsync(host.ApiUrl, order, "cancelled"));

            await host.ConfigureAsync(s => s.SendOrderMethod = MethodUploadAdjustment.OnSchedule);
            var queued = await host.NewOrderAsync();
            // The order is uploaded by hand so that there is something to cancel later.
            await UploadAsync(queued);
            await host.Client.PostAsync($"/Admin/Order/CancelOrder/{queued.Id}", null);
            // With OnSchedule, the cancel does not reach ShippingEasy, so the order still awaits
            // shipment there and is flagged for the sync.
            Assert.NotNull(await ApiOrderAsync(host.ApiUrl, queued));
            Assert.True(await AttributeAsync(queued, ShippingEasyDefaults.ORDER_ATTRIBUTE_NAME));
        }

        [Fact]
        public async Task Webhook_ShipsAndCompletesTheOrder()
        {
            // ReadCarrierFromShippingEasy lets the notification replace the shipping method.
            // ChangeOrderStatusComplete lets it complete the order.
            await host.ConfigureAsync(s => { s.ReadCarrierFromShippingEasy = true; s.ChangeOrderStatusComplete = true; });
            var order = await host.NewOrderAsync();
            await UploadAsync(order);

            await BuyLabelAsync(host.ApiUrl, order, "9400-TRACK-1");

            var shipment = Assert.Single(await host.ListAsync<Shipment>(s => s.OrderId == order.Id));
            Assert.Equal("9400-TRACK-1", shipment.TrackingNumber);
            var shipped = await OrderAsync(order);
            // The carrier service key "Priority" must become the shipping method "Priority Mail".
            Assert.Equal((ShippingStatus.Shipped, "Priority Mail", OrderStatus.Complete), (shipped.ShippingStatus, shipped.ShippingMethod, shipped.OrderStatus));
            Assert.Contains("Shipping details has been updated, the tracking number is 9400-TRACK-1, 7.25 USD", await NotesAsync(order));
        }

        [Fact]
        public async Task Webhook_WithAWrongSignatureChangesNothing()
        {
            await host.ConfigureAsync();
            var order = await host.NewOrderAsync();
            var body = JsonConvertOrder(order, "FORGED-1");

            // The body names a real order, but the signature in the query does not match it.
            var answer = await host.Client.PostAsync("/plugins/shippingeasy/ipnhandler?x-se-signature=0123abcd", new StringContent(body));

            // The handler still answers with success and changes nothing: no shipment is added and
            // the order stays not yet shipped.
            answer.EnsureSuccessStatusCode();
            Assert.Empty(await host.ListAsync<Shipment>(s => s.OrderId == order.Id));
            Assert.Equal(ShippingStatus.NotYetShipped, (await OrderAsync(order)).ShippingStatus);
        }

        /// <summary>
        /// A minimal notification in the webhook's snake_case shape: one order with the host's id
        /// and no line items.
        /// </summary>
        private static string JsonConvertOrder(Order order, string tracking) => JsonSerializer.Serialize(new
        {
            shipment = new { tracking_number = tracking, orders = new[] { new { external_order_identifier = order.Id.ToString(), order_status = "awaiting_shipment", recipients = new[] { new { line_items = Array.Empty<object>() } } } } }
        });

        [Fact]
        public async Task SyncTask_BringsShipmentsAndSendsTheQueue()
        {
            //a ShippingEasy that sends no notification
            var apiUrl = HostFixture.FreeUrl();
            var api = await HostFixture.StartApiAsync(apiUrl, null);
            try
            {
                await host.ConfigureAsync(s => s.SendOrderMethod = MethodUploadAdjustment.OnSchedule, apiUrl);
                var shipped = await host.NewOrderAsync();
                await UploadAsync(shipped);
                await BuyLabelAsync(apiUrl, shipped, "SYNC-TRACK-1");
                var toSend = await host.NewOrderAsync();
                // Paying while OnSchedule queues this order instead of uploading it.
                await host.Client.PostAsync($"/Admin/Order/MarkAsPaid/{toSend.Id}", null);
                var toCancel = await host.NewOrderAsync();
                await UploadAsync(toCancel);
                // Cancelling an uploaded order while OnSchedule queues the cancel.
                await host.Client.PostAsync($"/Admin/Order/CancelOrder/{toCancel.Id}", null);

                // One manual run must fetch the bought shipment and send both queued orders.
                var run = await (await host.Client.PostAsync("/Admin/ShippingEasySettings/ManualRunTask", null)).Content.ReadFromJsonAsync<JsonElement>();

                Assert.True(run.GetProperty("success").GetBoolean());
                Assert.Equal("SYNC-TRACK-1", Assert.Single(await host.ListAsync<Shipment>(s => s.OrderId == shipped.Id)).TrackingNumber);
                Assert.NotNull(await ApiOrderAsync(apiUrl, toSend));
                Assert.NotNull(await ApiOrderAsync(apiUrl, toCancel, "cancelled"));
                // The queue flag is cleared once the order has been sent.
                Assert.False(await AttributeAsync(toSend, ShippingEasyDefaults.ORDER_ATTRIBUTE_NAME));
            }
            finally
            {
                await api.StopAsync();
            }
        }

        [Fact]
        public async Task SendOrder_RefusesWhatCannotBeShipped()
        {
            await host.ConfigureAsync();
            var noAddress = await host.NewOrderAsync(o => o.ShippingAddressId = null);
            var pickup = await host.NewOrderAsync(o => o.PickupInStore = true);
            var whenOff = await host.NewOrderAsync();
            // All three orders are made while the plug-in is enabled. It is switched off just
            // before sending, so the last order is refused only for that reason.
            await host.ConfigureAsync(s => s.Enabled = false);
            var results = await host.InScopeAsync(async sp =>
            {
                var service = sp.GetRequiredService<IShippingEasyService>();
                // Calls the service directly, bypassing the admin action, and collects each
                // result.
                return new[] { await service.SendOrderAsync(noAddress), await service.SendOrderAsync(pickup), await service.SendOrderAsync(whenOff) };
            });

            Assert.All(results, r => Assert.False(r.success));
            Assert.All(new[] { noAddress, pickup, whenOff }, o => Assert.Null(ApiOrderAsync(host.ApiUrl, o).Result));
        }

        [Fact]
        public async Task SendOrder_PutsTheServiceErrorInTheOrderNote()
        {
            await host.ConfigureAsync(s => s.ApiKey = "wrong-key");
            var order = await host.NewOrderAsync();

            Assert.Equal("Invalid API key.", await UploadAsync(order));

            Assert.Contains("Error creating ShippingEasy order: Invalid API key.", await NotesAsync(order));
            // The failed upload leaves ORDER_UPLOADED unset, so the order can be uploaded again.
            Assert.False(await AttributeAsync(order, ShippingEasyDefaults.ORDER_UPLOADED));
        }
    }
}
