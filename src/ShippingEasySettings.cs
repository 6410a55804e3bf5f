/*
 * Holds the plugin's configuration, which the platform's setting service stores and loads as a
 * settings object. Installation writes the initial values, including disabled state, empty
 * credentials, the service base URL and a 7-day notification window.
 */
using System;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.ShippingEasyCom
{
    public class ShippingEasySettings : ISettings
    {
        public bool Enabled { get; set; }

        public string ApiKey { get; set; }

        public string ApiSecret { get; set; }

        public string StoreApiKey { get; set; }

        public string BaseUrl { get; set; }

        public bool showDebugInfo { get; set; }

        public MethodUploadAdjustment SendOrderMethod { get; set; }

        public string SerialNumber { get; set; }

        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Not set during installation, so it starts as false, as does ReadCarrierFromShippingEasy.
        /// </summary>
        public bool ChangeOrderStatusComplete { get; set; }

        public ProductSkuKey  ExportSkuKey { get; set; }

        public bool ReadCarrierFromShippingEasy { get; set; }

        public int DaysPastCustomerNotification { get; set; }
    }
}
