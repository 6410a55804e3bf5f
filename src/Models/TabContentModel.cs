/*
 * Record model holding an integer Id and a boolean IsRegisted flag.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.ShippingEasyCom.Models
{
    public record TabContentModel : BaseNopModel
    {
        public bool IsRegisted { get; set; }
        public int Id { get; set; }

    }
}
