// Stand-in for nopCommerce 4.60's Nop.Core.Domain (library not available here): entities, enums, settings, events.
// Entities are kept in the JSON data file under their type name, with these plain property names.
using System;
using System.Collections.Generic;
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Orders
{
    public enum OrderStatus { Pending = 10, Processing = 20, Complete = 30, Cancelled = 40 }

    public class Order : BaseEntity
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        /// <summary>
        /// Here this is an enum property, stored by name in the data file and defaulting to
        /// Pending. nopCommerce's Order instead stores OrderStatusId as an int behind an unmapped
        /// OrderStatus wrapper and sets no such default.
        /// </summary>
        public OrderStatus OrderStatus { get; set; } = OrderStatus.Pending;
        public Shipping.ShippingStatus ShippingStatus { get; set; } = Shipping.ShippingStatus.NotYetShipped;
        public Payments.PaymentStatus PaymentStatus { get; set; } = Payments.PaymentStatus.Pending;
        public bool PickupInStore { get; set; }
        public string ShippingMethod { get; set; }
        public string ShippingRateComputationMethodSystemName { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string CheckoutAttributeDescription { get; set; }
        public decimal OrderSubtotalInclTax { get; set; }
        public decimal OrderSubtotalExclTax { get; set; }
        public decimal OrderShippingInclTax { get; set; }
        public decimal OrderShippingExclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeExclTax { get; set; }
        public decimal OrderTax { get; set; }
        public decimal OrderDiscount { get; set; }
        public decimal OrderTotal { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class OrderItem : BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPriceExclTax { get; set; }
        public decimal PriceInclTax { get; set; }
        public decimal PriceExclTax { get; set; }
        public decimal? ItemWeight { get; set; }
        public string AttributesXml { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    /// <summary>
    /// These settings classes carry no properties, unlike nopCommerce's.
    /// </summary>
    public class OrderSettings : ISettings;

    public class OrderPaidEvent(Order order)
    {
        public Order Order { get; } = order;
    }

    public class OrderStatusChangedEvent(Order order, OrderStatus previousOrderStatus)
    {
        public Order Order { get; } = order;
        public OrderStatus PreviousOrderStatus { get; } = previousOrderStatus;
    }
}

namespace Nop.Core.Domain.Shipping
{
    public enum ShippingStatus { ShippingNotRequired = 10, NotYetShipped = 20, PartiallyShipped = 25, Shipped = 30, Delivered = 40 }

    public class Shipment : BaseEntity
    {
        public int OrderId { get; set; }
        public string TrackingNumber { get; set; }
        public decimal? TotalWeight { get; set; }
        public DateTime? ShippedDateUtc { get; set; }
        public DateTime? DeliveryDateUtc { get; set; }
        public string AdminComment { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class ShipmentItem : BaseEntity
    {
        public int ShipmentId { get; set; }
        public int OrderItemId { get; set; }
        public int Quantity { get; set; }
    }

    public class ShippingSettings : ISettings;
}

namespace Nop.Core.Domain.Payments
{
    /// <summary>
    /// Lacks PartiallyRefunded (35), which nopCommerce's PaymentStatus has between Paid and
    /// Refunded.
    /// </summary>
    public enum PaymentStatus { Pending = 10, Authorized = 20, Paid = 30, Refunded = 40, Voided = 50 }

    public class PaymentSettings : ISettings;
}

namespace Nop.Core.Domain.Catalog
{
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public string ManufacturerPartNumber { get; set; }
        public string Gtin { get; set; }
        /// <summary>
        /// Defaults to true here; a new nopCommerce Product starts with IsShipEnabled false.
        /// </summary>
        public bool IsShipEnabled { get; set; } = true;
    }

    // AttributesXml, here and in OrderItem: <Attributes><Attribute Name="Color" Value="Red" /></Attributes>
    public class ProductAttributeCombination : BaseEntity
    {
        public int ProductId { get; set; }
        public string AttributesXml { get; set; }
        public string Sku { get; set; }
        public string ManufacturerPartNumber { get; set; }
        public string Gtin { get; set; }
    }

    public class SpecificationAttribute : BaseEntity
    {
        public string Name { get; set; }
    }

    public class SpecificationAttributeOption : BaseEntity
    {
        public int SpecificationAttributeId { get; set; }
        public string Name { get; set; }
    }

    public class ProductSpecificationAttribute : BaseEntity
    {
        public int ProductId { get; set; }
        public int SpecificationAttributeOptionId { get; set; }
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
    }

    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
        public DateTime? CreatedOrUpdatedDateUTC { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Country : BaseEntity
    {
        public string Name { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
    }

    public class MeasureWeight : BaseEntity
    {
        public string Name { get; set; }
        public string SystemKeyword { get; set; }
        public decimal Ratio { get; set; }
    }

    public class MeasureSettings : ISettings
    {
        public int BaseWeightId { get; set; }
    }

    public class CurrencySettings : ISettings;
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public string Email { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public static string AdminAreaStoreScopeConfigurationAttribute => "AdminAreaStoreScopeConfiguration";
    }

    public class RewardPointsSettings : ISettings;
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}

namespace Nop.Core.Domain.Cms
{
    public class WidgetSettings : ISettings
    {
        public List<string> ActiveWidgetSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }

    public class LocalizationSettings : ISettings;
}

namespace Nop.Core.Domain.Logging
{
    public enum LogLevel { Debug = 10, Information = 20, Warning = 30, Error = 40, Fatal = 50 }

    public class Log : BaseEntity
    {
        /// <summary>
        /// This is an enum here; nopCommerce's Log keeps LogLevelId as an int.
        /// </summary>
        public LogLevel LogLevel { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public int? CustomerId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    public class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
        public DateTime? LastEnabledUtc { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime? LastEndUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Security
{
    /// <summary>
    /// Has only SystemName and is not an entity; nopCommerce's PermissionRecord is a BaseEntity
    /// that also has Name and Category.
    /// </summary>
    public class PermissionRecord
    {
        public string SystemName { get; set; }
    }
}

namespace Nop.Core.Domain.Tax
{
    public class TaxSettings : ISettings;
}
