// Stand-in for nopCommerce 4.60's Nop.Services (library not available here): the service interfaces the plug-in
// names, and plain implementations of them over the JSON data store. Interfaces the plug-in only passes on are empty.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Affiliates;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services.Vendors;

namespace Nop.Services.Affiliates { public interface IAffiliateService; }
namespace Nop.Services.Discounts { public interface IDiscountService; }
namespace Nop.Services.Tax { public interface ITaxService; }
namespace Nop.Services.Vendors { public interface IVendorService; }

namespace Nop.Services.Catalog
{
    public interface IProductService { Task<Product> GetProductByIdAsync(int productId); }

    public interface ISpecificationAttributeService
    {
        Task<IList<SpecificationAttribute>> GetSpecificationAttributesAsync();
        Task<IList<SpecificationAttributeOption>> GetSpecificationAttributeOptionsBySpecificationAttributeAsync(int specificationAttributeId);
        Task<IList<ProductSpecificationAttribute>> GetProductSpecificationAttributesAsync(int productId = 0, int specificationAttributeOptionId = 0);
    }

    public interface IProductAttributeFormatter
    {
        Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store, string separator = "<br />",
            bool htmlEncode = true, bool renderPrices = true, bool renderProductAttributes = true, bool renderGiftCardAttributes = true, bool allowHyperlinks = true);
    }

    public interface IProductAttributeParser { Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml); }
    public interface IPriceCalculationService;
    public interface IPriceFormatter;
}

namespace Nop.Services.Common
{
    public interface IAddressService { Task<Address> GetAddressByIdAsync(int addressId); }

    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
        Task DeleteAttributesAsync(IList<GenericAttribute> attributes);
    }

    public interface IPdfService;
}

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);
        Task ClearCacheAsync();
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService { Task<Customer> GetCustomerByIdAsync(int customerId); }
    public interface ICustomerActivityService;
}

namespace Nop.Services.Directory
{
    public interface ICountryService { Task<Country> GetCountryByAddressAsync(Address address); }
    public interface IStateProvinceService { Task<StateProvince> GetStateProvinceByAddressAsync(Address address); }

    public interface IMeasureService
    {
        Task<MeasureWeight> GetMeasureWeightByIdAsync(int measureWeightId);
        Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword);
    }

    public interface ICurrencyService;
}

