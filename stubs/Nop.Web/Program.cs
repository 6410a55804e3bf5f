// Stand-in for the nopCommerce web application (Nop.Web): loads the plug-ins from Plugins/, runs their start and serves the admin pages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web
{
    public class Program
    {
        public static void Main(string[] args) => Build(args).Run();

        // the data file: setting "DataFile" (e.g. --DataFile path), by default App_Data/data.json under the content root
        public static WebApplication Build(string[] args)
        {
            //the application is this assembly, also when tests start it
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ApplicationName = typeof(Program).Assembly.GetName().Name });
            var contentRoot = builder.Environment.ContentRootPath;
            var dataFile = Path.Combine(contentRoot, builder.Configuration["DataFile"] ?? Path.Combine("App_Data", "data.json"));
            var plugins = builder.Services.AddNopServices(builder.Configuration, contentRoot, dataFile);

            var mvc = builder.Services.AddControllersWithViews().AddRazorRuntimeCompilation();
            foreach (var assembly in plugins.Select(p => p.ReferencedAssembly).Distinct())
                mvc.PartManager.ApplicationParts.Add(new AssemblyPart(assembly));
            builder.Services.Configure<MvcRazorRuntimeCompilationOptions>(o =>
            {
                foreach (var plugin in plugins)
                    o.AdditionalReferencePaths.Add(plugin.ReferencedAssembly.Location);
            });
            builder.Services.AddHostedService<ScheduleTaskHost>();

            var app = builder.Build();
            app.Services.StartNopEngine();
            using (var scope = EngineContext.Current.CreateScope())
                scope.ServiceProvider.GetRequiredService<IPluginService>().UpdatePluginsAsync().GetAwaiter().GetResult();

            app.UseStaticFiles();
            app.UseRouting();
            foreach (var startup in app.Services.GetServices<INopStartup>())
                startup.Configure(app);
            foreach (var routes in app.Services.GetServices<IRouteProvider>().OrderByDescending(r => r.Priority))
                routes.RegisterRoutes(app);
            app.MapControllerRoute("areaRoute", "{area:exists}/{controller}/{action}/{id?}");
            app.MapControllerRoute("default", "{controller}/{action}/{id?}");
            app.MapGet("/", () => Results.Redirect("/Admin/Plugin/List"));
            return app;
        }
    }

    // runs each enabled schedule task whose Seconds have passed since its last start, in a scope of its own
    public class ScheduleTaskHost : BackgroundService
    {
        /// <summary>
        /// Polls every five seconds and runs due tasks inside this process, so a task can start up
        /// to five seconds late. nopCommerce's own scheduler instead keeps a timer per task and
        /// starts each run through an HTTP request to the site.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
                IList<ScheduleTask> tasks;
                using (var scope = EngineContext.Current.CreateScope())
                    tasks = await scope.ServiceProvider.GetRequiredService<IScheduleTaskService>().GetAllTasksAsync();
                foreach (var task in tasks.Where(t => t.LastStartUtc is not DateTime last || (DateTime.UtcNow - last).TotalSeconds >= t.Seconds))
                {
                    using var scope = EngineContext.Current.CreateScope();
                    await scope.ServiceProvider.GetRequiredService<IScheduleTaskRunner>().ExecuteAsync(task);
                }
            }
        }
    }
}
