/*
 * Provides the concrete order processing used by the plugin. It inherits all standard order
 * handling from the platform's OrderProcessingService and adds one method that moves an order
 * straight to the Complete status. The class keeps no state of its own; every dependency is
 * forwarded to the base class, which owns it.
 */
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Customers;
using Nop.Core.Events;
using Nop.Services.Affiliates;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Customers;
using Nop.Services.Discounts;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services.Vendors;

namespace MelveVo.Plugin.Misc.ShippingEasyCom.Services
{
    /// <summary>
    /// Implements both the base processing behaviour and the plugin interface, so one instance
    /// serves as either type wherever it is resolved.
    /// </summary>
    public class ShippingEasyOrderProcessingService : OrderProcessingService, IShippingEasyOrderProcessingService
    {
        /// <summary>
        /// Every argument is forwarded positionally to the base constructor, so the list and its
        /// order must match the base signature exactly; adding or reordering a parameter here
        /// without matching the base call breaks compilation or wires the wrong service.
        /// </summary>
        public ShippingEasyOrderProcessingService(
          CurrencySettings currencySettings,
          IAddressService addressService,
          IAffiliateService affiliateService,
          ICheckoutAttributeFormatter checkoutAttributeFormatter,
          ICountryService countryService,
          ICurrencyService currencyService,
          ICustomerActivityService customerActivityService,
          ICustomerService customerService,
          ICustomNumberFormatter customNumberFormatter,
          IDiscountService discountService,
          IEncryptionService encryptionService,
          IEventPublisher eventPublisher,
          IGenericAttributeService genericAttributeService,
          IGiftCardService giftCardService,
          ILanguageService languageService,
          ILocalizationService localizationService,
          ILogger logger,
          IOrderService orderService,
          IOrderTotalCalculationService orderTotalCalculationService,
          IPaymentPluginManager paymentPluginManager,
          IPaymentService paymentService,
          IPdfService pdfService,
          IPriceCalculationService priceCalculationService,
          IPriceFormatter priceFormatter,
          IProductAttributeFormatter productAttributeFormatter,
          IProductAttributeParser productAttributeParser,
          IProductService productService,
          IReturnRequestService returnRequestService,
          IRewardPointService rewardPointService,
          IShipmentService shipmentService,
          IShippingService shippingService,
          IShoppingCartService shoppingCartService,
          IStateProvinceService stateProvinceService,
          IStoreService storeService,
          ITaxService taxService,
          IVendorService vendorService,
          IWebHelper webHelper,
          IWorkContext workContext,
          IWorkflowMessageService workflowMessageService,
          LocalizationSettings localizationSettings,
          OrderSettings orderSettings,
          PaymentSettings paymentSettings,
          RewardPointsSettings rewardPointsSettings,
          ShippingSettings shippingSettings,
          TaxSettings taxSettings)
          : base(currencySettings, addressService, affiliateService, checkoutAttributeFormatter,

                countryService, currencyService, customerActivityService, customerService,
        customNumberFormatter, discountService, encryptionService, eventPublisher,
        genericAttributeService, giftCardService, languageService, localizationService,
        logger, orderService, orderTotalCalculationService, paymentPluginManager,
        paymentService, pdfService, priceCalculationService, priceFormatter,
        productAttributeFormatter, productAttributeParser, productService,
        returnRequestService, rewardPointService, shipmentService, shippingService,
        shoppingCartService, stateProvinceService, storeService, taxService, vendorService,
        webHelper, workContext, workflowMessageService, localizationSettings,
        orderSettings, paymentSettings, rewardPointsSettings, shippingSettings, taxSettings)
        {

        }

        /// <summary>
        /// Sets the status through the inherited SetOrderStatusAsync rather than the public
        /// workflow methods, so status-change side effects are those of the base method alone.
        /// </summary>
        public virtual async Task CompletedOrderAsync(Order order)
        {
            // The final false is the base method's customer-notification flag, so completing an
            // order this way sends no completion message to the customer.
            await SetOrderStatusAsync(order, OrderStatus.Complete, false);
        }
    }
}