namespace Nop.Services.Events
{
    public interface IConsumer<T> { Task HandleEventAsync(T eventMessage); }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);
    }

    public interface ILanguageService;
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    public interface IWorkflowMessageService;

    public enum NotifyType { Success, Error }

    public record NotifyData(NotifyType Type, string Message, bool Encode);

    // kept in TempData under one key as JSON, for the page that follows (or this one) to show
    public class NotificationService(IHttpContextAccessor http) : INotificationService
    {
        public const string TempDataKey = "nop.notifications";

        public void SuccessNotification(string message, bool encode = true) => Add(NotifyType.Success, message, encode);

        public void ErrorNotification(string message, bool encode = true) => Add(NotifyType.Error, message, encode);

        // for the host's layout: the pending notifications, removed from TempData
        public static IList<NotifyData> TakeNotifications(ITempDataDictionary tempData)
        {
            var messages = Read(tempData);
            tempData.Remove(TempDataKey);
            return messages;
        }

        private void Add(NotifyType type, string message, bool encode)
        {
            var context = http.HttpContext;
            if (context == null)
                return;
            var tempData = context.RequestServices.GetRequiredService<ITempDataDictionaryFactory>().GetTempData(context);
            var messages = Read(tempData);
            messages.Add(new NotifyData(type, message, encode));
            tempData[TempDataKey] = JsonConvert.SerializeObject(messages);
        }

        private static List<NotifyData> Read(ITempDataDictionary tempData) =>
            tempData.Peek(TempDataKey) is string json ? JsonConvert.DeserializeObject<List<NotifyData>>(json) : new List<NotifyData>();
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task UpdateOrderAsync(Order order);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task<OrderItem> GetOrderItemByIdAsync(int orderItemId);
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);
        Task InsertOrderNoteAsync(OrderNote orderNote);
        Task<bool> HasItemsToAddToShipmentAsync(Order order);
        Task<int> GetTotalNumberOfItemsCanBeAddedToShipmentAsync(OrderItem orderItem);
    }

    public interface IOrderProcessingService
    {
        Task ShipAsync(Shipment shipment, bool notifyCustomer);
        Task MarkOrderAsPaidAsync(Order order);
        Task CancelOrderAsync(Order order, bool notifyCustomer);
    }

    public interface ICheckoutAttributeFormatter;
    public interface ICustomNumberFormatter;
    public interface IGiftCardService;
    public interface IOrderTotalCalculationService;
    public interface IReturnRequestService;
    public interface IRewardPointService;
    public interface IShoppingCartService;

    public class OrderProcessingService : IOrderProcessingService
    {
        private readonly IEventPublisher _eventPublisher;
        private readonly IOrderService _orderService;
        private readonly IProductService _productService;
        private readonly IShipmentService _shipmentService;

        public OrderProcessingService(CurrencySettings currencySettings, IAddressService addressService, IAffiliateService affiliateService,
            ICheckoutAttributeFormatter checkoutAttributeFormatter, ICountryService countryService, ICurrencyService currencyService,
            ICustomerActivityService customerActivityService, ICustomerService customerService, ICustomNumberFormatter customNumberFormatter,
            IDiscountService discountService, IEncryptionService encryptionService, IEventPublisher eventPublisher,
            IGenericAttributeService genericAttributeService, IGiftCardService giftCardService, ILanguageService languageService,
            ILocalizationService localizationService, ILogger logger, IOrderService orderService,
            IOrderTotalCalculationService orderTotalCalculationService, IPaymentPluginManager paymentPluginManager, IPaymentService paymentService,
            IPdfService pdfService, IPriceCalculationService priceCalculationService, IPriceFormatter priceFormatter,
            IProductAttributeFormatter productAttributeFormatter, IProductAttributeParser productAttributeParser, IProductService productService,
            IReturnRequestService returnRequestService, IRewardPointService rewardPointService, IShipmentService shipmentService,
            IShippingService shippingService, IShoppingCartService shoppingCartService, IStateProvinceService stateProvinceService,
            IStoreService storeService, ITaxService taxService, IVendorService vendorService, IWebHelper webHelper, IWorkContext workContext,
            IWorkflowMessageService workflowMessageService, LocalizationSettings localizationSettings, OrderSettings orderSettings,
            PaymentSettings paymentSettings, RewardPointsSettings rewardPointsSettings, ShippingSettings shippingSettings, TaxSettings taxSettings)
        {
            _eventPublisher = eventPublisher;
            _orderService = orderService;
            _productService = productService;
            _shipmentService = shipmentService;
        }

        protected virtual async Task SetOrderStatusAsync(Order order, OrderStatus os, bool notifyCustomer)
        {
            var previous = order.OrderStatus;
            if (previous == os)
                return;
            order.OrderStatus = os;
            await _orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, $"Order status has been changed to {os}");
            await _eventPublisher.PublishAsync(new OrderStatusChangedEvent(order, previous));
        }

        /// <summary>
        /// The notifyCustomer argument is ignored here, so no message is ever sent to the customer,
        /// whereas nopCommerce notifies the customer when it is true.
        /// </summary>
        public virtual async Task ShipAsync(Shipment shipment, bool notifyCustomer)
        {
            var order = await _orderService.GetOrderByIdAsync(shipment.OrderId) ?? throw new NopException("Order cannot be loaded");
            if (shipment.ShippedDateUtc.HasValue)
                throw new NopException("This shipment is already shipped");
            shipment.ShippedDateUtc = DateTime.UtcNow;
            await _shipmentService.UpdateShipmentAsync(shipment);

            //quantities in shipped shipments, per order item
            var shipped = new Dictionary<int, int>();
            foreach (var s in (await _shipmentService.GetShipmentsByOrderIdAsync(order.Id)).Where(s => s.ShippedDateUtc.HasValue))
                foreach (var item in await _shipmentService.GetShipmentItemsByShipmentIdAsync(s.Id))
                    shipped[item.OrderItemId] = shipped.GetValueOrDefault(item.OrderItemId) + item.Quantity;
            var allShipped = true;
            foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
                if ((await _productService.GetProductByIdAsync(item.ProductId))?.IsShipEnabled != false && shipped.GetValueOrDefault(item.Id) < item.Quantity)
                    allShipped = false;

            order.ShippingStatus = allShipped ? ShippingStatus.Shipped : ShippingStatus.PartiallyShipped;
            await _orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, $"Shipment #{shipment.Id} has been sent");
        }

        /// <summary>
        /// This stub refuses only cancelled or already paid orders, whereas nopCommerce also
        /// refuses orders whose payment status is Refunded or Voided.
        /// </summary>
        public virtual async Task MarkOrderAsPaidAsync(Order order)
        {
            if (order.OrderStatus == OrderStatus.Cancelled || order.PaymentStatus == PaymentStatus.Paid)
                throw new NopException("You can't mark this order as paid");
            order.PaymentStatus = PaymentStatus.Paid;
            await _orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, "Order has been marked as paid");
            if (order.OrderStatus == OrderStatus.Pending)
                await SetOrderStatusAsync(order, OrderStatus.Processing, false);
            await _eventPublisher.PublishAsync(new OrderPaidEvent(order));
        }

        /// <summary>
        /// This stub only changes the status, and the notifyCustomer argument has no effect,
        /// whereas nopCommerce also returns the order's items to stock and can send a cancellation
        /// message to the customer.
        /// </summary>
        public virtual async Task CancelOrderAsync(Order order, bool notifyCustomer)
        {
            if (order.OrderStatus == OrderStatus.Cancelled)
                throw new NopException("The order is already cancelled");
            await SetOrderStatusAsync(order, OrderStatus.Cancelled, notifyCustomer);
        }

        private Task AddNoteAsync(Order order, string note) =>
            _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, CreatedOnUtc = DateTime.UtcNow });
    }
}

