/*
 * Keeps the plugin's English admin labels, enum names and order messages in the store's locale
 * resources. Install writes them all, update adds only the keys not yet known, and uninstall
 * deletes every key in the same list. All three resolve the localization service from the engine
 * at call time, so the container must already be running when they are called.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.ShippingEasyCom
{
    /// <summary>
    /// Locale resources of the plugin (English)
    /// </summary>
    public static class InstallLocaleResources
    {
        #region Resources

        /// <summary>
        /// Each read of this expression-bodied property builds a fresh dictionary. A key listed
        /// twice would not throw; the indexer initializer just keeps its last value. The two error
        /// texts carry a {0} slot for a format argument.
        /// </summary>
        private static Dictionary<string, string> Resources => new()
        {
            ["Admin.MelveVo.Plugin.Misc.ShippingEasyCom"] = "ShippingEasy",
            ["Admin.MelveVo.Plugin.Misc.ShippingEasyCom.Enabled"] = "Enabled",
            ["Admin.MelveVo.Plugin.Misc.ShippingEasyCom.ApiKey"] = "API key",
            ["Admin.MelveVo.Plugin.Misc.ShippingEasyCom.ApiSecret"] = "API secret",
            ["Admin.MelveVo.Plugin.Misc.ShippingEasyCom.StoreApiKey"] = "Store API key",
            ["Admin.MelveVo.Plugin.Misc.ShippingEasyCom.BaseUrl"] = "Base URL",
            ["Admin.MelveVo.Plugin.Misc.ShippingEasyCom.ChangeOrderStatusComplete"] = "Complete the order when it is shipped",
            ["Admin.MelveVo.Plugin.Misc.ShippingEasyCom.ExportSkuKey"] = "Export as SKU",
            ["Admin.MelveVo.Plugin.Misc.ShippingEasyCom.SendOrderMethod"] = "Send orders",
            ["Admin.MelveVo.Plugin.Misc.ShippingEasyCom.ReadCarrierFromShippingEasy"] = "Read the carrier from ShippingEasy",
            ["Admin.MelveVo.Plugin.Misc.ShippingEasyCom.DaysPastCustomerNotification"] = "Days to notify the customer",
            ["Admin.MelveVo.Plugin.Misc.ShippingEasyCom.IPNHandler"] = "Shipment notification URL",
            ["Admin.MelveVo.Plugin.Misc.ShippingEasyCom.SerialNumber"] = "Serial number",
            ["Admin.MelveVo.Plugin.Misc.ShippingEasyCom.StoreUrl"] = "Store URL",
            ["Admin.MelveVo.Plugin.Misc.ShippingEasyCom.showDebugInfo"] = "Debug log",
            ["Enums.MelveVo.Plugin.Misc.ShippingEasyCom.MethodUploadAdjustment.Manually"] = "Manually",
            ["Enums.MelveVo.Plugin.Misc.ShippingEasyCom.MethodUploadAdjustment.AfterPayment"] = "After payment",
            ["Enums.MelveVo.Plugin.Misc.ShippingEasyCom.MethodUploadAdjustment.OnSchedule"] = "On schedule",
            ["Enums.ShippingEasy.Core.Domain.SystemWarning.AvaraxPluginExpired"] = "The trial period of the plugin has expired.",
            ["Enums.ShippingEasy.Core.Domain.SystemWarning.AvaraxCustomerNotRegistered"] = "The plugin is not registered.",
            ["Zendatra.Settings.TrialPeriodExpired"] = "The trial period of the plugin has expired.",
            ["Zendatra.Settings.Notification"] = "The plugin is not registered.",
            ["Plugins.Misc.ShippingEasy.UploadSuccessfully"] = "The order has been uploaded to ShippingEasy.",
            ["Plugins.Misc.ShippingEasy.UploadError"] = "The order was not uploaded to ShippingEasy: {0}",
            ["Plugins.Misc.ShippingEasy.CancelOrderSuccessfully"] = "The order has been cancelled in ShippingEasy.",
            ["Plugins.Misc.ShippingEasy.CancelOrderError"] = "The order was not cancelled in ShippingEasy: {0}"
        };

        #endregion

        #region Methods

        public static async Task InstallAsync()
        {
            // Adds every resource and overwrites any existing value stored under the same key.
            await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Resources);
        }

        /// <summary>
        /// Adds the resources that are missing
        /// </summary>
        public static async Task UpdateAsync()
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            // Unlike InstallAsync, this leaves existing texts as they are, so values edited in the
            // admin survive an update.
            var missing = new Dictionary<string, string>();
            // A resource counts as missing when the lookup hands back the key itself. For example,
            // if only the IPNHandler key gives back its own name, missing ends up holding that
            // single entry.
            foreach (var resource in Resources)
                if (await localizationService.GetResourceAsync(resource.Key) == resource.Key)
                    missing.Add(resource.Key, resource.Value);

            // Skips the service call when every key is already present.
            if (missing.Any())
                await localizationService.AddOrUpdateLocaleResourceAsync(missing);
        }

        public static async Task UnInstallAsync(string systemName)
        {
            // Deletes by this exact key list, so resources stored under any other name stay in
            // place.
            await EngineContext.Current.Resolve<ILocalizationService>().DeleteLocaleResourcesAsync(Resources.Keys.ToList());
        }

        #endregion
    }
}
