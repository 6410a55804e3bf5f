// Stand-in for nopCommerce 4.60's Nop.Core (library not available here): base types, contexts, engine context.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Common;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        [JsonProperty(Order = -2)] public int Id { get; set; }
    }

    public class NopException(string message) : Exception(message);

    /// <summary>
    /// In this stub's ConvertEnum, a capital inside a run of capitals gets no space, so IPNHandler
    /// gives IPN Handler; nopCommerce's version spaces every capital and gives I P N Handler. Null
    /// gives an empty string here instead of throwing.
    /// </summary>
    public static class CommonHelper
    {
        // "ManufacturerPartNumber" -> "Manufacturer Part Number"
        public static string ConvertEnum(string str) => Regex.Replace(str ?? "", "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
    }

    public interface IWorkContext { Task<Customer> GetCurrentCustomerAsync(); }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWebHelper
    {
        string GetStoreLocation();
        string GetStoreHost(bool useSsl);
    }

    // every request is the store's administrator (customer 1) in the first store
    public class WebWorkContext(NopDataStore db, IHttpContextAccessor http, IGenericAttributeService attributes) : IWorkContext, IStoreContext, IWebHelper
    {
        public Task<Customer> GetCurrentCustomerAsync() => Task.FromResult(db.GetById<Customer>(1));

        public Task<Store> GetCurrentStoreAsync() => Task.FromResult(db.List<Store>().OrderBy(s => s.Id).FirstOrDefault());

        public async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            var storeId = await attributes.GetAttributeAsync<int>(await GetCurrentCustomerAsync(), NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute);
            // Returns the saved store id even when only one store exists, whereas nopCommerce
            // gives 0 when there are fewer than two stores.
            return db.GetById<Store>(storeId)?.Id ?? 0;
        }

        public string GetStoreLocation() => Location(true);

        /// <summary>
        /// useSsl is ignored and the request's own scheme is used; nopCommerce chooses http or
        /// https from useSsl.
        /// </summary>
        public string GetStoreHost(bool useSsl) => Location(false);

        private string Location(bool withPathBase)
        {
            var request = http.HttpContext?.Request;
            if (request != null && request.Host.HasValue)
                return $"{request.Scheme}://{request.Host}{(withPathBase ? request.PathBase.Value : "")}/";
            var url = GetCurrentStoreAsync().Result?.Url ?? "";
            return url.EndsWith('/') ? url : url + "/";
        }
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings;
}

namespace Nop.Core.Events
{
    public interface IEventPublisher { Task PublishAsync<TEvent>(TEvent @event); }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public interface IStartupTask
    {
        void Execute();
        int Order { get; }
    }

    public interface IEngine
    {
        // the root provider, set by the host or the test once the container is built
        IServiceProvider ServiceProvider { get; set; }
        T Resolve<T>() where T : class;
        object Resolve(Type type);
        // a scope that Resolve uses (outside a request) until it is disposed: background tasks, start-up tasks
        IServiceScope CreateScope();
    }

    public class NopEngine : IEngine
    {
        private static readonly AsyncLocal<IServiceProvider> _ambient = new();

        public IServiceProvider ServiceProvider { get; set; }

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        public object Resolve(Type type) =>
            (ServiceProvider?.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? _ambient.Value ?? ServiceProvider)?.GetService(type);

        public IServiceScope CreateScope()
        {
            var previous = _ambient.Value;
            var scope = ServiceProvider.CreateScope();
            _ambient.Value = scope.ServiceProvider;
            return new AmbientScope(scope, () => _ambient.Value = previous);
        }

        private sealed class AmbientScope(IServiceScope scope, Action restore) : IServiceScope
        {
            public IServiceProvider ServiceProvider => scope.ServiceProvider;

            public void Dispose()
            {
                restore();
                scope.Dispose();
            }
        }
    }

    public static class EngineContext
    {
        public static IEngine Current { get; } = new NopEngine();
    }
}
