/*
 * Scheduled task that runs the ShippingEasy sync only when the plugin is installed and its
 * instance is a ShippingEasyProcessor. Services are resolved from EngineContext at run time rather
 * than injected. Any exception is caught and logged, so a failing sync is recorded in the log
 * instead of escaping the task.
 */
using MelveVo.Plugin.Misc.ShippingEasyCom.Services;
using Nop.Core.Domain.Customers;
using Nop.Core.Infrastructure;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.ShippingEasyCom
{
    public class ShippingEasyComEngineTask : IScheduleTask
    {
        private readonly IPluginService _pluginService;

        public ShippingEasyComEngineTask(IPluginService pluginService)
        {
            _pluginService = pluginService;
        }

        #region Methods

        public async Task ExecuteAsync()
        {
            try
            {
                //PluginDescriptor
                var pluginDescriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName);
                // The descriptor is looked up by PluginLog.SystemName; when it is missing or not
                // installed the task does nothing.
                if (pluginDescriptor == null || !pluginDescriptor.Installed)
                {
                    return;
                }

                // The cast yields null when the instance is of another type, and the task then
                // ends without syncing.
                var plugin = pluginDescriptor.Instance<IPlugin>() as ShippingEasyProcessor;
                if (plugin == null)
                {
                    return;
                }

                //sync
                var shippingEasyService = EngineContext.Current.Resolve<IShippingEasyService>();
                await shippingEasyService.SyncAsync();
            }
            catch (Exception ex)
            {
                // The logger is resolved inside the catch, so logging works even if the error came
                // from resolving or running the sync service.
                var logger = EngineContext.Current.Resolve<ILogger>();
                await logger.ErrorAsync("MelveVo.ShippingEasyCom Engine Task error!", ex, null);
            }
        }

        #endregion
    }
}
