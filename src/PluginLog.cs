/*
 * Holds name constants and a reference date used across the plugin: the plugin system name used to
 * look up its descriptor, two name suffixes mixed into license codes, the setting key under which
 * the license key is stored, and a folder name.
 */
using System;

namespace MelveVo.Plugin.Misc.ShippingEasyCom
{
    public static class PluginLog
    {
        #region Plugin

        public static string SystemName => "MelveVo.ShippingEasyCom";

        public static string SystemName2 => "ShippingEasyCom";

        public static string SystemName2All => "ShippingEasyCom-All";

        /// <summary>
        /// Setting key read by TestDataPlugin to load the license key.
        /// </summary>
        public static string SystemName3 => $"{SystemName}.Registered.v2";

        public static string Folder => "fn_ShippingEasyCom";

        #endregion

        #region nopCommerce Info

        /// <summary>
        /// Latest NopCommerce version release date
        /// </summary>
        public static DateTime NopCommerceReleaseDate => new DateTime(2022, 12, 20);

        #endregion
    }
}
