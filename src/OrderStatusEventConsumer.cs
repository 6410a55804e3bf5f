/*
 * Reacts to nopCommerce order-paid and order-status-changed events by choosing, from the store's
 * ShippingEasy settings, whether to send the order to the ShippingEasy service now, to flag it
 * with a generic attribute instead, or to do nothing. Both handlers pass through the same gates:
 * the plugin must be enabled for the order's store and the send method must not be Manually. Under
 * OnSchedule they only write the ORDER_ATTRIBUTE_NAME flag and return. Paid orders are also
 * skipped when picked up in store or already marked uploaded, and status changes act only on
 * cancellations.
 */
using MelveVo.Plugin.Misc.ShippingEasyCom.Services;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Events;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.ShippingEasyCom
{
    public class OrderStatusEventConsumer : IConsumer<OrderPaidEvent>, IConsumer<OrderStatusChangedEvent>
    {
        private readonly ISettingService _settingService;
        private readonly IShippingEasyService _shippingEasyService;
        private readonly IGenericAttributeService _genericAttributeService;

        public OrderStatusEventConsumer(ISettingService settingService,
            IShippingEasyService shippingEasyService,
            IGenericAttributeService genericAttributeService)
        {
            _settingService = settingService;
            _shippingEasyService = shippingEasyService;
            _genericAttributeService = genericAttributeService;
        }

        #region Methods

        public async Task HandleEventAsync(OrderPaidEvent eventMessage)
        {
            var order = eventMessage.Order;
            if (order == null)
            {
                return;
            }

            // Orders picked up in store have nothing to ship, so they are never sent.
            if (order.PickupInStore)
            {
                return;
            }

            // An order already marked with ORDER_UPLOADED is not sent a second time if the paid
            // event is raised again.
            if (await _genericAttributeService.GetAttributeAsync<bool>(order, ShippingEasyDefaults.ORDER_UPLOADED))
            {
                return;
            }

            // Settings are loaded for the order's own store, so each store can enable and
            // configure the integration separately.
            var settings = await _settingService.LoadSettingAsync<ShippingEasySettings>(order.StoreId);
            if (!settings.Enabled)
            {
                return;
            }

            if (settings.SendOrderMethod == MethodUploadAdjustment.Manually)
            {
                return;
            }

            // OnSchedule flags the order and returns without calling the service.
            if (settings.SendOrderMethod == MethodUploadAdjustment.OnSchedule)
            {
                await _genericAttributeService.SaveAttributeAsync(order, ShippingEasyDefaults.ORDER_ATTRIBUTE_NAME, true);
                return;
            }

            // Reached only when the plugin is enabled and the send method is neither Manually nor
            // OnSchedule.
            await _shippingEasyService.SendOrderAsync(order);
        }

        public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
        {
            var order = eventMessage.Order;
            if (order == null)
            {
                return;
            }

            // Any status other than Cancelled is ignored.
            if (order.OrderStatus != OrderStatus.Cancelled)
            {
                return;
            }

            var settings = await _settingService.LoadSettingAsync<ShippingEasySettings>(order.StoreId);
            if (!settings.Enabled)
            {
                return;
            }

            if (settings.SendOrderMethod == MethodUploadAdjustment.Manually)
            {
                return;
            }

            if (settings.SendOrderMethod == MethodUploadAdjustment.OnSchedule)
            {
                // Writes the same attribute as the paid handler does under OnSchedule.
                await _genericAttributeService.SaveAttributeAsync(order, ShippingEasyDefaults.ORDER_ATTRIBUTE_NAME, true);
                return;
            }

            // Unlike the paid handler, this path checks neither ORDER_UPLOADED nor PickupInStore
            // before calling the service.
            await _shippingEasyService.CancelOrderAsync(order);
        }

        #endregion
    }
}