namespace Nop.Services.Payments
{
    public interface IPaymentMethod : Plugins.IPlugin;
    public interface IPaymentPluginManager { Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName); }
    public interface IPaymentService;
}

namespace Nop.Services.ScheduleTasks
{
    public interface IScheduleTask { Task ExecuteAsync(); }

    public interface IScheduleTaskService
    {
        Task<ScheduleTask> GetTaskByIdAsync(int taskId);
        Task<ScheduleTask> GetTaskByTypeAsync(string type);
        Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);
        Task InsertTaskAsync(ScheduleTask task);
        Task UpdateTaskAsync(ScheduleTask task);
        Task DeleteTaskAsync(ScheduleTask task);
    }

    public interface IScheduleTaskRunner
    {
        Task ExecuteAsync(ScheduleTask scheduleTask, bool forceRun = false, bool throwException = false, bool ensureRunOncePerPeriod = true);
    }

    public class ScheduleTaskRunner(IScheduleTaskService taskService, ILogger logger, IServiceProvider services) : IScheduleTaskRunner
    {
        public async Task ExecuteAsync(ScheduleTask scheduleTask, bool forceRun = false, bool throwException = false, bool ensureRunOncePerPeriod = true)
        {
            if (!scheduleTask.Enabled && !forceRun)
                return;
            //not twice within one period
            if (ensureRunOncePerPeriod && scheduleTask.LastStartUtc is DateTime lastStart && (DateTime.UtcNow - lastStart).TotalSeconds < scheduleTask.Seconds)
                return;
            try
            {
                var type = FindType(scheduleTask.Type) ?? throw new NopException($"Type '{scheduleTask.Type}' of the schedule task '{scheduleTask.Name}' is not found");
                var task = (IScheduleTask)ActivatorUtilities.GetServiceOrCreateInstance(services, type);
                scheduleTask.LastStartUtc = DateTime.UtcNow;
                await taskService.UpdateTaskAsync(scheduleTask);
                await task.ExecuteAsync();
                scheduleTask.LastEndUtc = scheduleTask.LastSuccessUtc = DateTime.UtcNow;
                await taskService.UpdateTaskAsync(scheduleTask);
            }
            catch (Exception exc)
            {
                if (scheduleTask.StopOnError)
                    scheduleTask.Enabled = false;
                scheduleTask.LastEndUtc = DateTime.UtcNow;
                await taskService.UpdateTaskAsync(scheduleTask);
                await logger.ErrorAsync($"Error while running the '{scheduleTask.Name}' schedule task. {exc.Message}", exc);
                if (throwException)
                    throw;
            }
        }

        // "Namespace.Type" or "Namespace.Type, Assembly"
        private static Type FindType(string typeName)
        {
            var parts = (typeName ?? "").Split(',').Select(p => p.Trim()).ToArray();
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => parts.Length == 1 || a.GetName().Name == parts[1])
                .Select(a => a.GetType(parts[0])).FirstOrDefault(t => t != null && typeof(IScheduleTask).IsAssignableFrom(t));
        }
    }
}

