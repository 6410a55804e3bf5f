using Nop.Core.Domain.Orders;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.ShippingEasyCom.Services
{
    public interface IShippingEasyService
    {
        Task<(bool, string)> SendOrderAsync(Order order);

        Task<(bool, string)> CancelOrderAsync(Order order);

        Task ShipmentNotificationAsync(string answer);

        Task SyncAsync();
    }
}
