/*
 * Extends the stock order processing contract with a single operation that marks an order as
 * complete.
 */
using System.Threading.Tasks;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.ShippingEasyCom.Services
{
    public partial interface IShippingEasyOrderProcessingService : IOrderProcessingService
    {
        Task CompletedOrderAsync(Order order);
    }
}
