/*
 * Adds a plugin tab to the admin order edit page whenever an admin tab strip is built. The handler
 * checks in turn that the strip is the order strip, the plugin is installed, the view model is a
 * saved order that is not picked up in store, and the order's store has the plugin enabled. Any
 * failed check returns without output. When every check passes, it renders a partial view for the
 * order and appends a script block that injects a tab header and panel into the page's existing
 * tab markup. Services are resolved from the engine container on each call instead of being
 * injected.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Extensions;
using static MelveVo.Plugin.Misc.ShippingEasyCom.PluginLog;

namespace MelveVo.Plugin.Misc.ShippingEasyCom
{
    public class AdminTabStripCreatedEventConsumer: IConsumer<AdminTabStripCreatedEvent>
    {
        public async Task HandleEventAsync(AdminTabStripCreatedEvent eventMessage)
        {
            if (eventMessage?.Helper == null)
                return;

            // Only the tab strip named exactly after OrderModel gets the tab; string.Equals here
            // is an ordinal, case-sensitive match.
            if (!eventMessage.TabStripName.Equals(nameof(OrderModel)))
                return;

            var pluginDescriptor = await EngineContext.Current.Resolve<IPluginService>().GetPluginDescriptorBySystemNameAsync<IPlugin>(SystemName, LoadPluginsMode.InstalledOnly);
            if (pluginDescriptor == null || !pluginDescriptor.Installed)
                return;

            var model = eventMessage.Helper.ViewData.Model as OrderModel;
            if (model == null)
                return;

            var id = model.Id;
            // An id of zero means the model is not a stored order, so there is nothing to look up.
            if (id == 0)
                return;

            var order = await EngineContext.Current.Resolve<IOrderService>().GetOrderByIdAsync(id);
            if (order == null || order.PickupInStore)
                return;

            // Settings are loaded for the order's own store, so an order from a store with the
            // plugin disabled shows no tab even if other stores have it on.
            var settings = await EngineContext.Current.Resolve<ISettingService>().LoadSettingAsync<ShippingEasySettings>(order.StoreId);
            if (!settings.Enabled)
                return;

            ILocalizationService localizationService = EngineContext.Current.Resolve<ILocalizationService>();

            const string tabId = "PanelTabId";
            var tabName = nameof(OrderModel);
            // The link href and the panel id share tabId, so clicking the header shows this panel.
            // In the partial's rendered HTML, each "<style>" text becomes the start of a div
            // hidden by an inline display:none rule.
            var html = $@"<script>
                            $(document).ready(function () {{
                                $('<li class=\'nav-item\'><a class=\'nav-link\' data-tab-name=\'{tabId}\' data-toggle=\'tab\' href=\'#{tabId}\'> {await localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.ShippingEasyCom")}</a></li>').appendTo('#{tabName} ul.nav.nav-tabs');
                                $('<div role=\'tabpanel\' class=\'tab-pane product-edit-plugin-panel\' id=\'{tabId}\'>{(await eventMessage.Helper.PartialAsync("ShippingEasyCom/ShippingEasyComEventHandle", model)).RenderHtmlContent().Replace("<style>", "<div style='display: none !important;'>")}</div>').appendTo('#{tabName} div.tab-content');
                            }});
                        </script>";

            eventMessage.BlocksToRender.Add(new HtmlString(html));
        }
    }
}
