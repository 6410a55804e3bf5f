/*
 * Renders the ShippingEasy partial view for an order widget zone, passing the same OrderModel
 * through as its model. Before that it checks, in turn, that the user may manage orders, that the
 * widget data is an OrderModel with a nonzero Id, that the stored order exists and is not in-store
 * pickup, and that plugin settings for that order's store are enabled. Any failed check returns
 * empty content instead of the view.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Components;

namespace MelveVo.Plugin.Misc.ShippingEasyCom.Components
{
    [ViewComponent(Name = "ShippingEasyCom")]
    public class ShippingEasyComViewComponent : NopViewComponent
    {
        private readonly ISettingService _settingService;
        private readonly IPermissionService _permissionService;
        private readonly IOrderService _orderService;

        public ShippingEasyComViewComponent(ISettingService settingService,
            IPermissionService permissionService,
            IOrderService orderService)
        {
            _settingService = settingService;
            _permissionService = permissionService;
            _orderService = orderService;
        }

        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageOrders))
                return Content(string.Empty);

            // Both a missing or non-OrderModel payload and an Id of 0 skip the lookup and render
            // nothing.
            if (additionalData is not OrderModel orderModel || orderModel.Id == 0)
                return Content(string.Empty);

            var order = await _orderService.GetOrderByIdAsync(orderModel.Id);
            if (order is null)
                return Content(string.Empty);

            if (order.PickupInStore)
                return Content(string.Empty);

            // A null ShippingMethod becomes false through ?? false; a method such as "in store
            // pickup (north)" matches the prefix case-insensitively and hides the widget.
            if (order.ShippingMethod?.StartsWith(ShippingEasyDefaults.InStorePickup, StringComparison.InvariantCultureIgnoreCase) ?? false)
                return Content(string.Empty);

            // Settings are loaded for the order's StoreId, so the Enabled flag follows the order's
            // store.
            var settings = await _settingService.LoadSettingAsync<ShippingEasySettings>(order.StoreId);
            if (!settings.Enabled)
                return Content(string.Empty);

            return View("~/Plugins/MelveVo.Plugin.Misc.ShippingEasyCom/Views/_ShippingEasy.cshtml", orderModel);
        }
    }
}
