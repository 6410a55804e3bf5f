/*
 * Connects the store's orders to ShippingEasy in both directions. SendOrderAsync builds a
 * ShippingEasy order from an order's addresses, shippable lines and totals, posts it, and marks
 * the order with an uploaded flag. CancelOrderAsync cancels an order remotely. Shipments come back
 * either through the ShipmentNotificationAsync callback or through SyncAsync, which pages through
 * awaiting-shipment orders. Both paths go through AddDeliveryNodeAsync, which creates a local
 * shipment and can mark the order shipped or complete. Each SyncAsync pass then drains a queue of
 * per-order generic attributes by sending or cancelling each order, and keeps only the failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;

using ShippingEasy;
using ShippingEasy.Responses;

using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Logging;

using MelveVo.Plugin.Misc.ShippingEasyCom.Extensions;
using Order = Nop.Core.Domain.Orders.Order;

namespace MelveVo.Plugin.Misc.ShippingEasyCom.Services
{
    /// <summary>
    /// Loads settings per store on every call rather than holding them, so each store's own keys
    /// and switches apply to the order being handled.
    /// </summary>
    public class ShippingEasyService : IShippingEasyService
    {
        /// <summary>
        /// Results requested per page when SyncAsync pages through ShippingEasy orders.
        /// </summary>
        const int pageSize = 200;
        /// <summary>
        /// System keyword used to look up the ounce weight measure, because line item weights are
        /// sent to ShippingEasy in ounces.
        /// </summary>
        const string ounceKeyWord = "ounce";

        #region Fields

        private readonly ISettingService _settingService;
        private readonly IProductService _productService;
        private readonly IOrderService _orderService;
        private readonly ISpecificationAttributeService _specificationAttributeService;
        private readonly IAddressService _addressService;
        private readonly ICountryService _countryService;        
        private readonly IStateProvinceService _stateProvinceService;
        private readonly ICustomerService _customerService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IStoreService _storeService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IShipmentService _shipmentService;
        private readonly IShippingPluginManager _shippingPluginManager;
        private readonly ILocalizationService _localizationService;
        private readonly IWorkContext _workContext;
        /// <summary>
        /// Performs the ship and complete transitions once AddDeliveryNodeAsync has recorded a
        /// shipment.
        /// </summary>
        private readonly IShippingEasyOrderProcessingService _orderProcessingService;
        private readonly IProductAttributeFormatter _productAttributeFormatter;
        private readonly IProductAttributeParser _productAttributeParser;
        private readonly IMeasureService _measureService;
        /// <summary>
        /// Supplies BaseWeightId, the unit that order item weights are stored in, which
        /// SendOrderAsync converts to ounces.
        /// </summary>
        private readonly MeasureSettings _measureSettings;

        /// <summary>
        /// Id of the "White" option of the "Color" specification attribute, resolved once in the
        /// constructor; 0 means no such option exists and turns off the white-product check in
        /// SendOrderAsync.
        /// </summary>
        private int _whiteColorOptionId = 0;

        private readonly ILogger _logger;
        /// <summary>
        /// Copied from the settings injected at construction, so it does not follow later per-store
        /// setting loads; every debug log in this class is gated on it.
        /// </summary>
        private readonly bool _showDebugInfo = false;
        private readonly ZENDATRALogger _fnslogger;
        #endregion

        #region Ctor

        /// <summary>
        /// Besides storing its dependencies, the constructor blocks on two asynchronous lookups to
        /// resolve the white colour option id, and it fixes the debug flag for the lifetime of the
        /// instance.
        /// </summary>
        public ShippingEasyService(ISettingService settingService,
            IProductService productService,
            IOrderService orderService,
            ISpecificationAttributeService specificationAttributeService,
            IAddressService addressService,
            ICountryService countryService,
            IStateProvinceService stateProvinceService,
            ICustomerService customerService,
            IGenericAttributeService genericAttributeService,
            IStoreService storeService,
            IPaymentPluginManager paymentPluginManager,
            IShipmentService shipmentService,
            IShippingPluginManager shippingPluginManager,
            ILocalizationService localizationService,
            IWorkContext workContext,
            IShippingEasyOrderProcessingService shippingEasyOrderProcessingService,
            IProductAttributeFormatter productAttributeFormatter,
            IProductAttributeParser productAttributeParser,
            IMeasureService measureService,
            MeasureSettings measureSettings,
            ShippingEasySettings shippingeasySettings,
            ILogger logger)
        {
            this._settingService = settingService;

            this._productService = productService;
            this._orderService = orderService;
            this._specificationAttributeService = specificationAttributeService;
            this._addressService = addressService;
            this._countryService = countryService;
            this._stateProvinceService = stateProvinceService;
            this._customerService = customerService;
            this._genericAttributeService = genericAttributeService;
            this._storeService = storeService;
            this._paymentPluginManager = paymentPluginManager;
            this._shipmentService = shipmentService;
            this._shippingPluginManager = shippingPluginManager;
            _localizationService = localizationService;
            this._workContext = workContext;
            this._orderProcessingService = shippingEasyOrderProcessingService;
            this._productAttributeFormatter = productAttributeFormatter;
            this._productAttributeParser = productAttributeParser;
            this._measureService = measureService;
            this._measureSettings = measureSettings;
            this._logger = logger;

            // Names are matched exactly and case-sensitively; if either the attribute or the
            // option is missing, _whiteColorOptionId stays 0.
            var whiteAttribute = _specificationAttributeService.GetSpecificationAttributesAsync().Result.FirstOrDefault(s => s.Name == "Color");
            if (whiteAttribute != null)
            {
                var whiteAttributeOption = _specificationAttributeService.GetSpecificationAttributeOptionsBySpecificationAttributeAsync(whiteAttribute.Id).Result.FirstOrDefault(o => o.Name == "White");
                if (whiteAttributeOption != null)
                {
                    _whiteColorOptionId = whiteAttributeOption.Id;
                }
            }

            _showDebugInfo = shippingeasySettings.showDebugInfo;
            // Built after _showDebugInfo is set, because it takes that flag as an argument.
            _fnslogger = new ZENDATRALogger(_showDebugInfo);
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Forwards to ZENDATRALogger only when debug output is on; most callers also check the
        /// flag first, so building the message text is skipped when it is off.
        /// </summary>
        private async Task LogMessageAsync(string message)
        {
            if (this._showDebugInfo == true)
            {
                await this._fnslogger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Turns ShippingEasy carrier and service keys into a readable shipping method name that is
        /// stored on the order. USPS and FedEx services must match a known key exactly, ignoring
        /// case. Freight services are matched by case-sensitive prefix, because a freight service
        /// key begins with the freight line's key. An unmatched service falls back to a prefixed
        /// label, so ("USPS", "XYZ") gives "USPS XYZ". An unknown carrier is returned unchanged.
        /// </summary>
        private string BuildShippingMethodName(string eshippingOrderCarrier, string eshippingOrderService)
        {
            // With no service key the carrier alone is the name; this also keeps the Equals and
            // StartsWith calls below from running on a null service.
            if (string.IsNullOrWhiteSpace(eshippingOrderService))
            {
                return eshippingOrderCarrier;
            }

            if (eshippingOrderCarrier.Equals(CarrierKey.USPS, StringComparison.InvariantCultureIgnoreCase))
            {
                if (eshippingOrderService.Equals(USPSCarrierServiceKey.Priority, StringComparison.InvariantCultureIgnoreCase))
                {
                    return "Priority Mail";
                }
                else if (eshippingOrderService.Equals(USPSCarrierServiceKey.PriorityExpress, StringComparison.InvariantCultureIgnoreCase))
                {
                    return "Priority Mail Express";
                }
                else if (eshippingOrderService.Equals(USPSCarrierServiceKey.First, StringComparison.InvariantCultureIgnoreCase))
                {
                    return "First-Class Mail";
                }
                else if (eshippingOrderService.Equals(USPSCarrierServiceKey.Parcel, StringComparison.InvariantCultureIgnoreCase))
                {
                    return "Parcel Post";
                }
                else if (eshippingOrderService.Equals(USPSCarrierServiceKey.ParcelSelect, StringComparison.InvariantCultureIgnoreCase))
                {
                    return "Parcel Post (Parcel Select)";
                }
                else if (eshippingOrderService.Equals(USPSCarrierServiceKey.Standard, StringComparison.InvariantCultureIgnoreCase))
                {
                    return "Standard";
                }

                return "USPS " + eshippingOrderService;
            }
            else if (eshippingOrderCarrier.Equals(CarrierKey.Fedex, StringComparison.InvariantCultureIgnoreCase))
            {
                if (eshippingOrderService.Equals(FedExCarrierServiceKey.INTERNATIONAL_PRIORITY, StringComparison.InvariantCultureIgnoreCase))
                {
                    return "FedEx International Priority";
                }
                else if (eshippingOrderService.Equals(FedExCarrierServiceKey.PRIORITY_OVERNIGHT, StringComparison.InvariantCultureIgnoreCase))
                {
                    return "FedEx Priority Overnight";
                }
                else if (eshippingOrderService.Equals(FedExCarrierServiceKey.STANDARD_OVERNIGHT, StringComparison.InvariantCultureIgnoreCase))
                {
                    return "FedEx Standard Overnight";
                }
                else if (eshippingOrderService.Equals(FedExCarrierServiceKey.GROUND_HOME_DELIVERY, StringComparison.InvariantCultureIgnoreCase))
                {
                    return "FedEx Home Delivery";
                }
                else if (eshippingOrderService.Equals(FedExCarrierServiceKey.FEDEX_GROUND, StringComparison.InvariantCultureIgnoreCase))
                {
                    return "FedEx Ground";
                }
                else if (eshippingOrderService.Equals(FedExCarrierServiceKey.FIRST_OVERNIGHT, StringComparison.InvariantCultureIgnoreCase))
                {
                    return "FedEx First Overnight";
                }
                else if (eshippingOrderService.Equals(FedExCarrierServiceKey.PRIORITY_OVERNIGHT_FREIGHT, StringComparison.InvariantCultureIgnoreCase))
                {
                    return "FedEx Priority Overnight Freight";
                }
                else if (eshippingOrderService.Equals(FedExCarrierServiceKey.INTERNATIONAL_ECONOMY, StringComparison.InvariantCultureIgnoreCase))
                {
                    return "FedEx International Economy";
                }
                else if (eshippingOrderService.Equals(FedExCarrierServiceKey.INTERNATIONAL_FIRST, StringComparison.InvariantCultureIgnoreCase))
                {
                    return "FedEx International First";
                }
                else if (eshippingOrderService.Equals(FedExCarrierServiceKey.FEDEX_FREIGHT, StringComparison.InvariantCultureIgnoreCase))
                {
                    return "FedEx Freight";
                }

                return "FedEx " + eshippingOrderService;
            }
            else if (eshippingOrderCarrier.Equals("Freight", StringComparison.InvariantCultureIgnoreCase))
            {
                // Branch order matters for prefixes: the first key that the service starts with
                // wins.
                if (eshippingOrderService.StartsWith(FreightCarrierServiceKey.ABF))
                {
                    return "ABF Freight";
                }
                else if (eshippingOrderService.StartsWith(FreightCarrierServiceKey.Arcb))
                {
                    return "AA Cargo/ Custom Logistics";
                }
                else if (eshippingOrderService.StartsWith(FreightCarrierServiceKey.ClassicPowerInc))
                {
                    return "Classic Power Freight";
                }
                else if (eshippingOrderService.StartsWith(FreightCarrierServiceKey.CrossCountryFreightSolutions))
                {
                    return "Cross Country Freight";
                }
                else if (eshippingOrderService.StartsWith(FreightCarrierServiceKey.ConwayFreight))
                {
                    return "Conway Freight";
                }
                else if (eshippingOrderService.StartsWith(FreightCarrierServiceKey.CentralStatesMotorFreight))
                {
                    return "Central States Freight";
                }
                else if (eshippingOrderService.StartsWith(FreightCarrierServiceKey.EstesExpressLines))
                {
                    return "Estes Freight";
                }
                else if (eshippingOrderService.StartsWith(FreightCarrierServiceKey.FedexFreight))
                {
                    return "FedEx Freight";
                }
                else if (eshippingOrderService.StartsWith(FreightCarrierServiceKey.LakevilleMotorExpress))
                {
                    return "Lakeville Motor Express";
                }
                else if (eshippingOrderService.StartsWith(FreightCarrierServiceKey.MaverickTransportation))
                {
                    return "Maverick Transport";
                }
                else if (eshippingOrderService.StartsWith(FreightCarrierServiceKey.MidwestMotorExpress))
                {
                    return "Midwest Motor Express";
                }
                else if (eshippingOrderService.StartsWith(FreightCarrierServiceKey.NewEnglandMotorFreight))
                {
                    return "New England Motor Freight";
                }
                else if (eshippingOrderService.StartsWith(FreightCarrierServiceKey.OldDomionFreightLineInc))
                {
                    return "Old Dominion Freight";
                }
                else if (eshippingOrderService.StartsWith(FreightCarrierServiceKey.ReddawayTruckLine))
                {
                    return "Reddaway Freight";
                }
                else if (eshippingOrderService.StartsWith(FreightCarrierServiceKey.RoadwayXpoOlds))
                {
                    return "Roadway Freight";
                }
                else if (eshippingOrderService.StartsWith(FreightCarrierServiceKey.RoseyTransportation))
                {
                    return "Rosey Transport";
                }
                else if (eshippingOrderService.StartsWith(FreightCarrierServiceKey.SaiaMotorFreightLine))
                {
                    return "SAIA Freight";
                }
                else if (eshippingOrderService.StartsWith(FreightCarrierServiceKey.SunTransportation))
                {
                    return "Sun Freight";
                }
                else if (eshippingOrderService.StartsWith(FreightCarrierServiceKey.UPS))
                {
                    return "UPS Freight";
                }

                // For example ("freight", "NEW_LINE") gives "Freight NEW_LINE", because the
                // carrier comparison above ignores case.
                return "Freight " + eshippingOrderService;
            }

            // Reached for any carrier other than USPS, FedEx or Freight, for example a UPS key.
            return eshippingOrderCarrier;
        }
        #endregion

        #region Order
        /// <summary>
        /// 发送订单
        /// </summary>
        public virtual async Task<(bool success, string error)> SendOrderAsync(Order order)
        {
            // An empty error on a false result means "skipped on purpose": the queue drain in
            // SyncAsync only keeps an order when the error is non-empty and the order was never
            // uploaded, so these orders leave the queue.
            var error = "";

            // Pickup orders have nothing to ship, so they are rejected before any lookup.
            if (order == null || order.Deleted || order.PickupInStore)
            {
                error = "没有可提交的订单";
                return (false, error);
            }


            // The uploaded flag is set only after ShippingEasy accepts the order, so this check
            // stops the same order from being created twice. The error text is non-empty, but in
            // SyncAsync the uploaded flag stops the order from being requeued.
            var uploaded = await _genericAttributeService.GetAttributeAsync<bool>(order, ShippingEasyDefaults.ORDER_UPLOADED);
            if (uploaded == true)
            {
                return (false, "订单已经提交过。");
            }

            // A missing ShippingAddressId is looked up as id 0, which is expected to find nothing
            // and end with the missing-address error.
            var shippingAddress = await _addressService.GetAddressByIdAsync(order.ShippingAddressId ?? 0);
            if (shippingAddress == null)
            {
                error = "投递地址丢失。";
                return (false, error);
            }

            var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
            if (billingAddress == null)
            {
                error = "账单地址丢失。";
                return (false, error);
            }

            // Orders whose shipping method already names ShippingEasy are not pushed again; for
            // example, this covers methods that AddDeliveryNodeAsync may have written back.
            if ((order.ShippingMethod ?? "").StartsWith("ShippingEasy", StringComparison.InvariantCultureIgnoreCase))
            {
                return (false, error);
            }
            // Settings come from the order's own store, so a store with the plugin switched off
            // never sends orders even when the queue holds them.
            var shippingEasySettings = await _settingService.LoadSettingAsync<ShippingEasySettings>(order.StoreId);
            if (!shippingEasySettings.Enabled)
            {
                return (false, error);
            }

            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);

            var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
            
            var store = await _storeService.GetStoreByIdAsync(order.StoreId);

            // If any product in the order carries the White colour specification option, the whole
            // order is skipped with an empty error and is not sent.
            if (_whiteColorOptionId > 0)
            {
                var isWhiteAttributeSelected = false;
                foreach (var orderitem in orderItems)
                {
                    var productSpecificationAttributes = await _specificationAttributeService.GetProductSpecificationAttributesAsync(orderitem.ProductId, _whiteColorOptionId);
                    if (productSpecificationAttributes.Any())
                    {
                        isWhiteAttributeSelected = true;
                        break;
                    }
                }
                if (isWhiteAttributeSelected)
                {
                    return (false, error);
                }
            }

            // Stops before building anything when every item is already fully covered by
            // shipments.
            if (!await _orderService.HasItemsToAddToShipmentAsync(order))
            {
                error = "没有可发订的项目。";
                return (false, error);
            }

            // Credentials are trimmed so stray whitespace from the settings form is not sent; a
            // blank base URL becomes null before it reaches the client.
            var apiKey = (shippingEasySettings.ApiKey ?? "").Trim();
            var apiSecret = (shippingEasySettings.ApiSecret ?? "").Trim();
            var baseUrl = (shippingEasySettings.BaseUrl ?? "").Trim();
            var storeKey = (shippingEasySettings.StoreApiKey ?? "").Trim();
            if (string.IsNullOrEmpty(baseUrl)) baseUrl = null;

            // If either the ounce measure or the base weight measure is missing, line items go out
            // without a weight instead of failing the upload.
            var isWeightResolved = true;
            var ounceWeight = await _measureService.GetMeasureWeightBySystemKeywordAsync(ounceKeyWord);
            if (ounceWeight == null)
            {
                isWeightResolved = false;
            }
            var baseWeight = await _measureService.GetMeasureWeightByIdAsync(_measureSettings.BaseWeightId);
            if (baseWeight == null)
            {
                isWeightResolved = false;
            }

            // Collects product and option details for the debug log. The log is written on
            // success, and in the catch block so a failed upload can be traced.
            var infoBuilder = new StringBuilder();
            infoBuilder.AppendLine($"ShippingEasyService.SendOrderAsync, orderId: {order.Id}");

            try
            {
                // The order id, as text, becomes the external identifier; AddDeliveryNodeAsync
                // parses it back to find the local order.
                var shippingEasyOrder = new ShippingEasy.Order();
                shippingEasyOrder.ExternalOrderIdentifier = order.Id.ToString();
                shippingEasyOrder.OrderedAt = order.CreatedOnUtc;

                // The whole order goes to one recipient at the shipping address. Country and state
                // are resolved by lookup and become null when none is found.
                shippingEasyOrder.Recipients.Add(new Recipient
                {
                    ExtShippingDetailId = order.Id,
                    Company = shippingAddress.Company,
                    FirstName = shippingAddress.FirstName,
                    LastName = shippingAddress.LastName,
                    Address = shippingAddress.Address1,
                    Address2 = shippingAddress.Address2,
                    City = shippingAddress.City,
                    Country = (await _countryService.GetCountryByAddressAsync(shippingAddress))?.Name,
                    State = (await _stateProvinceService.GetStateProvinceByAddressAsync(shippingAddress))?.Abbreviation,
                    Email = shippingAddress.Email,
                    PhoneNumber = shippingAddress.PhoneNumber,
                    PostalCode = shippingAddress.ZipPostalCode,
                    ShippingMethod = order.ShippingMethod,
                    BaseCost = order.OrderSubtotalExclTax,
                    CostTax = order.OrderTax,
                    CostExcludingTax = order.OrderSubtotalExclTax,
                    CostIncludingTax = order.OrderSubtotalInclTax,
                    BaseHandlingCost = order.PaymentMethodAdditionalFeeExclTax,
                    HandlingCostExcludingTax = order.PaymentMethodAdditionalFeeExclTax,
                    HandlingCostIncludingTax = order.PaymentMethodAdditionalFeeInclTax,
                    HandlingCostTax = order.PaymentMethodAdditionalFeeInclTax - order.PaymentMethodAdditionalFeeExclTax,
                    ItemsTotal = orderItems.Count,
                    ItemsShipped = orderItems.Count
                });

                // The single recipient added above; every qualifying order item becomes one of its
                // line items.
                var recipient = shippingEasyOrder.Recipients.First();
                foreach (var orderItem in orderItems)
                {
                    if (orderItem == null)
                    {
                        continue;
                    }

                    // Items whose product is not ship-enabled, or with nothing left to ship, are
                    // left out. The quantity sent is still the full ordered quantity; maxQty only
                    // decides whether the line is included.
                    var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
                    if (!product.IsShipEnabled)
                    {
                        continue;
                    }

                    var maxQty = await _orderService.GetTotalNumberOfItemsCanBeAddedToShipmentAsync(orderItem);
                    if (maxQty <= 0)
                    {
                        continue;
                    }

                    decimal? totalWeight = null;
                    if (isWeightResolved)
                    {
                        if (orderItem.ItemWeight != null)
                        {
                            // Converts the base-unit weight to ounces and rounds up. For example,
                            // with a base ratio of 1 and an ounce ratio of 16, an ItemWeight of
                            // 1.2 gives 19.2, which rounds up to 20.
                            totalWeight = Math.Ceiling((orderItem.ItemWeight.Value / baseWeight.Ratio) * ounceWeight.Ratio);
                        }
                    }

                    // Picks which product identifier ShippingEasy sees as the SKU; an unrecognised
                    // setting leaves it empty.
                    var sku = "";
                    if (shippingEasySettings.ExportSkuKey == ProductSkuKey.Sku)
                    {
                        sku = product.Sku;
                    }
                    else if (shippingEasySettings.ExportSkuKey == ProductSkuKey.ManufacturerPartNumber)
                    {
                        sku = product.ManufacturerPartNumber;
                    }
                    else if (shippingEasySettings.ExportSkuKey == ProductSkuKey.Gtin)
                    {
                        sku = product.Gtin;
                    }

                    // Line and product ids are sent as text; AddDeliveryNodeAsync parses
                    // ExtLineItemId back to match returned quantities to order items.
                    var lineItem = new LineItem()
                    {
                        ExtLineItemId = orderItem.Id.ToString(),
                        ExtProductId = orderItem.ProductId.ToString(),
                        PriceExcludingTax = orderItem.UnitPriceExclTax,
                        ItemName = product.Name,
                        Quantity = orderItem.Quantity,
                        Sku = sku,
                        TotalExcludingTax = orderItem.PriceExclTax,
                        UnitPrice = orderItem.PriceInclTax,
                        WeightInOunces = totalWeight
                    };

                    infoBuilder.AppendLine($"Product: {product.Name}");

                    // Formats the selected attributes as one string with "<br />" between entries;
                    // each entry is then split back into a name and a value for ProductOptions.
                    var attributeDescription = await _productAttributeFormatter.FormatAttributesAsync(product, orderItem.AttributesXml, customer, store, "<br />", true, true, true, true, true);
                    if (!string.IsNullOrWhiteSpace(attributeDescription))
                    {
                        // All three break forms are split on, so entries separated by "<br>" or by
                        // newlines are also caught.
                        foreach (var attribute in attributeDescription.Split(new[] { "<br />", "<br>", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // Only "name: value" entries are kept. Text before the first colon is
                            // the name, so "Size: Large" gives Size and Large; entries with no
                            // colon, or with the colon first, are dropped.
                            var separatorIndex = attribute.IndexOf(':');
                            if (separatorIndex > 0)
                            {
                                var optionName = attribute.Substring(0, separatorIndex);
                                var optionValue = attribute.Substring(separatorIndex + 1);
                                if (!string.IsNullOrWhiteSpace(optionName) && !string.IsNullOrWhiteSpace(optionValue))
                                {
                                    optionValue = optionValue.Trim();
                                    var optionKey = optionName;
                                    // ProductOptions keys must be unique, so a repeated name gets
                                    // a number: a second "Color" becomes "Color 1", a third "Color
                                    // 2", trying up to index 99.
                                    for (var index = 1; index < 100; index++)
                                    {
                                        if (!lineItem.ProductOptions.ContainsKey(optionKey))
                                        {
                                            break;
                                        }
                                        optionKey = $"{optionName} {index}";
                                    }

                                    lineItem.ProductOptions.Add(optionKey, optionValue);
                                    infoBuilder.AppendLine($"{optionKey}: {optionValue}");
                                }
                            }
                        }
                    }

                    // When the attributes match a stored combination, that combination's
                    // identifier of the same kind replaces the product's, but only if it is not
                    // blank.
                    var combination = await _productAttributeParser.FindProductAttributeCombinationAsync(product, orderItem.AttributesXml);
                    if (combination != null)
                    {
                        var newSKU = "";
                        if (shippingEasySettings.ExportSkuKey == ProductSkuKey.Sku)
                        {
                            newSKU = combination.Sku;
                        }
                        else if (shippingEasySettings.ExportSkuKey == ProductSkuKey.ManufacturerPartNumber)
                        {
                            newSKU = combination.ManufacturerPartNumber;
                        }
                        else if (shippingEasySettings.ExportSkuKey == ProductSkuKey.Gtin)
                        {
                            newSKU = combination.Gtin;
                        }

                        if (!string.IsNullOrWhiteSpace(newSKU))
                        {
                            lineItem.Sku = newSKU;
                        }
                    }

                    recipient.LineItems.Add(lineItem);
                }

                // If no item qualified, nothing is posted and no order note is written, because
                // this return leaves before the note code.
                if (!recipient.LineItems.Any())
                {
                    return (false, error);
                }

                if (this._showDebugInfo == true)
                {
                    await this.LogMessageAsync(infoBuilder.ToString());
                }

                // Billing details go on the order itself, while shipping details sit on the
                // recipient.
                shippingEasyOrder.BillingAddress = billingAddress.Address1;
                shippingEasyOrder.BillingAddress2 = billingAddress.Address2;
                shippingEasyOrder.BillingCity = billingAddress.City;
                shippingEasyOrder.BillingCompany = billingAddress.Company;
                shippingEasyOrder.BillingCountry = (await _countryService.GetCountryByAddressAsync(billingAddress))?.Name;
                shippingEasyOrder.BillingEmail = billingAddress.Email;
                shippingEasyOrder.BillingFirstName = billingAddress.FirstName;
                shippingEasyOrder.BillingLastName = billingAddress.LastName;
                shippingEasyOrder.BillingPhoneNumber = billingAddress.PhoneNumber;
                shippingEasyOrder.BillingPostalCode = billingAddress.ZipPostalCode;
                shippingEasyOrder.BillingState = (await _stateProvinceService.GetStateProvinceByAddressAsync(billingAddress))?.Abbreviation;

                shippingEasyOrder.DiscountAmount = order.OrderDiscount;
                shippingEasyOrder.ShippingCostExcludingTax = order.OrderShippingExclTax;
                shippingEasyOrder.ShippingCostIncludingTax = order.OrderShippingInclTax;
                shippingEasyOrder.SubtotalExcludingTax = order.OrderSubtotalExclTax;
                shippingEasyOrder.SubtotalIncludingTax = order.OrderSubtotalInclTax;
                // Tax parts are derived as differences. For example, an OrderTotal of 110 with an
                // OrderTax of 10 gives a TotalExcludingTax of 100.
                shippingEasyOrder.SubtotalTax = order.OrderSubtotalInclTax - order.OrderSubtotalExclTax;
                shippingEasyOrder.TotalTax = order.OrderTax;
                shippingEasyOrder.TotalExcludingTax = order.OrderTotal - order.OrderTax;
                shippingEasyOrder.TotalIncludingTax = order.OrderTotal;
                shippingEasyOrder.BaseShippingCost = order.OrderShippingExclTax;
                shippingEasyOrder.ShippingCostTax = order.OrderShippingInclTax - order.OrderShippingExclTax;
                shippingEasyOrder.BaseHandlingCost = order.PaymentMethodAdditionalFeeExclTax;
                shippingEasyOrder.HandlingCostExcludingTax = order.PaymentMethodAdditionalFeeExclTax;
                shippingEasyOrder.HandlingCostIncludingTax = order.PaymentMethodAdditionalFeeInclTax;
                shippingEasyOrder.HandlingCostTax = order.PaymentMethodAdditionalFeeInclTax - order.PaymentMethodAdditionalFeeExclTax;

                //已审核
                shippingEasyOrder.OrderStatus = "awaiting_shipment";

                // Puts the payment plugin's friendly name in Custom_1, or the raw system name when
                // the plugin cannot be loaded.
                var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
                shippingEasyOrder.Custom_1 = $"Payment: {paymentMethod?.PluginDescriptor.FriendlyName ?? order.PaymentMethodSystemName}";

                if (!string.IsNullOrWhiteSpace(order.CheckoutAttributeDescription))
                {
                    shippingEasyOrder.Notes = order.CheckoutAttributeDescription;
                }

                // A new client is built per call from the trimmed store settings.
                var client = new Client(apiKey, apiSecret, baseUrl);
                var response = await client.CreateOrderAsync(storeKey, shippingEasyOrder);

                if (this._showDebugInfo == true)
                {
                    await this.LogMessageAsync($"ShippingEasyService.SendOrderAsync, orderId: {order.Id}, status: {response.HttpResponse.Status}, {response.HttpResponse.Body}");
                }

                // Setting the uploaded flag only on success lets a failed upload be retried
                // through the queue.
                if (response.Success)
                {
                    await _genericAttributeService.SaveAttributeAsync<bool>(order, ShippingEasyDefaults.ORDER_UPLOADED, true);
                }
                else
                {
                    // A failed response leaves the flag unset and carries the service's error text
                    // into the order note and the return value.
                    error = response.Errors;
                }
            }
            catch (Exception ex)
            {
                // Any exception while building or posting, including one from a lookup, is logged
                // and turned into the returned error; the order note below is still written.
                await _logger.ErrorAsync($"ShippingEasy, order: {order.Id}", ex);
                error = ex.Message;

                if (this._showDebugInfo == true)
                {
                    await this.LogMessageAsync($"ShippingEasyService.SendOrderAsync, orderId: {order.Id}, {ex.Message}");
                    await this.LogMessageAsync(infoBuilder.ToString());
                }
            }

            // Every attempt that reaches the client call, or throws inside the try, ends with an
            // admin-only note whose text depends only on whether error is blank.
            var result = "";
            var bRet = false;
            if (string.IsNullOrWhiteSpace(error))
            {
                bRet = true;
                result = "ShippingEasy order is successfully created.";
            }
            else
            {
                result = "Error creating ShippingEasy order: " + error;
            }

            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = result,
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });

            return (bRet, error);
        }

        /// <summary>
        /// Cancels the order on ShippingEasy by its id as text and records the outcome as an
        /// admin-only note. It returns false with an empty error, and writes no note, when the
        /// order is null or the plugin is off for its store.
        /// </summary>
        public virtual async Task<(bool success, string error)> CancelOrderAsync(Order order)
        {
            var error = "";

            // Unlike SendOrderAsync, no address, item or uploaded-flag checks run here; the order
            // is cancelled remotely whatever its state.
            if (order == null)
            {
                return (false, error);
            }

            var shippingEasySettings = await _settingService.LoadSettingAsync<ShippingEasySettings>(order.StoreId);
            if (!shippingEasySettings.Enabled)
            {
                return (false, error);
            }

            // Same credential handling as SendOrderAsync: trimmed values, and null instead of a
            // blank base URL.
            var apiKey = (shippingEasySettings.ApiKey ?? "").Trim();
            var apiSecret = (shippingEasySettings.ApiSecret ?? "").Trim();
            var baseUrl = (shippingEasySettings.BaseUrl ?? "").Trim();
            var storeKey = (shippingEasySettings.StoreApiKey ?? "").Trim();
            if (string.IsNullOrEmpty(baseUrl)) baseUrl = null;

            try
            {
                // The external id sent must match the one SendOrderAsync set, which is the order
                // id as text.
                var client = new Client(apiKey, apiSecret, baseUrl);
                var cancelResponse = await client.CancelOrderAsync(storeKey, order.Id.ToString());

                if (this._showDebugInfo == true)
                {
                    await this.LogMessageAsync($"ShippingEasyService.CancelOrderAsync, orderId: {order.Id}, status: {cancelResponse.HttpResponse.Status}, {cancelResponse.HttpResponse.Body}");
                }

                // Both a failed response and an exception leave a non-empty error, which the queue
                // drain in SyncAsync uses to keep an uploaded order for another try.
                if (!cancelResponse.Success)
                {
                    error = cancelResponse.Errors;
                }
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"ShippingEasy Cancel, order: {order.Id}", ex);
                error = ex.Message;

                if (this._showDebugInfo == true)
                {
                    await this.LogMessageAsync($"ShippingEasyService.CancelOrderAsync, orderId: {order.Id}, {ex.Message}");
                }
            }
            // Unlike the send note, the failure note does not include the error text; the caller
            // still gets it in the return value.
            var result = "";
            var bRet = false;
            if (string.IsNullOrWhiteSpace(error))
            {
                bRet = true;
                result = "ShippingEasy order cancellation was successful.";
            }
            else
            {
                result = "Error cancelling ShippingEasy order.";
            }

            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = result,
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
            return (bRet, error);
        }

        /// <summary>
        /// 发货通知
        /// </summary>
        public virtual async Task ShipmentNotificationAsync(string notificationBody)
        {

            // Handles one ShippingEasy shipment callback body. Errors are logged and swallowed, so
            // the method never throws to the caller.
            try
            {
                // Uses the library's serializer settings so the callback's field names bind to the
                // response types.
                var shipmentCallBack = JsonConvert.DeserializeObject<ShipmentNotificationCallback>(notificationBody, Serialization.Settings);

                // A callback with no shipment, a blank tracking number or no orders is ignored
                // without logging.
                if (shipmentCallBack?.Shipment == null
                    || string.IsNullOrWhiteSpace(shipmentCallBack.Shipment.tracking_number)
                    || shipmentCallBack.Shipment.Orders.Count == 0)
                {
                    return;
                }

                // One shipment can cover several ShippingEasy orders; each is recorded on its own
                // local order.
                foreach (var shippingeasyOrder in shipmentCallBack.Shipment.Orders)
                {
                    await AddDeliveryNodeAsync(shippingeasyOrder);
                }
            }
            catch (JsonException ex)
            {
                // Malformed JSON is caught first and handled the same way as any other exception.
                await this._logger.ErrorAsync($"ShippingEasy:Callback", ex);
                if (this._showDebugInfo == true)
                {
                    await this.LogMessageAsync($"ShippingEasyService.ShipmentNotificationAsync, {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                await this._logger.ErrorAsync($"ShippingEasy:Callback", ex);
                if (this._showDebugInfo == true)
                {
                    await this.LogMessageAsync($"ShippingEasyService.ShipmentNotificationAsync, {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Records one ShippingEasy order's shipment locally. It maps the order back by external
        /// id, creates a shipment for the first tracking number not yet stored, adds shipment items
        /// from the returned line items, writes a note, can update the carrier, and then ships and
        /// optionally completes the order. It is called from both the callback and the sync pass,
        /// so its tracking-number check is what keeps repeated deliveries of the same shipment from
        /// creating duplicates.
        /// </summary>
        private async Task AddDeliveryNodeAsync(ShippingEasy.Order shippingeasyOrder)
        {
            // A null entry is logged as an error; every other incomplete payload below is skipped
            // silently.
            if (shippingeasyOrder == null)
            {
                await this._logger.ErrorAsync("ShippingEasy: order null");
                if (this._showDebugInfo == true)
                {
                    await this.LogMessageAsync("ShippingEasy: order null");
                }
                return;
            }

            // These checks need an external id, a status, a recipient, and a first shipment with a
            // tracking number before any lookup is made.
            if (string.IsNullOrWhiteSpace(shippingeasyOrder.ExternalOrderIdentifier))
            {
                return;
            }

            if (string.IsNullOrEmpty(shippingeasyOrder.OrderStatus))
            {
                return;
            }


            if (shippingeasyOrder.Recipients == null)
            {
                return;
            }

            var recipient = shippingeasyOrder.Recipients.FirstOrDefault();
            if (recipient == null)
            {
                return;
            }

            if (shippingeasyOrder.Shipments == null)
            {
                return;
            }

            var shipment = shippingeasyOrder.Shipments.FirstOrDefault();
            if (shipment == null || string.IsNullOrWhiteSpace(shipment.tracking_number))
            {
                return;
            }

            // The external id was written as the local order id; anything that does not parse as
            // an int cannot be matched.
            var orderId = 0;
            if (!int.TryParse(shippingeasyOrder.ExternalOrderIdentifier, out orderId))
            {
                await this._logger.ErrorAsync($"ShippingEasy: ExternalOrderIdentifier not a number {shippingeasyOrder.ExternalOrderIdentifier}");
                return;
            }

            var order = await _orderService.GetOrderByIdAsync(orderId);
            if (order == null)
            {
                if (this._showDebugInfo == true)
                {
                    await this.LogMessageAsync($"ShippingEasyService.AddDeliveryNodeAsync, {orderId} order is null");
                }

                return;
            }

            // Finished, cancelled, delivered or no-shipping orders get no further shipments.
            if (order.OrderStatus == OrderStatus.Complete
                || order.OrderStatus == OrderStatus.Cancelled
                || order.ShippingStatus == ShippingStatus.Delivered
                || order.ShippingStatus == ShippingStatus.ShippingNotRequired)
            {
                return;
            }

            // Picks the first returned shipment whose trimmed tracking number, ignoring case, is
            // not already on a local shipment. When all are known, for example on a repeated
            // callback, nothing is created.
            var existingShipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);
            shipment = shippingeasyOrder.Shipments.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n?.tracking_number)
                && !existingShipments.Any(s => (s.TrackingNumber ?? "").Trim().Equals(n.tracking_number.Trim(), StringComparison.InvariantCultureIgnoreCase)));
            if (shipment == null)
            {
                return;
            }
            // The trimmed number is what is stored, so later comparisons against it line up.
            var trackNumber = shipment.tracking_number.Trim();

            if (this._showDebugInfo == true)
            {
                await this.LogMessageAsync($"ShippingEasyService.AddDeliveryNodeAsync, {shipment.tracking_number}, Shipping Cost: {shipment.shipment_cost}");
            }

            // The cost is divided by 100 and shown with two decimals as USD; with no cost the
            // comment stays "Shipping Cost:".
            var adminComment = "Shipping Cost:";
            if (shipment.shipment_cost != null)
            {
                adminComment += string.Format(" {0:N2} USD", shipment.shipment_cost.Value / 100);
            }

            // Weight starts null and is filled in after the items are added, because the shipment
            // must be inserted first to get the Id that its items point to.
            var newShipment = new Nop.Core.Domain.Shipping.Shipment
            {
                OrderId = order.Id,
                TrackingNumber = trackNumber,
                TotalWeight = null,
                ShippedDateUtc = null,
                DeliveryDateUtc = null,
                AdminComment = adminComment,
                CreatedOnUtc = DateTime.UtcNow,
            };

            await _shipmentService.InsertShipmentAsync(newShipment);

            // Stays null unless at least one matched item has a weight; each such item adds
            // ItemWeight times the returned quantity.
            decimal? totalWeight = null;
            foreach (var shippingeasyItem in recipient.LineItems)
            {
                var itemId = 0;
                // Line items are matched through ExtLineItemId, which SendOrderAsync set to the
                // order item id; items from another order are skipped.
                if (!int.TryParse(shippingeasyItem.ExtLineItemId, out itemId))
                {
                    continue;
                }

                var orderItem = await _orderService.GetOrderItemByIdAsync(itemId);
                if (orderItem == null || orderItem.OrderId != orderId)
                {
                    continue;
                }

                // A missing quantity becomes 0, so the shipment item is still created but ships
                // nothing.
                var itemQuantity = shippingeasyItem.Quantity ?? 0;

                var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
                if (product == null)
                {
                    continue;
                }

                if (orderItem.ItemWeight!=null)
                {
                    decimal? itemWeight = orderItem.ItemWeight * itemQuantity;
                    totalWeight = (totalWeight ?? 0) + itemWeight;
                }

                var shipmentItem = new Nop.Core.Domain.Shipping.ShipmentItem
                {
                    ShipmentId = newShipment.Id,
                    OrderItemId = orderItem.Id,
                    Quantity = itemQuantity
                };

                await _shipmentService.InsertShipmentItemAsync(shipmentItem);
            }

            // Saves the summed weight onto the shipment that was inserted earlier.
            newShipment.TotalWeight = totalWeight;
            await _shipmentService.UpdateShipmentAsync(newShipment);


            // Writes an admin-only note with the tracking number and, when known, the same cost
            // figure that was used in the shipment comment.
            var noteText = $"Shipping details has been updated, the tracking number is {trackNumber}";
            if (shipment.shipment_cost != null)
            {
                noteText += string.Format(", {0:N2} USD", shipment.shipment_cost.Value / 100);
            }

            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = noteText,
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });


            // Settings are loaded for the order's store, since a sync or callback can deliver
            // orders from any store.
            var shippingEasySettings = await _settingService.LoadSettingAsync<ShippingEasySettings>(order.StoreId);
            if (shippingEasySettings.ReadCarrierFromShippingEasy)
            {
                if (this._showDebugInfo == true)
                {
                    await this.LogMessageAsync($"ShippingEasyService.AddDeliveryNodeAsync, {order.Id} read ShippingMethod from ShippingEasy.");
                }

                // When enabled, the carrier ShippingEasy actually used overrides the order's
                // shipping method. A blank carrier leaves the order untouched.
                var carrier = shipment.carrier_key;
                var service = shipment.carrier_service_key;
                if (!string.IsNullOrWhiteSpace(carrier))
                {
                    // For USPS or FedEx, if the order's rate method is empty or lacks the carrier
                    // key, it is switched to the first active shipping plugin for the store whose
                    // system name contains the matching keyword. These Contains checks are
                    // case-sensitive.
                    if (carrier.Equals(CarrierKey.USPS, StringComparison.InvariantCultureIgnoreCase)
                        && ((string.IsNullOrWhiteSpace(order.ShippingRateComputationMethodSystemName)) || (!order.ShippingRateComputationMethodSystemName.Contains(CarrierKey.USPS))))
                    {
                        var provider = (await _shippingPluginManager.LoadActivePluginsAsync(storeId: order.StoreId)).FirstOrDefault(plugin => plugin.PluginDescriptor.SystemName.Contains(ShippingMethodNameKeyWord.USPS));
                        if (provider != null)
                        {
                            order.ShippingRateComputationMethodSystemName = provider.PluginDescriptor.SystemName;
                        }
                    }
                    if (carrier.Equals(CarrierKey.Fedex, StringComparison.InvariantCultureIgnoreCase)
                        && ((string.IsNullOrWhiteSpace(order.ShippingRateComputationMethodSystemName)) || (!order.ShippingRateComputationMethodSystemName.Contains(CarrierKey.Fedex))))
                    {
                        var provider = (await _shippingPluginManager.LoadActivePluginsAsync(storeId: order.StoreId)).FirstOrDefault(plugin => plugin.PluginDescriptor.SystemName.Contains(ShippingMethodNameKeyWord.Fedex));
                        if (provider != null)
                        {
                            order.ShippingRateComputationMethodSystemName = provider.PluginDescriptor.SystemName;
                        }
                    }
                    // Freight follows the same rule, but the order's current system name is
                    // checked against lowercase "freight".
                    if (carrier.Equals("freight", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (string.IsNullOrWhiteSpace(order.ShippingRateComputationMethodSystemName) || (!order.ShippingRateComputationMethodSystemName.Contains("freight")))
                        {
                            var provider = (await _shippingPluginManager.LoadActivePluginsAsync(storeId: order.StoreId)).FirstOrDefault(plugin => plugin.PluginDescriptor.SystemName.Contains(ShippingMethodNameKeyWord.Freight));
                            if (provider != null)
                            {
                                order.ShippingRateComputationMethodSystemName = provider.PluginDescriptor.SystemName;
                            }
                        }
                    }

                    // The readable name is stored even when no matching plugin was found, and the
                    // order is saved once for both changes.
                    order.ShippingMethod = BuildShippingMethodName(carrier, service);
                    await _orderService.UpdateOrderAsync(order);
                }
            }

            // Customers are notified only for recent orders. For example, with the setting at 0
            // the limit becomes 7 days, so a 10-day-old order ships without a notice.
            var notifyCustomer = true;
            var daysToNotify = shippingEasySettings.DaysPastCustomerNotification;
            if (daysToNotify <= 0) daysToNotify = 7;
            if ((DateTime.UtcNow - order.CreatedOnUtc).TotalDays > daysToNotify)
            {
                notifyCustomer = false;
            }

            // Only orders that can still move to shipped are passed on; the shipment above has
            // already been recorded either way.
            if (order.ShippingStatus == ShippingStatus.NotYetShipped || order.ShippingStatus == ShippingStatus.PartiallyShipped)
            {
                if (this._showDebugInfo == true)
                {
                    await this.LogMessageAsync($"ShippingEasyService.AddDeliveryNodeAsync, {order.Id} , Ship.");
                }

                // The shipment is handed on with the notify choice made above.
                await _orderProcessingService.ShipAsync(newShipment, notifyCustomer);
            }

            // The order is reloaded because ShipAsync may have changed its stored shipping status,
            // and only an order now marked Shipped is completed.
            if (shippingEasySettings.ChangeOrderStatusComplete)
            {
                order = await _orderService.GetOrderByIdAsync(orderId);
                if (order.ShippingStatus == ShippingStatus.Shipped)
                {
                    if (this._showDebugInfo == true)
                    {
                        await this.LogMessageAsync($"ShippingEasyService.AddDeliveryNodeAsync, {order.Id} , Complete.");
                    }

                    await _orderProcessingService.CompletedOrderAsync(order);

                }
            }

            if (this._showDebugInfo == true)
            {
                await this.LogMessageAsync($"ShippingEasyService.AddDeliveryNodeAsync, {order.Id} , Commit Stage Ended.");
            }
        }

        /// <summary>
        /// 同步订单
        /// </summary>
        public virtual async Task SyncAsync()
        {
            // Runs the per-store sync for every store in turn; each store's settings decide
            // whether anything happens for it.
            var allStores = await _storeService.GetAllStoresAsync();
            foreach (var store in allStores)
            {
                await SyncAsync(store);
            }
        }

        /// <summary>
        /// First pulls awaiting-shipment orders for the store page by page and records their
        /// shipments. It then drains the queue of orders marked by generic attribute, sending or
        /// cancelling each one. The pull remembers when it last ran in the LastUpdated setting,
        /// which is saved only after the last page succeeds.
        /// </summary>
        private async Task SyncAsync(Nop.Core.Domain.Stores.Store store)
        {
            if (store == null)
            {
                return;
            }

            var shippingEasySettings = await _settingService.LoadSettingAsync<ShippingEasySettings>(store.Id);
            if (!shippingEasySettings.Enabled)
            {
                return;
            }

            // The base URL is not yet nulled here, so the debug log below prints it as configured
            // before the blank check.
            var apiKey = (shippingEasySettings.ApiKey ?? "").Trim();
            var apiSecret = (shippingEasySettings.ApiSecret ?? "").Trim();
            var baseUrl = (shippingEasySettings.BaseUrl ?? "").Trim();
            var storeKey = (shippingEasySettings.StoreApiKey ?? "").Trim();
            // Stays null, so no update filter is sent, when the last run is 80 or more days ago or
            // LastUpdated lies in the future.
            DateTimeOffset? timeStamp = null;
            // Taken before any request, so the saved LastUpdated does not skip orders that change
            // during this run.
            var utcNow = DateTime.UtcNow;
            var totalTime = utcNow - shippingEasySettings.LastUpdated;
            if (totalTime.Days < 80 && totalTime.Days >= 0)
            {
                // Goes back 10 days before the last run and drops the seconds. Those date and time
                // parts are then used with a fixed -6 hour offset; for example, 10:37:52 becomes
                // 10:37:00 at -06:00. The 10-day overlap means orders already seen come back, and
                // the tracking-number check in AddDeliveryNodeAsync keeps them from duplicating.
                var utcOffset = new TimeSpan(-6, 0, 0);
                var dbSettingsUpdatedTime = shippingEasySettings.LastUpdated.AddDays(-10);
                timeStamp = new DateTimeOffset(dbSettingsUpdatedTime.Year, dbSettingsUpdatedTime.Month, dbSettingsUpdatedTime.Day, dbSettingsUpdatedTime.Hour, dbSettingsUpdatedTime.Minute, 0, utcOffset);
            }
            if (string.IsNullOrEmpty(baseUrl)) baseUrl = null;

            try
            {
                // One client serves every page request for this store.
                var client = new Client(apiKey, apiSecret, baseUrl);

                // Page numbers start at 1; 0 is the value that ends the loop.
                var pageNumber = 1;

                do
                {
                    // Only orders in the awaiting_shipment status are requested, the same status
                    // SendOrderAsync gives the orders it creates.
                    var response = await client.GetOrdersAsync(new OrderQuery()
                    {
                        StoreKey = storeKey,
                        Status = "awaiting_shipment",
                        LastUpdated = timeStamp,
                        Page = pageNumber,
                        ResultsPerPage = pageSize,
                    });

                    if (this._showDebugInfo == true)
                    {
                        var infoBuilder = new StringBuilder();
                        infoBuilder.AppendLine($"ShippingEasyService.SyncAsync, SyncOrder, storeId: {store.Id}, store.Url: {store.Url}");
                        infoBuilder.AppendLine($"BaseUrl: {baseUrl}");
                        infoBuilder.AppendLine($"shippingEasySettings.LastUpdated: {shippingEasySettings.LastUpdated}");
                        infoBuilder.AppendLine($"TimeStamp: {timeStamp}");
                        infoBuilder.AppendLine($"Response Status: {response.HttpResponse.Status}");
                        infoBuilder.AppendLine($"pageSize: {pageSize}");
                        infoBuilder.AppendLine($"pageNumber: {pageNumber}");
                        if (response.Meta != null)
                        {
                            infoBuilder.AppendLine($"Response Meta, CurrentPage: {response.Meta.CurrentPage}");
                            infoBuilder.AppendLine($"Response Meta, NextPage: {response.Meta.NextPage}");
                            infoBuilder.AppendLine($"Response Meta, TotalCount: {response.Meta.TotalCount}");
                        }
                        infoBuilder.AppendLine($"Response Success: {response.Success}");
                        if (response.Success)
                        {
                            infoBuilder.AppendLine($"Response Success, Order Count: {response.Orders.Count()}");
                        }
                        // The response body is logged only when it is shorter than 1024
                        // characters, so large pages do not flood the debug log.
                        if (response.HttpResponse.Body.Length < 1024)
                        {
                            infoBuilder.AppendLine($"Response Body: {response.HttpResponse.Body}");
                        }

                        await this.LogMessageAsync(infoBuilder.ToString());
                    }

                    // Reset before checking the result, so a failed response or a missing next
                    // page ends the loop.
                    pageNumber = 0;
                    if (response.Success)
                    {
                        var syncOrderCount = 0;
                        foreach (var shippingeasyOrder in response.Orders)
                        {
                            if (shippingeasyOrder == null)
                            {
                                continue;
                            }

                            // An error on one order is logged and the loop moves on to the next,
                            // so one bad order does not stop the page or keep LastUpdated from
                            // being saved.
                            try
                            {
                                await AddDeliveryNodeAsync(shippingeasyOrder);
                            }
                            catch (Exception ex)
                            {
                                await _logger.ErrorAsync($"ShippingEasy: XML {shippingeasyOrder.ExternalOrderIdentifier}", ex);

                                if (this._showDebugInfo == true)
                                {
                                    await this.LogMessageAsync($"ShippingEasyService.Sync, orderId: {shippingeasyOrder.ExternalOrderIdentifier}, {ex.Message}");
                                }
                            }

                            // Counts every non-null order processed, including ones whose handling
                            // threw.
                            syncOrderCount++;
                        }

                        if (this._showDebugInfo == true)
                        {
                            await this.LogMessageAsync($"ShippingEasyService.Sync, orders end, count: {syncOrderCount}.");
                        }


                        if (response.Meta != null)
                        {
                            if (response.Meta.NextPage != null)
                            {
                                // A next page sets a positive page number; continue jumps to the
                                // while condition and so fetches that page without saving
                                // LastUpdated.
                                pageNumber = (int)response.Meta.NextPage;
                                continue;
                            }
                        }

                        // Reached only after the last page of a successful run. A failed response
                        // or an exception leaves the old value, so the next run covers the same
                        // window again.
                        shippingEasySettings.LastUpdated = utcNow;
                        await _settingService.SaveSettingAsync(shippingEasySettings, x => x.LastUpdated, store.Id, true);
                    }

                } while (pageNumber > 0);
            }
            catch (Exception ex)
            {
                // A failure here does not skip the queue drain below, which runs whether or not
                // the pull succeeded.
                await _logger.ErrorAsync($"ShippingEasy:{store.Id} {shippingEasySettings.LastUpdated}", ex);
                if (this._showDebugInfo == true)
                {
                    await this.LogMessageAsync($"ShippingEasyService.Sync, {store.Id}, {shippingEasySettings.LastUpdated}, {ex.Message}, {ex.StackTrace}");
                }
            }


            // Each returned attribute marks one queued order, with EntityId as the order id; the
            // list is read once and changes made during the loop are not seen.
            var lastTimeUpdatedOrders = await _genericAttributeService.GetAttributesForKeyAsync("Order", ShippingEasyDefaults.ORDER_ATTRIBUTE_NAME);
            // Holds the queue entries to keep; every other entry read above is deleted at the end.
            var failedOrders = new List<GenericAttribute>();
            foreach (var lastTimeUpdatedOrder in lastTimeUpdatedOrders)
            {
                if (this._showDebugInfo == true)
                {
                    await this.LogMessageAsync($"ShippingEasyService.Sync, key:{lastTimeUpdatedOrder.EntityId}, {lastTimeUpdatedOrder.Id}");
                }

                var order = await _orderService.GetOrderByIdAsync(lastTimeUpdatedOrder.EntityId);
                // Orders that fail this filter, such as deleted, pickup or fully shipped orders or
                // ones missing an address, are not sent and are still removed from the queue.
                if (order != null && !order.Deleted && (!order.PickupInStore) && order.BillingAddressId != 0 && (order.ShippingAddressId != null && order.ShippingAddressId != 0) && await _orderService.HasItemsToAddToShipmentAsync(order))
                {
                    //an uploaded order that ShippingEasy fails to cancel, or an order it fails to take, stays queued for the next run
                    var uploaded = await _genericAttributeService.GetAttributeAsync<bool>(order, ShippingEasyDefaults.ORDER_UPLOADED);
                    if (order.OrderStatus == OrderStatus.Cancelled)
                    {
                        // A cancelled order is cancelled remotely. It stays queued only if the
                        // cancel reported an error and the order had been uploaded, because an
                        // order that was never sent has nothing to cancel.
                        if (!string.IsNullOrEmpty((await CancelOrderAsync(order)).error) && uploaded)
                        {
                            failedOrders.Add(lastTimeUpdatedOrder);
                        }
                    }
                    else
                    {
                        // Any other order is sent. It stays queued only if the send reported an
                        // error and the order was not uploaded before the call; skips that return
                        // an empty error, such as the white-product case, leave the queue.
                        if (!string.IsNullOrEmpty((await SendOrderAsync(order)).error) && !uploaded)
                        {
                            failedOrders.Add(lastTimeUpdatedOrder);
                        }
                    }
                }
            }
            // Deletes every entry read at the start except the failures, so successes, skips and
            // filtered-out orders all leave the queue in one call.
            await _genericAttributeService.DeleteAttributesAsync(lastTimeUpdatedOrders.Except(failedOrders).ToList());
        }

        #endregion
    }
}
