// Stand-in for nopCommerce 4.60's plug-in types (Nop.Services.Plugins, Nop.Services.Cms) and plug-in managers (library not available here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Payments;
using Nop.Services.Shipping;

namespace Nop.Services.Plugins
{
    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    public interface IMiscPlugin : IPlugin;

    public enum LoadPluginsMode { All = 0, InstalledOnly = 10, NotInstalledOnly = 20 }

    // read from Plugins/{folder}/plugin.json
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string Group { get; set; }
        public string FriendlyName { get; set; }
        public string Version { get; set; }
        [JsonProperty("FileName")] public string AssemblyFileName { get; set; }
        public bool Installed { get; set; }
        public Type PluginType { get; set; }
        public Assembly ReferencedAssembly { get; set; }

        // the plug-in from the current scope, with this descriptor set
        public T Instance<T>() where T : class, IPlugin
        {
            // This stub throws NopException when the type cannot be resolved or is not a T,
            // whereas nopCommerce creates the plug-in as an unregistered service and returns null
            // in that case.
            var plugin = EngineContext.Current.Resolve(PluginType) as T ?? throw new NopException($"Plug-in {SystemName} cannot be created");
            plugin.PluginDescriptor = this;
            return plugin;
        }
    }

    // a plug-in's installed state and the version it was installed or last updated at
    public class InstalledPlugin : BaseEntity
    {
        public string SystemName { get; set; }
        public string Version { get; set; }
    }

    public interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin;
        Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin;
        Task InstallPluginAsync(PluginDescriptor descriptor);
        Task UninstallPluginAsync(PluginDescriptor descriptor);
        Task UpdatePluginsAsync();
    }

    public class PluginService(NopDataStore db, IList<PluginDescriptor> descriptors) : IPluginService
    {
        public async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin =>
            (await GetPluginDescriptorsAsync<TPlugin>(loadMode)).FirstOrDefault(d => string.Equals(d.SystemName, systemName, StringComparison.OrdinalIgnoreCase));

        public Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin =>
            Task.FromResult<IList<PluginDescriptor>>(descriptors.Where(d => typeof(TPlugin).IsAssignableFrom(d.PluginType) &&
                (loadMode == LoadPluginsMode.All || d.Installed == (loadMode == LoadPluginsMode.InstalledOnly))).ToList());

        public async Task InstallPluginAsync(PluginDescriptor descriptor)
        {
            if (descriptor.Installed)
                return;
            await descriptor.Instance<IPlugin>().InstallAsync();
            await db.Insert(new InstalledPlugin { SystemName = descriptor.SystemName, Version = descriptor.Version });
            descriptor.Installed = true;
        }

        public async Task UninstallPluginAsync(PluginDescriptor descriptor)
        {
            if (!descriptor.Installed)
                return;
            await descriptor.Instance<IPlugin>().UninstallAsync();
            await db.Delete(db.List<InstalledPlugin>().Where(p => p.SystemName == descriptor.SystemName));
            descriptor.Installed = false;
        }

        // runs UpdateAsync(stored version, plugin.json's version) for each installed plug-in whose stored version is older
        public async Task UpdatePluginsAsync()
        {
            foreach (var descriptor in descriptors.Where(d => d.Installed))
            {
                var record = db.List<InstalledPlugin>().FirstOrDefault(p => p.SystemName == descriptor.SystemName);
                if (record == null || !IsOlder(record.Version, descriptor.Version))
                    continue;
                await descriptor.Instance<IPlugin>().UpdateAsync(record.Version, descriptor.Version);
                record.Version = descriptor.Version;
                await db.Update(record);
            }
        }

        private static bool IsOlder(string stored, string current) =>
            Version.TryParse(stored, out var a) && Version.TryParse(current, out var b) ? a < b : string.CompareOrdinal(stored, current) < 0;
    }

    // installed plug-ins of a kind: widgets active for the current store, payment methods, shipping computation methods
    public class PluginManager(IList<PluginDescriptor> descriptors, ISettingService settingService, IStoreContext storeContext)
        : IWidgetPluginManager, IPaymentPluginManager, IShippingPluginManager
    {
        public async Task<IList<IWidgetPlugin>> LoadActivePluginsAsync(string widgetZone)
        {
            var widgetSettings = await settingService.LoadSettingAsync<WidgetSettings>((await storeContext.GetCurrentStoreAsync()).Id);
            var result = new List<IWidgetPlugin>();
            foreach (var plugin in Installed<IWidgetPlugin>().Where(p => widgetSettings.ActiveWidgetSystemNames.Contains(p.PluginDescriptor.SystemName, StringComparer.OrdinalIgnoreCase)))
                if ((await plugin.GetWidgetZonesAsync()).Contains(widgetZone, StringComparer.OrdinalIgnoreCase))
                    result.Add(plugin);
            return result;
        }

        public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName) =>
            Task.FromResult(Installed<IPaymentMethod>().FirstOrDefault(p => string.Equals(p.PluginDescriptor.SystemName, systemName, StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// This stub ignores storeId and returns every installed shipping plug-in, whereas
        /// nopCommerce keeps only the methods named in
        /// ShippingSettings.ActiveShippingRateComputationMethodSystemNames.
        /// </summary>
        public Task<IList<IShippingRateComputationMethod>> LoadActivePluginsAsync(int storeId = 0) =>
            Task.FromResult<IList<IShippingRateComputationMethod>>(Installed<IShippingRateComputationMethod>().ToList());

        private IEnumerable<T> Installed<T>() where T : class, IPlugin =>
            descriptors.Where(d => d.Installed && typeof(T).IsAssignableFrom(d.PluginType)).Select(d => d.Instance<T>());
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : Plugins.IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
        bool HideInWidgetList { get; }
    }

    public interface IWidgetPluginManager { Task<IList<IWidgetPlugin>> LoadActivePluginsAsync(string widgetZone); }
}
