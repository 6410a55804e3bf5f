// Stand-in for the nopCommerce admin area (Nop.Web.Areas.Admin): only the pages the plug-in's jobs need.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Shipping;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework;

namespace Nop.Web.Areas.Admin.Models.Orders
{
    // the order page's model: the plug-ins see an OrderModel
    public record OrderEditModel : OrderModel
    {
        public Order Order { get; init; }
        public IList<OrderItem> Items { get; init; }
        public IList<OrderNote> Notes { get; init; }
        public IList<Shipment> Shipments { get; init; }
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    /// <summary>
    /// None of these actions checks admin permissions, unlike nopCommerce's admin controllers,
    /// which authorize each request against the permission service.
    /// </summary>
    [Area(AreaNames.ADMIN)]
    public abstract class BaseAdminController : Controller
    {
        protected async Task<IActionResult> Try(Func<Task<string>> action, IActionResult next)
        {
            var notifications = HttpContext.RequestServices.GetRequiredService<INotificationService>();
            try
            {
                notifications.SuccessNotification(await action());
            }
            catch (Exception exc)
            {
                notifications.ErrorNotification(exc.Message);
            }
            return next;
        }
    }

    public class PluginController(IPluginService pluginService) : BaseAdminController
    {
        public async Task<IActionResult> List() => View(await pluginService.GetPluginDescriptorsAsync<IPlugin>(LoadPluginsMode.All));

        [HttpPost]
        public Task<IActionResult> Install(string systemName) => Try(async () =>
        {
            await pluginService.InstallPluginAsync(await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName, LoadPluginsMode.All));
            return $"The plug-in {systemName} has been installed";
        }, RedirectToAction(nameof(List)));

        [HttpPost]
        public Task<IActionResult> Uninstall(string systemName) => Try(async () =>
        {
            await pluginService.UninstallPluginAsync(await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName, LoadPluginsMode.All));
            return $"The plug-in {systemName} has been uninstalled";
        }, RedirectToAction(nameof(List)));
    }

    public class OrderController(IOrderService orderService, IShipmentService shipmentService, IOrderProcessingService orderProcessingService,
        IRepository<Order> orders) : BaseAdminController
    {
        public IActionResult List() => View(orders.Table.Where(o => !o.Deleted).OrderByDescending(o => o.Id).ToList());

        public async Task<IActionResult> Edit(int id) => await orderService.GetOrderByIdAsync(id) is Order order
            ? View(new OrderEditModel
            {
                Id = order.Id,
                Order = order,
                Items = await orderService.GetOrderItemsAsync(id),
                Notes = await orderService.GetOrderNotesByOrderIdAsync(id),
                Shipments = await shipmentService.GetShipmentsByOrderIdAsync(id)
            })
            : NotFound();

        [HttpPost]
        public Task<IActionResult> MarkAsPaid(int id) => Try(async () =>
        {
            await orderProcessingService.MarkOrderAsPaidAsync(await orderService.GetOrderByIdAsync(id));
            return "The order has been marked as paid";
        }, RedirectToAction(nameof(Edit), new { id }));

        [HttpPost]
        public Task<IActionResult> CancelOrder(int id) => Try(async () =>
        {
            // Passes false for notifying the customer, whereas nopCommerce's admin cancel action
            // passes true.
            await orderProcessingService.CancelOrderAsync(await orderService.GetOrderByIdAsync(id), false);
            return "The order has been cancelled";
        }, RedirectToAction(nameof(Edit), new { id }));
    }

    public class ScheduleTaskController(IScheduleTaskService taskService, IScheduleTaskRunner taskRunner) : BaseAdminController
    {
        public async Task<IActionResult> List() => View(await taskService.GetAllTasksAsync(true));

        [HttpPost]
        public Task<IActionResult> RunNow(int id) => Try(async () =>
        {
            var task = await taskService.GetTaskByIdAsync(id);
            await taskRunner.ExecuteAsync(task, true, false, false);
            return task.LastSuccessUtc == task.LastEndUtc ? $"The task '{task.Name}' has run" : throw new NopException($"The task '{task.Name}' has failed: see the log");
        }, RedirectToAction(nameof(List)));
    }

    public class CommonController(IEventPublisher eventPublisher) : BaseAdminController
    {
        public async Task<IActionResult> Warnings()
        {
            var warnings = new SystemWarningCreatedEvent();
            await eventPublisher.PublishAsync(warnings);
            return View(warnings.SystemWarnings);
        }
    }

    public class LogController(IRepository<Log> logs) : BaseAdminController
    {
        public IActionResult ViewLog() => View(logs.Table.OrderByDescending(l => l.Id).ToList());
    }

    public class SettingController(IGenericAttributeService attributes, IWorkContext workContext) : BaseAdminController
    {
        public async Task<IActionResult> ChangeStoreScopeConfiguration(int storeid, string returnUrl = "")
        {
            await attributes.SaveAttributeAsync(await workContext.GetCurrentCustomerAsync(), NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute, storeid);
            return Url.IsLocalUrl(returnUrl) ? Redirect(returnUrl) : RedirectToAction("List", "Plugin");
        }
    }
}