namespace Nop.Services.Security
{
    public interface IPermissionService { Task<bool> AuthorizeAsync(PermissionRecord permission); }
    public interface IEncryptionService;

    public static class StandardPermissionProvider
    {
        public static readonly PermissionRecord ManageOrders = new() { SystemName = "ManageOrders" };
        public static readonly PermissionRecord ManageShippingSettings = new() { SystemName = "ManageShippingSettings" };
    }
}

namespace Nop.Services.Shipping
{
    public interface IShipmentService
    {
        Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId);
        Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId);
        Task InsertShipmentAsync(Shipment shipment);
        Task InsertShipmentItemAsync(ShipmentItem shipmentItem);
        Task UpdateShipmentAsync(Shipment shipment);
    }

    public interface IShippingRateComputationMethod : Plugins.IPlugin;
    public interface IShippingPluginManager { Task<IList<IShippingRateComputationMethod>> LoadActivePluginsAsync(int storeId = 0); }
    public interface IShippingService;
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
        Task<Store> GetStoreByIdAsync(int storeId);
    }
}

namespace Nop.Services
{
    // values of settings and generic attributes as text: invariant culture, enums by name, dates round-trip, lists comma-separated
    internal static class ValueText
    {
        public static string From(object value) => value switch
        {
            null => "",
            string s => s,
            DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
            IEnumerable e => string.Join(",", e.Cast<object>().Select(From)),
            _ => TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value)
        };

