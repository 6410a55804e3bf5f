/*
 * Registers one MVC route that maps the path plugins/shippingeasy/ipnhandler to the IPNHandler
 * action of the ShippingEasy controller.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.ShippingEasyCom
{
    public class RouteProvider : IRouteProvider
    {
        #region Methods

        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            endpointRouteBuilder.MapControllerRoute(
                "ShippingEasyCom.IPNHandler", "plugins/shippingeasy/ipnhandler",
                new { controller = "ShippingEasy", action = "IPNHandler" });
        }

        #endregion

        #region Properties

        /// <summary>
        /// Orders this provider among other route providers.
        /// </summary>
        public int Priority => 1;

        #endregion
    }
}
