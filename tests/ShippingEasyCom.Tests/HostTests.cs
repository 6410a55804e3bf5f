/*
 * Checks the plug-in's work inside the host through its admin pages and services. It covers
 * install, uninstall and version update, the configuration page per store, and the debug log file.
 * It also covers the buttons and tab on the order edit page, the warnings page, and the move of
 * the older task type at start-up. Each test first calls ConfigureAsync, because the host and its
 * settings are shared with every other test in the collection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ShippingEasyCom;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;
using Xunit;

namespace ShippingEasyCom.Tests
{
    /// <summary>
    /// The plug-in's jobs in its host: install, configuration, log, order page, warnings, start-up
    /// </summary>
    [Collection("host")]
    public class HostTests(HostFixture host)
    {
        /// <summary>
        /// Gives null when no task of that type exists; the install test relies on this.
        /// </summary>
        private Task<ScheduleTask> TaskAsync(string type) => host.InScopeAsync(sp => sp.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(type));

        /// <summary>
        /// Throws when the status is not a success and otherwise returns the body of the page the
        /// form leads to.
        /// </summary>
        private Task<string> PostFormAsync(string url, Dictionary<string, string> form) =>
            host.Client.PostAsync(url, new FormUrlEncodedContent(form)).Result.EnsureSuccessStatusCode().Content.ReadAsStringAsync();

        [Fact]
        public async Task PluginList_InstallsUninstallsAndUpdates()
        {
            // The test starts from an uninstalled plug-in and ends with it installed again, which
            // the later tests in the collection need.
            await host.InstallAsync(false);
            (ShippingEasySettings Settings, bool Stored, bool Widget, string Resource) State() => host.InScopeAsync(async sp => (
                await sp.GetRequiredService<ISettingService>().LoadSettingAsync<ShippingEasySettings>(),
                await sp.GetRequiredService<ISettingService>().GetSettingByKeyAsync<string>("shippingeasysettings.baseurl") != null,
                (await sp.GetRequiredService<ISettingService>().LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames.Contains(PluginLog.SystemName),
                await sp.GetRequiredService<ILocalizationService>().GetResourceAsync("Admin.MelveVo.Plugin.Misc.ShippingEasyCom.ApiKey"))).Result;

            // The local State reads four things at once: the loaded settings, whether the base URL
            // key is stored, whether the widget is active, and the API key label. Before install
            // no resource exists, so the lookup gives back the resource key itself.
            var uninstalled = State();
            Assert.False(uninstalled.Stored);
            Assert.False(uninstalled.Widget);
            Assert.Equal("Admin.MelveVo.Plugin.Misc.ShippingEasyCom.ApiKey", uninstalled.Resource);
            Assert.Null(await TaskAsync(ShippingEasyDefaults.TaskType));
            Assert.DoesNotContain("ShippingEasySettings/Configure", await host.Client.GetStringAsync("/Admin/Plugin/List"));

            await host.InstallAsync();
            var installed = State();
            // These are the defaults that install stores: the public ShippingEasy base URL and
            // upload after payment.
            Assert.Equal("https://app.shippingeasy.com/", installed.Settings.BaseUrl);
            Assert.Equal(MethodUploadAdjustment.AfterPayment, installed.Settings.SendOrderMethod);
            Assert.True(installed.Widget);
            Assert.Equal("API key", installed.Resource);
            Assert.True((await TaskAsync(ShippingEasyDefaults.TaskType)).Enabled);
            // The plug-in list shows the configure link only once the plug-in is installed.
            Assert.Contains("/Admin/ShippingEasySettings/Configure", await host.Client.GetStringAsync("/Admin/Plugin/List"));

            //an older version's task is dropped by the update that runs at start
            await host.InScopeAsync(async sp =>
            {
                await sp.GetRequiredService<IScheduleTaskService>().InsertTaskAsync(new ScheduleTask { Name = "old", Seconds = 60, Type = "Plugin.Misc.ShippingEasy.ShippingEasyTask" });
                var db = sp.GetRequiredService<NopDataStore>();
                var record = db.List<InstalledPlugin>().Single(p => p.SystemName == PluginLog.SystemName);
                // Marking the installed record as version 1.0.0 makes UpdatePluginsAsync treat the
                // plug-in as older than its assembly, so it runs the update steps.
                record.Version = "1.0.0";
                await db.Update(record);
                await sp.GetRequiredService<IPluginService>().UpdatePluginsAsync();
                return record;
            });
            Assert.Null(await TaskAsync("Plugin.Misc.ShippingEasy.ShippingEasyTask"));
            // The update removes only the old task type and keeps the current one.
            Assert.NotNull(await TaskAsync(ShippingEasyDefaults.TaskType));
        }

        [Fact]
        public async Task Configure_ShowsAndSavesTheSettingsPerStore()
        {
            await host.ConfigureAsync(s => s.ApiKey = "shown-key");
            var page = await host.Client.GetStringAsync("/Admin/ShippingEasySettings/Configure");
            Assert.Contains("shown-key", page);
            // The page shows the callback address to give ShippingEasy, built from the host's own
            // URL.
            Assert.Contains($"{host.HostUrl}/plugins/shippingeasy/ipnhandler", page);
            Assert.Contains("API key", page);

            var form = new Dictionary<string, string>
            {
                ["Enabled"] = "true", ["ApiKey"] = "saved-key", ["ApiSecret"] = HostFixture.ApiSecret, ["StoreApiKey"] = HostFixture.StoreKey,
                ["BaseUrl"] = host.ApiUrl, ["SendOrderMethod"] = "OnSchedule", ["ExportSkuKey"] = "Gtin", ["DaysPastCustomerNotification"] = "5"
            };
            // SendOrderMethod and ExportSkuKey are posted by enum name and must bind to OnSchedule
            // and Gtin.
            Assert.Contains("saved-key", await PostFormAsync("/Admin/ShippingEasySettings/Configure", form));
            var saved = await host.InScopeAsync(sp => sp.GetRequiredService<ISettingService>().LoadSettingAsync<ShippingEasySettings>());
            Assert.Equal(("saved-key", MethodUploadAdjustment.OnSchedule, ProductSkuKey.Gtin, 5), (saved.ApiKey, saved.SendOrderMethod, saved.ExportSkuKey, saved.DaysPastCustomerNotification));

            //a store scope: only the values marked for the store are overridden
            var store = new Store { Name = "Second store", Url = "http://second.example/" };
            // The store is inserted first because the scope change needs its id.
            await host.InScopeAsync(async sp => { await sp.GetRequiredService<IRepository<Store>>().InsertAsync(store); return store; });
            // Switches the admin's active scope to the new store, so the next post saves settings
            // for that store.
            await host.Client.GetAsync($"/Admin/Setting/ChangeStoreScopeConfiguration?storeid={store.Id}");
            form["ApiKey"] = "store-key";
            // Only fields with their _OverrideForStore flag set are saved for the store.
            // StoreApiKey is sent without the flag, so the store keeps reading the shared value.
            form["ApiKey_OverrideForStore"] = "true";
            form["StoreApiKey"] = "not-overridden";
            var storePage = await PostFormAsync("/Admin/ShippingEasySettings/Configure", form);
            // The scope goes back to all stores before asserting, so later requests in the
            // collection save shared settings again.
            await host.Client.GetAsync("/Admin/Setting/ChangeStoreScopeConfiguration?storeid=0");
            // The override checkbox appears only while a store scope is active.
            Assert.Contains("ApiKey_OverrideForStore", storePage);
            var (forStore, shared) = await host.InScopeAsync(async sp => (
                await sp.GetRequiredService<ISettingService>().LoadSettingAsync<ShippingEasySettings>(store.Id),
                await sp.GetRequiredService<ISettingService>().LoadSettingAsync<ShippingEasySettings>()));
            // The store scope reads its own ApiKey, and its StoreApiKey falls back to the shared
            // value.
            Assert.Equal(("store-key", HostFixture.StoreKey), (forStore.ApiKey, forStore.StoreApiKey));
            Assert.Equal("saved-key", shared.ApiKey);
        }

        [Fact]
        public async Task DebugLog_IsWrittenDownloadedAndCleared()
        {
            await host.ConfigureAsync(s => s.showDebugInfo = true);
            // The log is cleared first so that what follows comes from this test alone.
            await host.Client.GetAsync("/Admin/ShippingEasySettings/ClearLogFile");
            // An empty post to the handler is not a shipment notification, and with debug on the
            // plug-in logs "Not Shipping Call".
            await host.Client.PostAsync("/plugins/shippingeasy/ipnhandler", null);

            var file = await host.Client.GetAsync("/Admin/ShippingEasySettings/GetLogFile");
            Assert.Equal("text/plain", file.Content.Headers.ContentType.MediaType);
            Assert.Contains("Not Shipping Call", await file.Content.ReadAsStringAsync());

            var cleared = await host.Client.GetAsync("/Admin/ShippingEasySettings/ClearLogFile");
            // HttpClient follows redirects, so RequestUri is the final page. Once the log file is
            // cleared, both actions redirect to the log view.
            Assert.EndsWith("/Admin/Log/ViewLog", cleared.RequestMessage.RequestUri.AbsolutePath);
            var none = await host.Client.GetAsync("/Admin/ShippingEasySettings/GetLogFile");
            Assert.EndsWith("/Admin/Log/ViewLog", none.RequestMessage.RequestUri.AbsolutePath);
        }

        [Fact]
        public async Task OrderPage_ShowsTheButtonsForAnOrderToShipOnly()
        {
            await host.ConfigureAsync();
            var toShip = await host.NewOrderAsync();
            var pickup = await host.NewOrderAsync(o => o.PickupInStore = true);

            var page = await host.Client.GetStringAsync($"/Admin/Order/Edit/{toShip.Id}");
            //the widget and the tab's copy of it
            Assert.Equal(2, page.Split("shippingeasy-buttons").Length - 1);
            Assert.Contains($"UploadOrder?orderId={toShip.Id}", page);
            // An order picked up in the store gets no buttons.
            Assert.DoesNotContain("shippingeasy-buttons", await host.Client.GetStringAsync($"/Admin/Order/Edit/{pickup.Id}"));

            await host.ConfigureAsync(s => s.Enabled = false);
            Assert.DoesNotContain("shippingeasy-buttons", await host.Client.GetStringAsync($"/Admin/Order/Edit/{toShip.Id}"));
        }

        [Fact]
        public async Task OrderPage_GetsTheShippingEasyTab()
        {
            await host.ConfigureAsync();
            var order = await host.NewOrderAsync();
            var page = await host.Client.GetStringAsync($"/Admin/Order/Edit/{order.Id}");
            // The tab markup is written inside a script string, which is why the quotes appear
            // escaped in the page.
            Assert.Contains("data-tab-name=\\'PanelTabId\\'", page);
            Assert.Contains("> ShippingEasy</a></li>').appendTo('#OrderModel ul.nav.nav-tabs')", page);
            Assert.Contains("').appendTo('#OrderModel div.tab-content')", page);
        }

        [Fact]
        public async Task Warnings_TellThePluginIsNotRegistered()
        {
            await host.ConfigureAsync();
            // While enabled, the plug-in adds a not-registered warning to the admin warnings page.
            Assert.Contains("MelveVo.ShippingEasyCom The plugin is not registered.", await host.Client.GetStringAsync("/Admin/Common/Warnings"));
            await host.ConfigureAsync(s => s.Enabled = false);
            Assert.DoesNotContain("MelveVo.ShippingEasyCom", await host.Client.GetStringAsync("/Admin/Common/Warnings"));
        }

        [Fact]
        public async Task StartUp_MovesTheOlderTaskType()
        {
            var task = await TaskAsync(ShippingEasyDefaults.TaskType);
            // Gives the current task the older type, as an older install would have left it.
            task.Type = ShippingEasyDefaults.OldTaskType;
            await host.InScopeAsync(async sp => { await sp.GetRequiredService<IScheduleTaskService>().UpdateTaskAsync(task); return task; });

            // Runs the start-up work again on the already running host.
            host.Host.Services.StartNopEngine();

            // The same id means the task was moved to the current type rather than deleted and
            // created again. The ?. makes a missing task fail the assertion instead of throwing.
            Assert.Equal(task.Id, (await TaskAsync(ShippingEasyDefaults.TaskType))?.Id);
        }
    }
}
