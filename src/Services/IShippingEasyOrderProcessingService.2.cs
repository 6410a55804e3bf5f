using Nop.Core.Domain.Orders;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.ShippingEasyCom.Services
{
    public interface IShippingEasyOrderProcessingService
    {
        Task CompletedOrderAsync(Order order);
    }
}