        public static object To(string text, Type type)
        {
            if (type == typeof(string))
                return text;
            if (Nullable.GetUnderlyingType(type) is Type underlying)
                return string.IsNullOrEmpty(text) ? null : To(text, underlying);
            if (type == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (!IsList(type))
                return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
            var list = (IList)Activator.CreateInstance(type);
            foreach (var part in (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                list.Add(To(part, type.GetGenericArguments()[0]));
            return list;
        }

        public static bool TryTo(string text, Type type, out object value)
        {
            try
            {
                value = To(text, type);
                return true;
            }
            catch (Exception e) when (e is FormatException or NotSupportedException or ArgumentException)
            {
                value = null;
                return false;
            }
        }

        public static T To<T>(string text, T defaultValue) => TryTo(text, typeof(T), out var value) ? (T)value : defaultValue;
        public static bool Supported(Type type) => IsList(type) || TypeDescriptor.GetConverter(type).CanConvertFrom(typeof(string));
        private static bool IsList(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
    }

    // settings: key "{type name}.{property}" lower-case, per store, store 0 shared
    public class SettingService(NopDataStore db) : ISettingService
    {
        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() => (T)await LoadSettingAsync(typeof(T), storeId);

        public Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var all = db.List<Setting>();
            var settings = (ISettings)Activator.CreateInstance(type);
            foreach (var property in Properties(type))
            {
                var setting = Find(all, Key(type, property.Name), storeId) ?? Find(all, Key(type, property.Name), 0);
                if (setting != null && ValueText.TryTo(setting.Value, property.PropertyType, out var value))
                    property.SetValue(settings, value);
            }
            return Task.FromResult(settings);
        }

        public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new() =>
            Set(Properties(typeof(T)).Select(p => (Key(typeof(T), p.Name), p.GetValue(settings))), storeId);

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new() =>
            Set(new[] { (Key(keySelector), (object)keySelector.Compile()(settings)) }, storeId);

        public Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new() =>
            overrideForStore || storeId == 0 ? SaveSettingAsync(settings, keySelector, storeId) : DeleteSettingAsync(settings, keySelector, storeId);

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
            Task.FromResult(Find(db.List<Setting>(), Key(keySelector), storeId) != null);

        public Task DeleteSettingAsync<T>() where T : ISettings, new() =>
            db.Delete(db.List<Setting>().Where(s => (s.Name ?? "").Trim().StartsWith(typeof(T).Name + ".", StringComparison.OrdinalIgnoreCase)));

        public Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
            db.Delete(new[] { Find(db.List<Setting>(), Key(keySelector), storeId) }.Where(s => s != null));

        public Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            var all = db.List<Setting>();
            var setting = Find(all, key, storeId) ?? (loadSharedValueIfNotFound ? Find(all, key, 0) : null);
            return Task.FromResult(setting == null ? defaultValue : ValueText.To(setting.Value, defaultValue));
        }

        /// <summary>
        /// This does nothing because the stub has no cache: every load reads the data store again,
        /// and the clearCache arguments elsewhere are ignored, whereas nopCommerce caches settings
        /// and clears that cache here.
        /// </summary>
        public Task ClearCacheAsync() => Task.CompletedTask;

        private async Task Set(IEnumerable<(string Key, object Value)> values, int storeId)
        {
            var all = db.List<Setting>();
            var updated = new List<Setting>();
            foreach (var (key, value) in values)
            {
                var setting = Find(all, key, storeId);
                if (setting == null)
                    all.Add(setting = new Setting { Name = key.Trim().ToLowerInvariant(), StoreId = storeId });
                setting.Value = ValueText.From(value);
                updated.Add(setting);
            }
            await db.Insert(updated.Where(s => s.Id == 0).ToArray());
            await db.Update(updated.Where(s => s.Id != 0).ToArray());
        }

        private static Setting Find(List<Setting> all, string key, int storeId) =>
            all.FirstOrDefault(s => s.StoreId == storeId && string.Equals((s.Name ?? "").Trim(), key.Trim(), StringComparison.OrdinalIgnoreCase));
        private static IEnumerable<PropertyInfo> Properties(Type type) => type.GetProperties().Where(p => p.CanRead && p.CanWrite && ValueText.Supported(p.PropertyType));
        private static string Key(Type type, string property) => $"{type.Name}.{property}".ToLowerInvariant();
        private static string Key<T, TPropType>(Expression<Func<T, TPropType>> keySelector) => Key(typeof(T), ((MemberExpression)keySelector.Body).Member.Name);
    }

    // generic attributes: KeyGroup is the entity's type name
    public class GenericAttributeService(NopDataStore db) : IGenericAttributeService
    {
        public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default) =>
            Task.FromResult(Find(entity, key, storeId) is GenericAttribute a ? ValueText.To(a.Value, defaultValue) : defaultValue);

