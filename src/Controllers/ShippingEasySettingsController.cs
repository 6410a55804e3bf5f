/*
 * Runs the admin side of the ShippingEasy integration: it shows and saves the plugin settings for
 * the active store scope, serves and clears a log file, sends or cancels single orders through
 * IShippingEasyService, and starts the plugin's scheduled task on demand. Every public action
 * checks a permission first and returns an access-denied view or JSON error when that check fails.
 * The settings POST loads ShippingEasySettings, copies the posted ConfigureModel into it, saves
 * each field, clears the settings cache and refreshes registration state on _plugin. It then
 * re-runs the GET action, so the page shows the values just stored. The order actions load
 * settings for the order's own store and answer with JSON, and they also queue notifications for
 * the next page.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ShippingEasyCom.Services;
using MelveVo.Plugin.Misc.ShippingEasyCom.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Stores;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.ShippingEasyCom.Controllers;

/// <summary>
/// Admin-only controller. The two attributes restrict it to authorized admin users and route it
/// under the admin area, which is why the redirects below pass area = AreaNames.ADMIN.
/// </summary>
[AuthorizeAdmin]
[Area(AreaNames.ADMIN)]
public class ShippingEasySettingsController : BasePluginController
{
    #region Fields

    private readonly ISettingService _settingService;
    private readonly IPermissionService _permissionService;
    private readonly IStoreService _storeService;
    private readonly IOrderService _orderService;
    private readonly IShippingEasyService _shippingEasyService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly IWorkContext _workContext;
    private readonly IWebHelper _webHelper;
    private readonly IStoreContext _storeContext;
    private readonly IScheduleTaskRunner _taskRunner;
    /// <summary>
    /// Created per controller instance rather than injected. It supplies the registration state
    /// (IsExpired, IsRegisted, StoreUrl) read by Configure and the notification helper, and it is
    /// refreshed after every settings save.
    /// </summary>
    private readonly TestDataPlugin _plugin;
    /// <summary>
    /// Snapshot of showDebugInfo taken from the injected settings at construction. A value saved
    /// during this request only takes effect for controllers built on later requests.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger? _logger;

    #endregion

    #region Ctor

    /// <summary>
    /// The injected ShippingEasySettings is read only to seed the debug flag and the logger. Every
    /// action loads its own settings through _settingService so that store scope is respected.
    /// </summary>
    public ShippingEasySettingsController(ISettingService settingService,
        IPermissionService permissionService,
        IStoreService storeService,
        IOrderService orderService,
        IShippingEasyService shippingEasyService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IScheduleTaskService scheduleTaskService,
        IWorkContext workContext,
        IWebHelper webHelper,
        IStoreContext storeContext,
        IScheduleTaskRunner taskRunner,
        ShippingEasySettings shippingEasySettings)
    {
        _settingService = settingService;
        _permissionService = permissionService;
        _storeService = storeService;
        _orderService = orderService;
        _shippingEasyService = shippingEasyService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _scheduleTaskService = scheduleTaskService;
        _workContext = workContext;
        _webHelper = webHelper;
        _storeContext = storeContext;
        _taskRunner = taskRunner;
        _plugin = new TestDataPlugin();
        _showDebugInfo = shippingEasySettings.showDebugInfo;
        _logger = new ZENDATRALogger(_showDebugInfo);
    }

    #endregion

    #region Methods

    private async Task Log(string message)
    {
        // Writes only when debug output is enabled, so calls to this helper cost nothing when
        // debugging is switched off.
        if (_showDebugInfo && _logger != null)
            await _logger.LogMessageAsync(message);
    }

    private string GetavaliableStores(string store)
    {
        return "<li><a href='javascript:;'>" + store + "</a></li>";
    }

    /// <summary>
    /// Both notification helpers default to persisting the message. This lets it survive a redirect
    /// or an AJAX response and show on the next rendered admin page.
    /// </summary>
    private void ErrorNotification(string message, bool persistForTheNextRequest = true)
    {
        _notificationService.ErrorNotification(message, persistForTheNextRequest);
    }

    private void SuccessNotification(string message, bool persistForTheNextRequest = true)
    {
        _notificationService.SuccessNotification(message, persistForTheNextRequest);
    }

    private async Task NotificationNotificationRegisted()
    {
        // The checks are in order, so an expired trial reports only the expiry message. An
        // unregistered plugin gets the registration notice, and a registered, unexpired plugin
        // gets no message at all.
        if (_plugin.IsExpired)
        {
            ErrorNotification(await _localizationService.GetResourceAsync("Zendatra.Settings.TrialPeriodExpired"));
        }
        else if (!_plugin.IsRegisted)
        {
            ErrorNotification(await _localizationService.GetResourceAsync("Zendatra.Settings.Notification"));
        }
    }

    #endregion

    #region Actions
    public async Task<IActionResult> Configure()
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageShippingSettings))
            return AccessDeniedView();

        // Runs on every visit to the settings page, so the locale resources are brought up to date
        // before any localized text below is resolved.
        await InstallLocaleResources.UpdateAsync();

        var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
        // Makes sure the plugin's widget is active whenever the page is opened. The Contains check
        // prevents a duplicate entry, and settings are saved only when the list actually changed.
        if (!widgetSettings.ActiveWidgetSystemNames.Contains(PluginLog.SystemName))
        {
            widgetSettings.ActiveWidgetSystemNames.Add(PluginLog.SystemName);
            await _settingService.SaveSettingAsync(widgetSettings);
        }
        //load settings for a chosen store scope
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // A store scope of 0 loads the all-stores values. A positive id loads that store's values,
        // falling back to the all-stores ones where the store has no override.
        var shippingEasySettings = await _settingService.LoadSettingAsync<ShippingEasySettings>(storeScope);
        var model = new ConfigureModel
        {
            ActiveStoreScopeConfiguration = storeScope,
            Enabled = shippingEasySettings.Enabled,
            ApiKey = shippingEasySettings.ApiKey,
            ApiSecret = shippingEasySettings.ApiSecret,
            StoreApiKey = shippingEasySettings.StoreApiKey,
            BaseUrl = shippingEasySettings.BaseUrl,
            ChangeOrderStatusComplete = shippingEasySettings.ChangeOrderStatusComplete,
            ReadCarrierFromShippingEasy = shippingEasySettings.ReadCarrierFromShippingEasy,
            DaysPastCustomerNotification = shippingEasySettings.DaysPastCustomerNotification
        };
        // Builds one option per enum member and marks as selected the one matching the stored
        // SendOrderMethod. Values are the member names, which the POST action parses back with
        // Enum.Parse.
        foreach (var methodUploadAdjustment in Enum.GetValues<MethodUploadAdjustment>())
        {
            model.AvailableSendOrderMethods.Add(new SelectListItem
            {
                Text = await _localizationService.GetLocalizedEnumAsync(methodUploadAdjustment),
                Value = methodUploadAdjustment.ToString(),
                Selected = methodUploadAdjustment == shippingEasySettings.SendOrderMethod
            });
        }

        // Same pattern for the SKU key list, but the display text comes from the member name via
        // CommonHelper.ConvertEnum instead of a localized resource.
        foreach (var exportSkuKey in Enum.GetValues<ProductSkuKey>())
        {
            model.AvailableExportSkuKeys.Add(new SelectListItem
            {
                Text = CommonHelper.ConvertEnum(exportSkuKey.ToString()),
                Value = exportSkuKey.ToString(),
                Selected = exportSkuKey == shippingEasySettings.ExportSkuKey
            });
        }
        model.showDebugInfo = shippingEasySettings.showDebugInfo;
        model.SerialNumber = shippingEasySettings.SerialNumber;
        // The store location is trimmed of its trailing slash before the route path is appended,
        // because RouteUrl yields a path starting with '/'. Without the trim the handler URL would
        // contain a double slash.
        model.IPNHandler = _webHelper.GetStoreLocation().TrimEnd('/') + Url.RouteUrl("ShippingEasyCom.IPNHandler");
        // Override checkboxes only mean something for a specific store. With the all-stores scope
        // (0) they keep their default values.
        if (model.ActiveStoreScopeConfiguration > 0)
        {
            model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(shippingEasySettings, x => x.Enabled, model.ActiveStoreScopeConfiguration);
            model.ApiKey_OverrideForStore = await _settingService.SettingExistsAsync(shippingEasySettings, x => x.ApiKey, model.ActiveStoreScopeConfiguration);
            model.ApiSecret_OverrideForStore = await _settingService.SettingExistsAsync(shippingEasySettings, x => x.ApiSecret, model.ActiveStoreScopeConfiguration);
            model.StoreApiKey_OverrideForStore = await _settingService.SettingExistsAsync(shippingEasySettings, x => x.StoreApiKey, model.ActiveStoreScopeConfiguration);
            model.BaseUrl_OverrideForStore = await _settingService.SettingExistsAsync(shippingEasySettings, x => x.BaseUrl, model.ActiveStoreScopeConfiguration);
            model.SendOrderMethod_OverrideForStore = await _settingService.SettingExistsAsync(shippingEasySettings, x => x.SendOrderMethod, model.ActiveStoreScopeConfiguration);
            model.ChangeOrderStatusComplete_OverrideForStore = await _settingService.SettingExistsAsync(shippingEasySettings, x => x.ChangeOrderStatusComplete, model.ActiveStoreScopeConfiguration);
            model.ReadCarrierFromShippingEasy_OverrideForStore = await _settingService.SettingExistsAsync(shippingEasySettings, x => x.ReadCarrierFromShippingEasy, model.ActiveStoreScopeConfiguration);
            model.ExportSkuKey_OverrideForStore = await _settingService.SettingExistsAsync(shippingEasySettings, x => x.ExportSkuKey, model.ActiveStoreScopeConfiguration);
            model.DaysPastCustomerNotification_OverrideForStore = await _settingService.SettingExistsAsync(shippingEasySettings, x => x.DaysPastCustomerNotification, model.ActiveStoreScopeConfiguration);
        }

        model.IsRegisted = _plugin.IsRegisted;
        model.StoreUrl = _plugin.StoreUrl;
        await NotificationNotificationRegisted();
        return View("~/Plugins/MelveVo.Plugin.Misc.ShippingEasyCom/Views/Configure.cshtml", model);
    }

    [HttpPost]
    public async Task<IActionResult> Configure(ConfigureModel model)
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageShippingSettings))
            return AccessDeniedView();

        // An invalid model re-renders the GET page from stored settings, so the posted values are
        // not shown back.
        if (!ModelState.IsValid)
            return await Configure();

        //load settings for a chosen store scope
        var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();

        var shippingEasySettings = await _settingService.LoadSettingAsync<ShippingEasySettings>(storeId);

        string strStoreUrl = _webHelper.GetStoreLocation();
        // For a specific store, the store's own URL is used instead of the current request's
        // location.
        if (storeId > 0)
        {
            var store = await _storeService.GetStoreByIdAsync(storeId);
            strStoreUrl = store.Url;
        }

        //save settings
        shippingEasySettings.Enabled = model.Enabled;
        shippingEasySettings.ApiKey = model.ApiKey;
        shippingEasySettings.ApiSecret = model.ApiSecret;
        shippingEasySettings.StoreApiKey = model.StoreApiKey;
        shippingEasySettings.BaseUrl = model.BaseUrl;
        shippingEasySettings.ChangeOrderStatusComplete = model.ChangeOrderStatusComplete;
        shippingEasySettings.ReadCarrierFromShippingEasy = model.ReadCarrierFromShippingEasy;
        shippingEasySettings.DaysPastCustomerNotification = model.DaysPastCustomerNotification;
        // An empty selection falls back to Sku. A non-empty value that names no ProductSkuKey
        // member makes Enum.Parse throw.
        var exportSkuKey = ProductSkuKey.Sku;
        if (!string.IsNullOrEmpty(model.ExportSkuKey))
            exportSkuKey = (ProductSkuKey)Enum.Parse(typeof(ProductSkuKey), model.ExportSkuKey);
        shippingEasySettings.ExportSkuKey = exportSkuKey;

        // An empty SendOrderMethod leaves the previously loaded value unchanged rather than
        // resetting it.
        if (!string.IsNullOrEmpty(model.SendOrderMethod))
            shippingEasySettings.SendOrderMethod =
                (MethodUploadAdjustment)Enum.Parse(typeof(MethodUploadAdjustment), model.SendOrderMethod);
        shippingEasySettings.showDebugInfo = model.showDebugInfo;
        // The serial number is trimmed, and null or empty is stored as "". For example, " ABC12 "
        // becomes "ABC12".
        shippingEasySettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

        // The debug flag and serial number are always written at store id 0. They are therefore
        // global and ignore the active store scope.
        await _settingService.SaveSettingAsync(shippingEasySettings, x => x.showDebugInfo, 0, false);
        await _settingService.SaveSettingAsync(shippingEasySettings, x => x.SerialNumber, 0, false);
        // Each call saves the value when an override is requested or the scope is all stores, and
        // removes the store-level value otherwise. Cache clearing is turned off on each call and
        // done once after all the writes.
        await _settingService.SaveSettingOverridablePerStoreAsync(shippingEasySettings, x => x.Enabled, model.Enabled_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(shippingEasySettings, x => x.ApiKey, model.ApiKey_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(shippingEasySettings, x => x.ApiSecret, model.ApiSecret_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(shippingEasySettings, x => x.StoreApiKey, model.StoreApiKey_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(shippingEasySettings, x => x.ChangeOrderStatusComplete, model.ChangeOrderStatusComplete_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(shippingEasySettings, x => x.SendOrderMethod, model.SendOrderMethod_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(shippingEasySettings, x => x.ReadCarrierFromShippingEasy, model.ReadCarrierFromShippingEasy_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(shippingEasySettings, x => x.BaseUrl, model.BaseUrl_OverrideForStore, storeId, false);
        // The SKU key is stored only globally. Saving while a specific store is selected deletes
        // any value stored for that store, so the all-stores value applies there.
        if (storeId == 0)
            await _settingService.SaveSettingAsync(shippingEasySettings, x => x.ExportSkuKey, storeId, false);
        else if (storeId > 0)
            await _settingService.DeleteSettingAsync(shippingEasySettings, x => x.ExportSkuKey, storeId);

        // DaysPastCustomerNotification follows the same global-only rule as ExportSkuKey.
        if (storeId == 0)
            await _settingService.SaveSettingAsync(shippingEasySettings, x => x.DaysPastCustomerNotification, storeId, false);
        else if (storeId > 0)
            await _settingService.DeleteSettingAsync(shippingEasySettings, x => x.DaysPastCustomerNotification, storeId);

        // Needed because every save above passed clearCache = false. Without this call, later
        // reads could return the old cached settings.
        await _settingService.ClearCacheAsync();
        // Refreshes the registration state after saving, since the serial number may have changed.
        // The re-rendered page then reflects the new IsRegisted and StoreUrl.
        await _plugin.RefreshRegisterAsync();

        var updated = await _localizationService.GetResourceAsync("Admin.Plugins.Saved");
        SuccessNotification(updated);
        // Re-renders through the GET action instead of redirecting, so the page reloads saved
        // values and repeats its widget and locale steps.
        return await Configure();

    }

    public async Task<IActionResult> ClearLogFile()
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageShippingSettings))
            return AccessDeniedView();

        // Clears the log only when a logger exists, then sends the user to the standard admin log
        // page.
        _logger?.ClearLogFile();

        return RedirectToAction("ViewLog", "Log", new { area = AreaNames.ADMIN });
    }

    public async Task<IActionResult> GetLogFile()
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageShippingSettings))
            return AccessDeniedView();

        // Returns the log contents as a plain-text download named by the logger. When no bytes
        // come back, it redirects to the admin log page instead.
        var buffer = await _logger?.ReadAllBytesAsync();
        if (buffer != null)
        {
            return File(buffer, "text/plain", _logger?.GetFileName());
        }
        else
        {
            return RedirectToAction("ViewLog","Log", new { area = AreaNames.ADMIN });
        }

    }

    /// <summary>
    /// The guards run in order: permission, missing id, unknown order, store-pickup order, then the
    /// plugin disabled for the order's store. Only an order that passes all of them reaches the
    /// ShippingEasy service.
    /// </summary>
    public async Task<IActionResult> UploadOrder(int orderId = 0)
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageOrders))
            return Json(new { success = false, error = "You are not authorized to upload shipping data (access denied)" });

        if (orderId == 0)
            return Json(new { success = false, error = "The order number is incorrect" });

        var order = await _orderService.GetOrderByIdAsync(orderId);
        if (order == null)
            return Json(new { success = false, error = $"The order with the number '{orderId}' does not exist" });

        if (order.PickupInStore == true)
            return Json(new { success = false, error = "Pickup store order. Shipping cannot be uploaded" });

        // Settings are loaded for the order's store, not the admin's current scope, so a
        // store-level Enabled override decides whether the upload is allowed.
        var settings = await _settingService.LoadSettingAsync<ShippingEasySettings>(order.StoreId);
        if (!settings.Enabled)
            return Json(new { success = false, error = "The ShipEasy integration plugin is turned off" });


        // The service returns a success flag and an error text. On success the text is replaced by
        // a fixed confirmation message, and on failure it is put into the localized error message.
        var (success, error) = await _shippingEasyService.SendOrderAsync(order);


        if (success)
        {
            SuccessNotification(await _localizationService.GetResourceAsync("Plugins.Misc.ShippingEasy.UploadSuccessfully"), true);
            error = "The order was successfully uploaded to ShipEasy";
        }
        else
        {
            ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.Misc.ShippingEasy.UploadError"), error), true);
        }

        return Json(new { success = true, error });

    }

    /// <summary>
    /// Mirrors UploadOrder, with the same permission, pickup and enabled checks, but calls the
    /// service's cancel path instead of the send path.
    /// </summary>
    public async Task<IActionResult> CancelOrder(int orderId = 0)
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageOrders))
            return Json(new { success = false, error = "You are not authorized to upload shipping data (access denied)" });


        var order = await _orderService.GetOrderByIdAsync(orderId);
        if (order == null)
            return Json(new { success = false, error = $"The order with the number '{orderId}' does not exist." });

        if (order.PickupInStore == true)
            return Json(new { success = false, error = "Pickup store order. Shipping cannot be uploaded" });

        // Uses the order's own store settings, as in UploadOrder.
        var settings = await _settingService.LoadSettingAsync<ShippingEasySettings>(order.StoreId);
        if (!settings.Enabled)
            return Json(new { success = false, error = "The ShipEasy integration plugin is turned off" });


        var (success, error) = await _shippingEasyService.CancelOrderAsync(order);


        if (success)
        {
            SuccessNotification(await _localizationService.GetResourceAsync("Plugins.Misc.ShippingEasy.CancelOrderSuccessfully"), true);
            error = "The order was successfully cancel to ShipEasy";
        }
        else
        {
            ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.Misc.ShippingEasy.CancelOrderError"), error), true);
        }

        return Json(new { success = true, error });
    }


    /// <summary>
    /// Runs the plugin's scheduled task immediately and reports the outcome as JSON instead of a
    /// view.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> ManualRunTask()
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageShippingSettings))
            return AccessDeniedView();

        try
        {

            // A missing task record is raised as an exception, so it reaches the same JSON error
            // response as a failure inside the task itself.
            var task = await _scheduleTaskService.GetTaskByTypeAsync(ShippingEasyDefaults.TaskType);
            if (task == null)
                throw new Exception($"Task type {ShippingEasyDefaults.TaskType} was not found");

            // The flags ask the runner to run the task now, to rethrow its failures so the catch
            // below can report them, and to skip the once-per-period guard.
            await _taskRunner.ExecuteAsync(task, true, true, false);

        }
        catch (Exception ex)
        {

            // Any exception, including the missing-task case, is reduced to its message in the
            // JSON error field.
            return Json(new { success = false, error = $"{ex.Message}" });
        }
        return Json(new { success = true, error = "The task was completed successfully" });
    }

    #endregion
}
