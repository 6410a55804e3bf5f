using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ShippingEasyCom;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShippingEasyCom.Tests
{
    /// <summary>
    /// Every class marked with the "host" collection gets this one fixture instance, so the servers
    /// are started once for the whole run.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>;

    /// <summary>
    /// The host (stubs/Nop.Web) with the plug-in installed, and the ShippingEasy API stand-in, on free loopback ports
    /// </summary>
    public sealed class HostFixture : IAsyncLifetime
    {
        public const string ApiKey = "test-key", ApiSecret = "test-secret", StoreKey = "store-1";

        public WebApplication Host { get; private set; }
        public WebApplication Api { get; private set; }
        public string HostUrl { get; private set; }
        public string ApiUrl { get; private set; }
        public HttpClient Client { get; private set; }

        /// <summary>
        /// Port 0 asks the OS for any free port. The listener is stopped before the URL is returned
        /// so that the server can bind the port itself.
        /// </summary>
        public static string FreeUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}";
        }

        public static async Task<WebApplication> StartApiAsync(string url, string callbackUrl)
        {
            var args = new[] { "--urls", url, "--ApiKey", ApiKey, "--ApiSecret", ApiSecret }.Concat(callbackUrl == null ? [] : new[] { "--CallbackUrl", callbackUrl });
            var api = ShippingEasyServer.ServerProgram.Build(args.ToArray());
            await api.StartAsync();
            return api;
        }

        public async Task InitializeAsync()
        {
            //the plug-in's assembly as the tests see it, so that the host reuses it
            _ = typeof(ShippingEasyProcessor).Assembly;
            // Walks up from the test output folder until it finds the folder holding
            // ShippingEasyCom.sln, so the test output must lie somewhere below it. The host's
            // content root is the stubs/Nop.Web folder under it.
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "ShippingEasyCom.sln")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            HostUrl = FreeUrl();
            ApiUrl = FreeUrl();
            // A new GUID in the file name gives each run its own data file, so nothing stored by
            // an earlier run is loaded.
            var dataFile = Path.Combine(Path.GetTempPath(), $"shippingeasy-tests-{Guid.NewGuid():N}.json");
            Host = Nop.Web.Program.Build(["--contentRoot", Path.Combine(root, "stubs", "Nop.Web"), "--urls", HostUrl, "--DataFile", dataFile]);
            await Host.StartAsync();
            Api = await StartApiAsync(ApiUrl, $"{HostUrl}/plugins/shippingeasy/ipnhandler");
            Client = new HttpClient { BaseAddress = new Uri(HostUrl) };
            // The fixture ends up with the plug-in installed, because the test classes expect it
            // to be there from their first test.
            await InstallAsync();
        }

        public async Task DisposeAsync()
        {
            await Api.StopAsync();
            await Host.StopAsync();
        }

        public async Task InstallAsync(bool installed = true)
        {
            // LoadPluginsMode.All also finds the descriptor when the plug-in is uninstalled. When
            // the current state already matches the request, nothing is posted, so the call can be
            // repeated freely.
            if (await InScopeAsync(async sp => (await sp.GetRequiredService<IPluginService>().GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName, LoadPluginsMode.All)).Installed) == installed)
                return;
            // Goes through the admin Install or Uninstall action, the same route the plug-in list
            // uses, rather than calling the plug-in directly.
            var answer = await Client.PostAsync($"/Admin/Plugin/{(installed ? "Install" : "Uninstall")}?systemName={PluginLog.SystemName}", null);
            answer.EnsureSuccessStatusCode();
            //the tests run the sync themselves: the host's runner waits the task's period
            if (installed)
                await InScopeAsync(async sp =>
                {
                    var taskService = sp.GetRequiredService<IScheduleTaskService>();
                    var task = await taskService.GetTaskByTypeAsync(ShippingEasyDefaults.TaskType);
                    // Setting the last start to now makes the runner count the full period from
                    // this moment. If the install did not create the task, task would be null and
                    // this line would throw.
                    task.LastStartUtc = DateTime.UtcNow;
                    await taskService.UpdateTaskAsync(task);
                    return task;
                });
        }

        public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
        {
            // Each call gets its own scope from the host's engine, so repositories and settings
            // are resolved fresh and released once the awaited action ends. The host must already
            // be started.
            using var scope = EngineContext.Current.CreateScope();
            return await action(scope.ServiceProvider);
        }

        /// <summary>
        /// Enables the plug-in for all stores, pointed at the API stand-in, and lets the test change the settings
        /// </summary>
        public Task ConfigureAsync(Action<ShippingEasySettings> edit = null, string apiUrl = null) => InScopeAsync(async sp =>
        {
            var settingService = sp.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<ShippingEasySettings>();
            settings.Enabled = true;
            settings.ApiKey = ApiKey;
            settings.ApiSecret = ApiSecret;
            settings.StoreApiKey = StoreKey;
            settings.BaseUrl = apiUrl ?? ApiUrl;
            settings.SendOrderMethod = MethodUploadAdjustment.Manually;
            settings.ExportSkuKey = ProductSkuKey.Sku;
            settings.showDebugInfo = false;
            settings.ReadCarrierFromShippingEasy = false;
            settings.ChangeOrderStatusComplete = false;
            edit?.Invoke(settings);
            await settingService.SaveSettingAsync(settings);
            // The value is not used; it only gives InScopeAsync a result type.
            return true;
        });

        /// <summary>
        /// A new order of store 1: two shirts (1.5 lb each), shipped to New York
        /// </summary>
        public Task<Order> NewOrderAsync(Action<Order> edit = null) => InScopeAsync(async sp =>
        {
            // Each call inserts its own country, state, address and product, so orders from
            // different tests share no rows.
            var country = new Country { Name = "United States" };
            await sp.GetRequiredService<IRepository<Country>>().InsertAsync(country);
            // The state's abbreviation is what an uploaded recipient is expected to carry as
            // State.
            var state = new StateProvince { CountryId = country.Id, Name = "New York", Abbreviation = "NY" };
            await sp.GetRequiredService<IRepository<StateProvince>>().InsertAsync(state);
            var address = new Address { FirstName = "John", LastName = "Smith", Email = "john@example.com", CountryId = country.Id, StateProvinceId = state.Id, City = "New York", Address1 = "1 Main St", ZipPostalCode = "10001", PhoneNumber = "555-0100" };
            await sp.GetRequiredService<IRepository<Address>>().InsertAsync(address);
            var product = new Product { Name = "Shirt", Sku = "SH-1", Gtin = "0012345", ManufacturerPartNumber = "MPN-1" };
            await sp.GetRequiredService<IRepository<Product>>().InsertAsync(product);
            var order = new Order { StoreId = 1, CustomerId = 1, BillingAddressId = address.Id, ShippingAddressId = address.Id, ShippingMethod = "Ground", OrderSubtotalExclTax = 20, OrderSubtotalInclTax = 20, OrderTotal = 25, CreatedOnUtc = DateTime.UtcNow };
            // The edit runs before the order is inserted, so a change such as a null shipping
            // address or in-store pickup is stored with the order.
            edit?.Invoke(order);
            await sp.GetRequiredService<IRepository<Order>>().InsertAsync(order);
            // The item is inserted after the order because it needs the order's id. It holds 2
            // units at 10 each, which gives the 20 subtotal, and each unit weighs 1.5.
            await sp.GetRequiredService<IRepository<OrderItem>>().InsertAsync(new OrderItem { OrderId = order.Id, ProductId = product.Id, Quantity = 2, ItemWeight = 1.5m, UnitPriceExclTax = 10, PriceExclTax = 20, PriceInclTax = 20 });
            return order;
        });

        public Task<T> GetAsync<T>(int id) where T : Nop.Core.BaseEntity => InScopeAsync(sp => sp.GetRequiredService<IRepository<T>>().GetByIdAsync(id));

        /// <summary>
        /// The filter is a delegate rather than an expression, so the rows are filtered in memory
        /// as LINQ to Objects over Table.
        /// </summary>
        public Task<T[]> ListAsync<T>(Func<T, bool> where) where T : Nop.Core.BaseEntity => InScopeAsync(sp => Task.FromResult(sp.GetRequiredService<IRepository<T>>().Table.Where(where).ToArray()));
    }
}
