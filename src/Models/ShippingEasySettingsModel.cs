/*
 * Carries the plugin's configuration page values between the admin view and its controller. Most
 * settings come with a matching _OverrideForStore flag, and ActiveStoreScopeConfiguration records
 * which store scope the page is editing. The two Available lists hold the options for the
 * ExportSkuKey and SendOrderMethod choices. Each display-name attribute names a localization
 * resource key for its label, so label text comes from the resource strings rather than the
 * property names.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.ShippingEasyCom.Models
{
    /// <summary>
    /// Declared as a record, so equality compares property values, while the two lists still
    /// compare by reference.
    /// </summary>
    public record ShippingEasySettingsModel : BaseNopModel, ISettingsModel
    {

        public ShippingEasySettingsModel()
        {
            // Both option lists start empty, so the view can enumerate them before any options are
            // added.
            AvailableExportSkuKeys = new List<SelectListItem>();
            AvailableSendOrderMethods = new List<SelectListItem>();
        }

        /// <summary>
        /// Id of the store scope being edited; each _OverrideForStore flag below is read relative
        /// to this scope.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShippingEasyCom.Enabled")]
        public bool Enabled { get; set; }
        /// <summary>
        /// Paired with Enabled, like every other _OverrideForStore flag with the property just
        /// before it.
        /// </summary>
        public bool Enabled_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShippingEasyCom.ApiKey")]
        public string ApiKey { get; set; }
        public bool ApiKey_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShippingEasyCom.ApiSecret")]
        public string ApiSecret { get; set; }
        public bool ApiSecret_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShippingEasyCom.StoreApiKey")]
        public string StoreApiKey { get; set; }
        public bool StoreApiKey_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShippingEasyCom.BaseUrl")]
        public string BaseUrl { get; set; }
        public bool BaseUrl_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShippingEasyCom.ChangeOrderStatusComplete")]
        public bool ChangeOrderStatusComplete { get; set; }
        public bool ChangeOrderStatusComplete_OverrideForStore { get; set; }


        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShippingEasyCom.ExportSkuKey")]
        public string ExportSkuKey { get; set; }
        public bool ExportSkuKey_OverrideForStore { get; set; }
        /// <summary>
        /// Options offered for ExportSkuKey; the list only holds choices and carries no stored
        /// setting of its own.
        /// </summary>
        public IList<SelectListItem> AvailableExportSkuKeys { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShippingEasyCom.SendOrderMethod")]
        public string SendOrderMethod { get; set; }
        public bool SendOrderMethod_OverrideForStore { get; set; }
        /// <summary>
        /// Options offered for SendOrderMethod, filled separately from the chosen value above.
        /// </summary>
        public IList<SelectListItem> AvailableSendOrderMethods { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShippingEasyCom.ReadCarrierFromShippingEasy")]
        public bool ReadCarrierFromShippingEasy { get; set; }
        public bool ReadCarrierFromShippingEasy_OverrideForStore { get; set; }

        /// <summary>
        /// A whole number of days; the model places no range on it, so zero or negative values pass
        /// through unchanged.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShippingEasyCom.DaysPastCustomerNotification")]
        public int DaysPastCustomerNotification { get; set; }
        public bool DaysPastCustomerNotification_OverrideForStore { get; set; }

        /// <summary>
        /// IPN Handler
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShippingEasyCom.IPNHandler")]
        public string IPNHandler { get; set; }

        /// <summary>
        /// Serial number
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShippingEasyCom.SerialNumber")]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Store URL
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShippingEasyCom.StoreUrl")]
        public string StoreUrl { get; set; }

        /// <summary>
        /// Like IPNHandler, SerialNumber and StoreUrl, this has no _OverrideForStore companion, so
        /// the model holds a single value regardless of store scope.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShippingEasyCom.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        /// <summary>
        /// Carries a registration state to the view; nothing in this model sets it.
        /// </summary>
        public bool IsRegisted { get; set; }
    }
}
