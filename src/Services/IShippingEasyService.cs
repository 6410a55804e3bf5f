/*
 * Declares order upload, cancel, shipment-notification and sync operations; upload and cancel
 * report a success flag plus error text.
 */
using Nop.Core.Domain.Orders;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.ShippingEasyCom.Services
{
    public interface IShippingEasyService
    {
        Task<(bool success, string error)> SendOrderAsync(Order order);

        Task<(bool success, string error)> CancelOrderAsync(Order order);

        Task ShipmentNotificationAsync(string notificationBody);

        Task SyncAsync();
    }
}
