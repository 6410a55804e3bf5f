/*
 * Wires the plugin into the host at start. Both plugin services are registered as scoped, so each
 * request or scope gets its own instance. The plugin's Views folder is added to the Razor search
 * paths for both plain and area views. The request pipeline gets nothing.
 */
using MelveVo.Plugin.Misc.ShippingEasyCom.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.ShippingEasyCom.Infrastructure
{
    /// <summary>
    /// Registers the plugin's services and views
    /// </summary>
    public class NopStartup : INopStartup
    {
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            services.AddScoped<IShippingEasyService, ShippingEasyService>();
            services.AddScoped<IShippingEasyOrderProcessingService, ShippingEasyOrderProcessingService>();
            //the partial "ShippingEasyCom/ShippingEasyComEventHandle" of the order page
            services.Configure<RazorViewEngineOptions>(options =>
            {
                // {0} is the view name, so the partial ShippingEasyCom/ShippingEasyComEventHandle
                // resolves to
                // /Plugins/MelveVo.Plugin.Misc.ShippingEasyCom/Views/ShippingEasyCom/ShippingEasyComEventHandle.cshtml.
                options.ViewLocationFormats.Add("/Plugins/MelveVo.Plugin.Misc.ShippingEasyCom/Views/{0}.cshtml");
                options.AreaViewLocationFormats.Add("/Plugins/MelveVo.Plugin.Misc.ShippingEasyCom/Views/{0}.cshtml");
            });
        }

        public void Configure(IApplicationBuilder application)
        {
        }

        public int Order => 3000;
    }
}
