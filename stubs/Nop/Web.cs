// Stand-in for nopCommerce 4.60's Nop.Web.Framework and the Nop.Web types plug-ins use (library not available here),
// and the one registration that loads the plug-ins and wires the services, used by the host and the tests.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        /// <summary>
        /// Answers with a bare 403 status in this stub, whereas nopCommerce's BaseController
        /// redirects to the access-denied page.
        /// </summary>
        protected virtual IActionResult AccessDeniedView() => StatusCode(403);
    }

    public abstract class BasePluginController : BaseController;
}

namespace Nop.Web.Controllers
{
    public abstract class BasePublicController : Framework.Controllers.BaseController;
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent;
}

namespace Nop.Web.Framework.Mvc.Filters
{
    // sign-in is not rebuilt: every request is the administrator
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class AuthorizeAdminAttribute : Attribute;
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    // the display name is the text of the resource
    public sealed class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
    {
        public override string DisplayName => EngineContext.Current.Resolve<ILocalizationService>()?.GetResourceAsync(DisplayNameValue).Result ?? DisplayNameValue;
    }
}

namespace Nop.Web.Framework.Models
{
    /// <summary>
    /// Empty in this stub, whereas nopCommerce's BaseNopModel carries a CustomProperties dictionary
    /// that every model inherits.
    /// </summary>
    public record BaseNopModel;

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Web.Framework.Events
{
    public class AdminTabStripCreatedEvent(IHtmlHelper helper, string tabStripName)
    {
        public IHtmlHelper Helper { get; } = helper;
        public string TabStripName { get; } = tabStripName;
        public IList<IHtmlContent> BlocksToRender { get; } = new List<IHtmlContent>();
    }
}

namespace Nop.Web.Framework.Extensions
{
    public static class HtmlExtensions
    {
        public static string RenderHtmlContent(this IHtmlContent htmlContent)
        {
            using var writer = new StringWriter();
            htmlContent.WriteTo(writer, HtmlEncoder.Default);
            return writer.ToString();
        }
    }
}

namespace Nop.Web.Areas.Admin.Models.Orders
{
    public record OrderModel : BaseNopModel
    {
        public int Id { get; set; }
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel { Pass, Recommendation, CopyrightRemovalKey, Warning, Fail }

    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class AdminWidgetZones
    {
        public static string OrderDetailsButtons => "admin_order_details_buttons";
    }

    public static class NopServiceCollectionExtensions
    {
        // The data store (singleton) and every service (scoped), then the plug-ins of {contentRoot}/Plugins/*/plugin.json
        // with what their assemblies hold; every ISettings type is injected as loaded for the current store.
        public static IList<PluginDescriptor> AddNopServices(this IServiceCollection services, IConfiguration configuration, string contentRoot, string dataFile)
        {
            var db = new NopDataStore(dataFile);
            services.AddSingleton(db).AddHttpContextAccessor().AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
            var nop = typeof(NopDataStore).Assembly;
            foreach (var implementation in new[] { typeof(WebWorkContext), typeof(SettingService), typeof(GenericAttributeService), typeof(LocalizationService),
                typeof(DefaultLogger), typeof(NotificationService), typeof(EventPublisher), typeof(PermissionService), typeof(ScheduleTaskService),
                typeof(ScheduleTaskRunner), typeof(OrderService), typeof(EntityLookupService), typeof(UnusedServices), typeof(PluginService), typeof(PluginManager), typeof(Services.Orders.OrderProcessingService) })
                foreach (var service in implementation.GetInterfaces().Where(i => i.Assembly == nop))
                    services.AddScoped(service, implementation);

            var installed = db.List<InstalledPlugin>();
            var descriptors = new List<PluginDescriptor>();
            var assemblies = new List<Assembly> { nop };
            var pluginsFolder = Path.Combine(contentRoot, "Plugins");
            foreach (var file in Directory.Exists(pluginsFolder) ? Directory.GetDirectories(pluginsFolder).Select(d => Path.Combine(d, "plugin.json")).Where(File.Exists) : [])
            {
                var descriptor = JsonConvert.DeserializeObject<PluginDescriptor>(File.ReadAllText(file));
                var name = Path.GetFileNameWithoutExtension(descriptor.AssemblyFileName);
                descriptor.ReferencedAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                    ?? LoadAssembly(name, Path.Combine(Path.GetDirectoryName(file)!, descriptor.AssemblyFileName));
                descriptor.PluginType = descriptor.ReferencedAssembly.GetTypes().First(t => t.IsClass && !t.IsAbstract && typeof(IPlugin).IsAssignableFrom(t));
                descriptor.Installed = installed.Any(p => p.SystemName == descriptor.SystemName);
                services.AddScoped(descriptor.PluginType);
                descriptors.Add(descriptor);
                assemblies.Add(descriptor.ReferencedAssembly);
            }
            services.AddSingleton<IList<PluginDescriptor>>(descriptors);

            var types = assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition).ToList();
            foreach (var type in types)
            {
                if (typeof(ISettings).IsAssignableFrom(type))
                    services.AddScoped(type, sp => sp.GetRequiredService<ISettingService>().LoadSettingAsync(type, sp.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result?.Id ?? 0).Result);
                if (typeof(IStartupTask).IsAssignableFrom(type))
                    services.AddTransient(typeof(IStartupTask), type);
                if (typeof(IScheduleTask).IsAssignableFrom(type))
                    services.AddScoped(type);
                if (typeof(IRouteProvider).IsAssignableFrom(type))
                    services.AddSingleton(typeof(IRouteProvider), type);
                foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                    services.AddScoped(consumer, type);
            }
            foreach (var startup in types.Where(typeof(INopStartup).IsAssignableFrom).Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order))
            {
                startup.ConfigureServices(services, configuration);
                services.AddSingleton(startup);
            }
            return descriptors;
        }

        // once the container is built: makes it EngineContext's, then runs the start-up tasks by their Order in one scope
        public static void StartNopEngine(this IServiceProvider serviceProvider)
        {
            EngineContext.Current.ServiceProvider = serviceProvider;
            using var scope = EngineContext.Current.CreateScope();
            foreach (var task in scope.ServiceProvider.GetServices<IStartupTask>().OrderBy(t => t.Order))
                task.Execute();
        }

        private static Assembly LoadAssembly(string name, string path)
        {
            try
            {
                return Assembly.Load(new AssemblyName(name));
            }
            catch (FileNotFoundException)
            {
                return Assembly.LoadFrom(path);
            }
        }
    }
}
