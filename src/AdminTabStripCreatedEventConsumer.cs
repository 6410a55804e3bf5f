using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Core.Plugins;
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
    public class AdminTabStripCreatedEventConsumer: IConsumer<AdminTabStripCreated>
    {
        public void HandleEvent(AdminTabStripCreated eventMessage)
        {
            if (eventMessage?.Helper == null)
                return;

            if (!eventMessage.TabStripName.Equals(nameof(OrderModel)))
                return;

            var pluginDescriptor = EngineContext.Current.Resolve<IPluginFinder>().GetPluginDescriptorBySystemName(SystemName, LoadPluginsMode.InstalledOnly);
            if (pluginDescriptor == null || !pluginDescriptor.Installed)
                return;

            var model = eventMessage.Helper.ViewData.Model as OrderModel;
            if (model == null)
                return;

            var id = model.Id;
            if (id == 0)
                return;

            var order = EngineContext.Current.Resolve<IOrderService>().GetOrderById(id);
            if (order == null || order.PickUpInStore)
                return;

            var settings = EngineContext.Current.Resolve<ISettingService>().LoadSetting<ShippingEasySettings>(order.StoreId);
            if (!settings.Enabled)
                return;

            ILocalizationService localizationService = EngineContext.Current.Resolve<ILocalizationService>();

            const string tabId = "PanelTabId";
            var tabName = nameof(OrderModel);
            var html = $@"<script>
                            $(document).ready(function () {{
                                $('<li class=\'nav-item\'><a class=\'nav-link\' data-tab-name=\'{tabId}\' data-toggle=\'tab\' href=\'#{tabId}\'> {localizationService.GetResource("Admin.MelveVo.Plugin.Misc.ShippingEasyCom")}</a></li>').appendTo('#{tabName} ul.nav.nav-tabs');
                                $('<div role=\'tabpanel\' class=\'tab-pane product-edit-plugin-panel\' id=\'{tabId}\'>{eventMessage.Helper.Partial("ShippingEasyCom/ShippingEasyComEventHandle", model).RenderHtmlContent().Replace("<style>", "<div style='display: none !important;'>")}</div>').appendTo('#{tabName} div.tab-content');
                            }});
                        </script>";

            eventMessage.BlocksToRender.Add(new HtmlString(html));
        }
    }
}
