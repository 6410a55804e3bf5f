// Stand-in for the ShippingEasy .NET client library (not available here): the order, shipment and query models and the
// carrier key constants. JSON names come from Serialization.Settings (snake_case).
using System;
using System.Collections.Generic;

namespace ShippingEasy
{
    public class Order
    {
        public string ExternalOrderIdentifier { get; set; }
        public DateTime? OrderedAt { get; set; }
        public DateTimeOffset? UpdatedAt { get; set; }
        public string OrderStatus { get; set; }
        public string BillingCompany { get; set; }
        public string BillingFirstName { get; set; }
        public string BillingLastName { get; set; }
        public string BillingAddress { get; set; }
        public string BillingAddress2 { get; set; }
        public string BillingCity { get; set; }
        public string BillingState { get; set; }
        public string BillingPostalCode { get; set; }
        public string BillingCountry { get; set; }
        public string BillingPhoneNumber { get; set; }
        public string BillingEmail { get; set; }
        public decimal? SubtotalIncludingTax { get; set; }
        public decimal? SubtotalExcludingTax { get; set; }
        public decimal? SubtotalTax { get; set; }
        public decimal? TotalIncludingTax { get; set; }
        public decimal? TotalExcludingTax { get; set; }
        public decimal? TotalTax { get; set; }
        public decimal? DiscountAmount { get; set; }
        public decimal? BaseShippingCost { get; set; }
        public decimal? ShippingCostIncludingTax { get; set; }
        public decimal? ShippingCostExcludingTax { get; set; }
        public decimal? ShippingCostTax { get; set; }
        public decimal? BaseHandlingCost { get; set; }
        public decimal? HandlingCostExcludingTax { get; set; }
        public decimal? HandlingCostIncludingTax { get; set; }
        public decimal? HandlingCostTax { get; set; }
        public string Notes { get; set; }
        public string Custom_1 { get; set; }
        public List<Recipient> Recipients { get; set; } = new();
        public List<Shipment> Shipments { get; set; } = new();
    }

    public class Recipient
    {
        public int? ExtShippingDetailId { get; set; }
        public string Company { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Address { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
        public string PhoneNumber { get; set; }
        public string Email { get; set; }
        public string ShippingMethod { get; set; }
        public decimal? BaseCost { get; set; }
        public decimal? CostExcludingTax { get; set; }
        public decimal? CostIncludingTax { get; set; }
        public decimal? CostTax { get; set; }
        public decimal? BaseHandlingCost { get; set; }
        public decimal? HandlingCostExcludingTax { get; set; }
        public decimal? HandlingCostIncludingTax { get; set; }
        public decimal? HandlingCostTax { get; set; }
        public int? ItemsTotal { get; set; }
        public int? ItemsShipped { get; set; }
        public List<LineItem> LineItems { get; set; } = new();
    }

    public class LineItem
    {
        public string ItemName { get; set; }
        public string Sku { get; set; }
        public string ExtLineItemId { get; set; }
        public string ExtProductId { get; set; }
        public int? Quantity { get; set; }
        public decimal? WeightInOunces { get; set; }
        public decimal? UnitPrice { get; set; }
        public decimal? PriceExcludingTax { get; set; }
        public decimal? TotalExcludingTax { get; set; }
        public Dictionary<string, string> ProductOptions { get; set; } = new();
    }

    // Field names as ShippingEasy's JSON spells them; shipment_cost in cents.
    public class Shipment
    {
        public string tracking_number { get; set; }
        public string carrier_key { get; set; }
        public string carrier_service_key { get; set; }
        public decimal? shipment_cost { get; set; }
        public List<Order> Orders { get; set; } = new();
    }

    public class ShipmentNotificationCallback
    {
        public Shipment Shipment { get; set; }
    }

    public class OrderQuery
    {
        public string StoreKey { get; set; }
        public string Status { get; set; }
        public DateTimeOffset? LastUpdated { get; set; }
        public int? Page { get; set; }
        public int? ResultsPerPage { get; set; }
    }

    public static class CarrierKey
    {
        public const string USPS = "usps";
        public const string Fedex = "fedex";
    }

    public static class USPSCarrierServiceKey
    {
        public const string First = "First";
        public const string Priority = "Priority";
        public const string PriorityExpress = "PriorityExpress";
        public const string Parcel = "ParcelPost";
        public const string ParcelSelect = "ParcelSelect";
        public const string Standard = "StandardPost";
    }

    // FedEx's own service type codes.
    public static class FedExCarrierServiceKey
    {
        public const string FIRST_OVERNIGHT = "FIRST_OVERNIGHT";
        public const string PRIORITY_OVERNIGHT = "PRIORITY_OVERNIGHT";
        public const string STANDARD_OVERNIGHT = "STANDARD_OVERNIGHT";
        public const string FEDEX_GROUND = "FEDEX_GROUND";
        public const string GROUND_HOME_DELIVERY = "GROUND_HOME_DELIVERY";
        public const string PRIORITY_OVERNIGHT_FREIGHT = "PRIORITY_OVERNIGHT_FREIGHT";
        public const string FEDEX_FREIGHT = "FEDEX_FREIGHT";
        public const string INTERNATIONAL_FIRST = "INTERNATIONAL_FIRST";
        public const string INTERNATIONAL_PRIORITY = "INTERNATIONAL_PRIORITY";
        public const string INTERNATIONAL_ECONOMY = "INTERNATIONAL_ECONOMY";
    }

    // Prefixes of the freight carriers' service keys (the plug-in matches with StartsWith).
    public static class FreightCarrierServiceKey
    {
        public const string ABF = "ABF";
        public const string Arcb = "Arcb";
        public const string CentralStatesMotorFreight = "CentralStatesMotorFreight";
        public const string ClassicPowerInc = "ClassicPowerInc";
        public const string ConwayFreight = "ConwayFreight";
        public const string CrossCountryFreightSolutions = "CrossCountryFreightSolutions";
        public const string EstesExpressLines = "EstesExpressLines";
        public const string FedexFreight = "FedexFreight";
        public const string LakevilleMotorExpress = "LakevilleMotorExpress";
        public const string MaverickTransportation = "MaverickTransportation";
        public const string MidwestMotorExpress = "MidwestMotorExpress";
        public const string NewEnglandMotorFreight = "NewEnglandMotorFreight";
        public const string OldDomionFreightLineInc = "OldDomionFreightLineInc";
        public const string ReddawayTruckLine = "ReddawayTruckLine";
        public const string RoadwayXpoOlds = "RoadwayXpoOlds";
        public const string RoseyTransportation = "RoseyTransportation";
        public const string SaiaMotorFreightLine = "SaiaMotorFreightLine";
        public const string SunTransportation = "SunTransportation";
        public const string UPS = "UPS";
    }
}