        // an empty value deletes the attribute
        public Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            var text = ValueText.From(value);
            var attribute = Find(entity, key, storeId);
            if (attribute != null && string.IsNullOrWhiteSpace(text))
                return db.Delete(new[] { attribute });
            if (string.IsNullOrWhiteSpace(text))
                return Task.CompletedTask;
            attribute ??= new GenericAttribute { EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, StoreId = storeId };
            attribute.Value = text;
            attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
            return attribute.Id == 0 ? db.Insert(attribute) : db.Update(attribute);
        }

        public Task DeleteAttributesAsync(IList<GenericAttribute> attributes) => db.Delete(attributes);

        private GenericAttribute Find(BaseEntity entity, string key, int storeId) => db.List<GenericAttribute>().FirstOrDefault(a =>
            a.EntityId == entity.Id && a.KeyGroup == entity.GetType().Name && a.StoreId == storeId && string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    // resources of language 1; keys compared case-insensitively
    public class LocalizationService(NopDataStore db) : ILocalizationService
    {
        /// <summary>
        /// Every lookup uses this fixed language, whereas nopCommerce reads resources in the
        /// current customer's working language.
        /// </summary>
        private const int DefaultLanguageId = 1;

        public Task<string> GetResourceAsync(string resourceKey) => Task.FromResult(Find(db.List<LocaleStringResource>(), resourceKey, DefaultLanguageId)?.ResourceValue ?? resourceKey);

        public Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct =>
            Task.FromResult(Find(db.List<LocaleStringResource>(), $"Enums.{typeof(TEnum)}.{enumValue}", DefaultLanguageId)?.ResourceValue is { Length: > 0 } text
                ? text : CommonHelper.ConvertEnum(enumValue.ToString()));

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            var all = db.List<LocaleStringResource>();
            var language = languageId ?? DefaultLanguageId;
            var changed = resources.Select(r =>
            {
                var resource = Find(all, r.Key, language) ?? new LocaleStringResource { LanguageId = language, ResourceName = r.Key };
                resource.ResourceValue = r.Value;
                return resource;
            }).ToList();
            await db.Insert(changed.Where(r => r.Id == 0).ToArray());
            await db.Update(changed.Where(r => r.Id != 0).ToArray());
        }

        public Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null) =>
            db.Delete(db.List<LocaleStringResource>().Where(r => (languageId == null || r.LanguageId == languageId) && resourceNames.Contains(r.ResourceName, StringComparer.OrdinalIgnoreCase)));

