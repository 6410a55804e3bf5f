/*
 * Shared constants and enums for the ShippingEasy plugin: scheduled-task type names and display
 * name, the shipping-method prefix that marks in-store pickup, attribute key names,
 * shipping-method keywords, upload modes and which product field serves as the SKU.
 */
namespace MelveVo.Plugin.Misc.ShippingEasyCom
{
    public static class ShippingEasyDefaults
    {
        public const string TaskType = "MelveVo.Plugin.Misc.ShippingEasyCom.ShippingEasyComEngineTask";
        /// <summary>
        /// Same type name as TaskType followed by the assembly name.
        /// </summary>
        public const string OldTaskType = "MelveVo.Plugin.Misc.ShippingEasyCom.ShippingEasyComEngineTask, MelveVo.Plugin.Misc.ShippingEasyCom";
        public const string TaskName = "shippingeasy.com AvtoSync";

        public const string InStorePickup = "In Store Pickup";

        public const string AttributeName = "ShippingEasy";
        public const string OptionName = "ExportNo";

        /// <summary>
        /// Constant interpolation gives "ShippingEasy.Queue" here and "ShippingEasy.Uploaded"
        /// below.
        /// </summary>
        public const string ORDER_ATTRIBUTE_NAME = $"{AttributeName}.Queue";
        public const string ORDER_UPLOADED = $"{AttributeName}.Uploaded";
    }

    public static class ShippingMethodNameKeyWord
    {
        public const string USPS = "USPS";
        public const string Fedex = "Fedex";
        public const string Freight = "Freight";
    }

    public enum MethodUploadAdjustment
    {
        Manually = 0,
        AfterPayment = 1,
        OnSchedule = 2,
    }

    public enum ProductSkuKey
    {
        Sku = 1,
        Gtin = 2,
        ManufacturerPartNumber = 3,
    }
}
