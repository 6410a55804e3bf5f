using System.Threading.Tasks;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.ShippingEasyCom.Services
{
    public partial interface IShippingEasyOrderProcessingService
    {
        Task CompletedOrderAsync(Order order);
    }
}