        private static LocaleStringResource Find(List<LocaleStringResource> all, string key, int languageId) =>
            all.FirstOrDefault(r => r.LanguageId == languageId && string.Equals(r.ResourceName?.Trim(), key?.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public class DefaultLogger(NopDataStore db) : ILogger
    {
        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) => db.Insert(new Log
            { LogLevel = LogLevel.Error, ShortMessage = message, FullMessage = exception?.ToString() ?? "", CustomerId = customer?.Id, CreatedOnUtc = DateTime.UtcNow });
    }

    public class EventPublisher(IServiceProvider services) : IEventPublisher
    {
        // every consumer of the current scope; a failing consumer is logged, the others still run
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in services.GetServices<IConsumer<TEvent>>())
            {
                try
                {
                    await consumer.HandleEventAsync(@event);
                }
                catch (Exception exc)
                {
                    await services.GetRequiredService<ILogger>().ErrorAsync(exc.Message, exc);
                }
            }
        }
    }

    public class PermissionService : IPermissionService
    {
        /// <summary>
        /// This stub grants every permission to everyone, whereas nopCommerce checks the permission
        /// against the current customer's roles.
        /// </summary>
        public Task<bool> AuthorizeAsync(PermissionRecord permission) => Task.FromResult(true);
    }

    // look-ups over the data store
    public abstract class DataService(NopDataStore db)
    {
        protected readonly NopDataStore _db = db;
        protected Task<T> Get<T>(int? id) where T : BaseEntity => Task.FromResult(id is int i ? _db.GetById<T>(i) : null);
        protected Task<IList<T>> Where<T>(Func<T, bool> match) where T : BaseEntity => Task.FromResult<IList<T>>(_db.List<T>().Where(match).OrderBy(e => e.Id).ToList());
    }

    public class ScheduleTaskService(NopDataStore db) : DataService(db), IScheduleTaskService
    {
        public Task<ScheduleTask> GetTaskByIdAsync(int taskId) => Get<ScheduleTask>(taskId);
        public async Task<ScheduleTask> GetTaskByTypeAsync(string type) =>
            (await Where<ScheduleTask>(t => string.Equals(t.Type?.Trim(), type?.Trim(), StringComparison.OrdinalIgnoreCase))).LastOrDefault();
        public Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false) => Where<ScheduleTask>(t => showHidden || t.Enabled);
        public Task InsertTaskAsync(ScheduleTask task)
        {
            if (task.Enabled && !task.LastEnabledUtc.HasValue)
                task.LastEnabledUtc = DateTime.UtcNow;
            return _db.Insert(task);
        }
        public Task UpdateTaskAsync(ScheduleTask task) => _db.Update(task);
        public Task DeleteTaskAsync(ScheduleTask task) => _db.Delete(new[] { task });
    }

    public class OrderService(NopDataStore db) : DataService(db), IOrderService, IShipmentService
    {
        public Task<Order> GetOrderByIdAsync(int orderId) => Get<Order>(orderId);
        public Task UpdateOrderAsync(Order order) => _db.Update(order);
        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) => Where<OrderItem>(i => i.OrderId == orderId);
        public Task<OrderItem> GetOrderItemByIdAsync(int orderItemId) => Get<OrderItem>(orderItemId);
        public Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId) => Where<OrderNote>(n => n.OrderId == orderId);
        public Task InsertOrderNoteAsync(OrderNote orderNote) => _db.Insert(orderNote);

        public async Task<bool> HasItemsToAddToShipmentAsync(Order order)
        {
            foreach (var item in await GetOrderItemsAsync(order.Id))
                if (_db.GetById<Product>(item.ProductId)?.IsShipEnabled == true && await GetTotalNumberOfItemsCanBeAddedToShipmentAsync(item) > 0)
                    return true;
            return false;
        }

        // the item's quantity less what the order's shipments already hold of it
        public Task<int> GetTotalNumberOfItemsCanBeAddedToShipmentAsync(OrderItem orderItem)
        {
            var shipmentIds = _db.List<Shipment>().Where(s => s.OrderId == orderItem.OrderId).Select(s => s.Id).ToHashSet();
            var inShipments = _db.List<ShipmentItem>().Where(i => i.OrderItemId == orderItem.Id && shipmentIds.Contains(i.ShipmentId)).Sum(i => i.Quantity);
            return Task.FromResult(Math.Max(0, orderItem.Quantity - inShipments));
        }

        public Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId) => Where<Shipment>(s => s.OrderId == orderId);
        public Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId) => Where<ShipmentItem>(i => i.ShipmentId == shipmentId);
        public Task InsertShipmentAsync(Shipment shipment) => _db.Insert(shipment);
        public Task InsertShipmentItemAsync(ShipmentItem shipmentItem) => _db.Insert(shipmentItem);
        public Task UpdateShipmentAsync(Shipment shipment) => _db.Update(shipment);
    }

    // catalog, addresses, directory, customers, stores
    public class EntityLookupService(NopDataStore db) : DataService(db), IProductService, ISpecificationAttributeService, IProductAttributeFormatter,
        IProductAttributeParser, IAddressService, ICountryService, IStateProvinceService, ICustomerService, IStoreService, IMeasureService
    {
        public Task<Product> GetProductByIdAsync(int productId) => Get<Product>(productId);
        public Task<IList<SpecificationAttribute>> GetSpecificationAttributesAsync() => Where<SpecificationAttribute>(_ => true);
        public Task<IList<SpecificationAttributeOption>> GetSpecificationAttributeOptionsBySpecificationAttributeAsync(int specificationAttributeId) =>
            Where<SpecificationAttributeOption>(o => o.SpecificationAttributeId == specificationAttributeId);
        public Task<IList<ProductSpecificationAttribute>> GetProductSpecificationAttributesAsync(int productId = 0, int specificationAttributeOptionId = 0) =>
            Where<ProductSpecificationAttribute>(a => (productId == 0 || a.ProductId == productId) && (specificationAttributeOptionId == 0 || a.SpecificationAttributeOptionId == specificationAttributeOptionId));

        // "Name: Value" per attribute of the attributes XML, joined by the separator
        public Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store, string separator = "<br />",
            bool htmlEncode = true, bool renderPrices = true, bool renderProductAttributes = true, bool renderGiftCardAttributes = true, bool allowHyperlinks = true) =>
            Task.FromResult(!renderProductAttributes ? "" : string.Join(separator, ParseAttributes(attributesXml)
                .Select(a => htmlEncode ? $"{WebUtility.HtmlEncode(a.Name)}: {WebUtility.HtmlEncode(a.Value)}" : $"{a.Name}: {a.Value}")));

        // the product's combination with the same set of attribute names and values
        public async Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml)
        {
            var key = AttributesKey(attributesXml);
            return key == "" ? null : (await Where<ProductAttributeCombination>(c => c.ProductId == product.Id && AttributesKey(c.AttributesXml) == key)).FirstOrDefault();
        }

        public Task<Address> GetAddressByIdAsync(int addressId) => Get<Address>(addressId);
        public Task<Country> GetCountryByAddressAsync(Address address) => Get<Country>(address?.CountryId);
        public Task<StateProvince> GetStateProvinceByAddressAsync(Address address) => Get<StateProvince>(address?.StateProvinceId);
        public Task<Customer> GetCustomerByIdAsync(int customerId) => Get<Customer>(customerId);
        public Task<IList<Store>> GetAllStoresAsync() => Where<Store>(_ => true);
        public Task<Store> GetStoreByIdAsync(int storeId) => Get<Store>(storeId);
        public Task<MeasureWeight> GetMeasureWeightByIdAsync(int measureWeightId) => Get<MeasureWeight>(measureWeightId);
        public async Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword) =>
            (await Where<MeasureWeight>(w => string.Equals(w.SystemKeyword, systemKeyword, StringComparison.OrdinalIgnoreCase))).FirstOrDefault();

        private static List<(string Name, string Value)> ParseAttributes(string attributesXml)
        {
            try
            {
                return string.IsNullOrWhiteSpace(attributesXml) ? new() : XDocument.Parse(attributesXml).Descendants("Attribute")
                    .Select(a => (((string)a.Attribute("Name") ?? "").Trim(), ((string)a.Attribute("Value") ?? "").Trim())).ToList();
            }
            catch (XmlException)
            {
                return new();
            }
        }

        private static string AttributesKey(string attributesXml) =>
            string.Join("\n", ParseAttributes(attributesXml).Select(a => $"{a.Name}\t{a.Value}".ToLowerInvariant()).Order(StringComparer.Ordinal));
    }

    // the services the plug-in takes but never calls
    internal class UnusedServices : IAffiliateService, ICheckoutAttributeFormatter, ICurrencyService, ICustomerActivityService, ICustomNumberFormatter,
        IDiscountService, IEncryptionService, IGiftCardService, ILanguageService, IOrderTotalCalculationService, IPaymentService, IPdfService,
        IPriceCalculationService, IPriceFormatter, IReturnRequestService, IRewardPointService, IShippingService, IShoppingCartService, ITaxService,
        IVendorService, IWorkflowMessageService;
}
