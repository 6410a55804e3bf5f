/*
 * Registers the plugin with the platform as both a misc plugin and an admin widget. Installation
 * saves default settings, adds the plugin to the active widget list, creates an hourly schedule
 * task if none of its type exists, installs locale resources and then calls the base install.
 * Uninstallation undoes those steps. Updating moves a schedule task registered under the type name
 * "Plugin.Misc.ShippingEasy.ShippingEasyTask" over to the current task type. As a widget it
 * renders one view component in the admin order details button zone.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ShippingEasyCom.Components;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Web.Framework.Infrastructure;
using ShippingEasy;

namespace MelveVo.Plugin.Misc.ShippingEasyCom
{
    /// <summary>
    /// Misc plugin
    /// </summary>
    public class ShippingEasyProcessor : BasePlugin, IMiscPlugin, IWidgetPlugin
    {
        #region Fields

        /// <summary>
        /// Used only to build the configuration page URL.
        /// </summary>
        private readonly IWebHelper _webHelper;

        #endregion

        #region Ctor

        public ShippingEasyProcessor(IWebHelper webHelper)
        {
            _webHelper = webHelper;
        }

        #endregion

        #region Method

        /// <summary>
        /// Gets a configuration page URL
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            // No separator is inserted before "Admin", so the store location is relied on to end
            // with a slash.
            return $"{_webHelper.GetStoreLocation()}Admin/ShippingEasySettings/Configure";
        }

        /// <summary>
        /// Install plugin
        /// </summary>
        public override async Task InstallAsync()
        {
            // Services are resolved from the engine container at call time, because install and
            // uninstall run outside the constructor's injected dependencies.
            var settingService = EngineContext.Current.Resolve<ISettingService>();

            // The plugin starts disabled with empty credentials, so nothing is sent until an
            // administrator configures it; orders are sent after payment and the customer
            // notification window is 7 days.
            var settings = new ShippingEasySettings
            {
                Enabled = false,
                ApiKey = "",
                ApiSecret = "",
                StoreApiKey = "",
                BaseUrl = "https://app.shippingeasy.com/",
                SerialNumber="",
                showDebugInfo = false,
                SendOrderMethod = MethodUploadAdjustment.AfterPayment,
                LastUpdated = DateTime.UtcNow,
                DaysPastCustomerNotification = 7,
                ExportSkuKey = ProductSkuKey.Sku
            };
            await settingService.SaveSettingAsync(settings);

            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            // The check keeps reinstallation from adding the system name to the active widget list
            // a second time.
            if (!widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
                await settingService.SaveSettingAsync(widgetSettings);
            }

            var scheduleTaskService = EngineContext.Current.Resolve<IScheduleTaskService>();
            // Inserting only when no task of this type exists keeps a reinstall from creating a
            // duplicate; the task runs every 3600 seconds and StopOnError false keeps it scheduled
            // after a failed run.
            if (await scheduleTaskService.GetTaskByTypeAsync(ShippingEasyDefaults.TaskType) == null)
            {
                await scheduleTaskService.InsertTaskAsync(new ScheduleTask
                {
                    Name = "Shipping Easy Task",
                    Seconds = 3600, // 60min
                    Type = ShippingEasyDefaults.TaskType,
                    Enabled = true,
                    StopOnError = false
                });
            }



            await InstallLocaleResources.InstallAsync();

            // The base install runs last, after all plugin data has been written.
            await base.InstallAsync();

        }

        /// <summary>
        /// Uninstall plugin
        /// </summary>
        public override async Task UninstallAsync()
        {
            //locales
            await InstallLocaleResources.UnInstallAsync(PluginLog.SystemName);

            //schedule task
            var scheduleTaskService = EngineContext.Current.Resolve<IScheduleTaskService>();
            var task = await scheduleTaskService.GetTaskByTypeAsync(ShippingEasyDefaults.TaskType);
            // The task may already have been deleted by hand, so a missing task is skipped rather
            // than treated as an error.
            if (task != null)
            {
                await scheduleTaskService.DeleteTaskAsync(task);
            }

            //settings
            var settingService = EngineContext.Current.Resolve<ISettingService>();
            await settingService.DeleteSettingAsync<ShippingEasySettings>();

            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            // Removal and save happen only when the name is present, which avoids a needless
            // settings write.
            if (widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
                await settingService.SaveSettingAsync(widgetSettings);
            }

            await base.UninstallAsync();

        }

        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            var scheduleTaskService = EngineContext.Current.Resolve<IScheduleTaskService>();
            // Looks up a task stored under a different type name than
            // ShippingEasyDefaults.TaskType; if none exists the update does nothing.
            var task = await scheduleTaskService.GetTaskByTypeAsync("Plugin.Misc.ShippingEasy.ShippingEasyTask");
            if (task != null)
            {
                var currentTask = await scheduleTaskService.GetTaskByTypeAsync(ShippingEasyDefaults.TaskType);
                // When a task with the current type already exists, the other one is deleted
                // instead of renamed so that only one task of this type remains.
                if (currentTask != null)
                {
                    await scheduleTaskService.DeleteTaskAsync(task);
                    return;
                }
                // Otherwise the existing task is kept, with its schedule and enabled state, and
                // only its type is changed.
                task.Type = ShippingEasyDefaults.TaskType;
                await scheduleTaskService.UpdateTaskAsync(task);
            }

        }

        #endregion

        /// <summary>
        /// Gets widget zones where this widget should be rendered
        /// </summary>
        /// <returns>Widget zones</returns>
        public Task<IList<string>> GetWidgetZonesAsync()
        {

            // Only the admin order details buttons zone is registered.
            return Task.FromResult<IList<string>>(new List<string> { AdminWidgetZones.OrderDetailsButtons });
        }

        /// <summary>
        /// Gets a type of a view component for displaying widget
        /// </summary>
        /// <param name="widgetZone">Name of the widget zone</param>
        /// <returns>View component type</returns>
        public Type GetWidgetViewComponent(string widgetZone)
        {

            // The same component is returned for any zone, which holds because only one zone is
            // registered.
            return typeof(ShippingEasyComViewComponent);
        }


        /// <summary>
        /// Gets a value indicating whether to hide this plugin on the widget list page in the admin area
        /// </summary>
        public bool HideInWidgetList => true;


    }
}
