/*
 * Runs at application start and, if the plugin is installed, looks up scheduled tasks stored under
 * any of three older type names. Each task it finds is kept and saved with its Type changed to the
 * current task type.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using static MelveVo.Plugin.Misc.ShippingEasyCom.PluginLog;

namespace MelveVo.Plugin.Misc.ShippingEasyCom
{
    public class UpdateStartUpTask: IStartupTask
    {
        public void Execute()
        {
            // IStartupTask.Execute is synchronous, so the async service calls here are blocked on
            // with Result and Wait.
            var pluginDescriptor = EngineContext.Current.Resolve<IPluginService>().GetPluginDescriptorBySystemNameAsync<IPlugin>(SystemName, LoadPluginsMode.InstalledOnly).Result;
            if (pluginDescriptor == null || !pluginDescriptor.Installed)
                return;
            var scheduleTaskService = EngineContext.Current.Resolve<IScheduleTaskService>();
            foreach (var oldType in new[] { ShippingEasyDefaults.OldTaskType, "MelveVo.Plugin.Misc.ShippingEasyCom.Services.ShippingEasyTask", "MelveVo.Plugin.Misc.ShippingEasyCom.ShippingEasyTask" })
            {
                var scheduleTask = scheduleTaskService.GetTaskByTypeAsync(oldType).Result;
                if (scheduleTask != null)
                {
                    scheduleTask.Type = ShippingEasyDefaults.TaskType;
                    scheduleTaskService.UpdateTaskAsync(scheduleTask).Wait();
                }
            }

        }

        /// <summary>
        /// Sets where this task falls among the other startup tasks.
        /// </summary>
        public int Order => 100;
    }
}
