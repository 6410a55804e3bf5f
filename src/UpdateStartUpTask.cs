using Nop.Core.Infrastructure;
using Nop.Core.Plugins;
using Nop.Services.Plugins;
using Nop.Services.Tasks;
using static MelveVo.Plugin.Misc.ShippingEasyCom.PluginLog;

namespace MelveVo.Plugin.Misc.ShippingEasyCom
{
    public class UpdateStartUpTask: IStartupTask
    {
        public void Execute()
        {
            var pluginDescriptor = EngineContext.Current.Resolve<IPluginFinder>().GetPluginDescriptorBySystemName(SystemName, LoadPluginsMode.InstalledOnly);
            if (pluginDescriptor == null || !pluginDescriptor.Installed)
                return;
            var scheduleTaskService = EngineContext.Current.Resolve<IScheduleTaskService>();
            var scheduleTask = scheduleTaskService.GetTaskByType(TaskType);
            if (scheduleTask != null)
            {
                scheduleTask.Type = "MelveVo.Plugin.Misc.ShippingEasyCom.Services.ShippingEasyTask";
                scheduleTaskService.UpdateTask(scheduleTask);
            }

        }

        public int Order => 100;
    }
}
