/*
 * Returns every generic attribute row with an exact Key and KeyGroup, across all entities, queried
 * straight from the repository that EngineContext resolves. A null or empty keyGroup or key
 * returns null, not an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Data;
using Nop.Services.Common;
using Nop.Core.Domain.Common;
using Nop.Core.Infrastructure;
using System.Data.Common;
using System.Linq.Expressions;

namespace MelveVo.Plugin.Misc.ShippingEasyCom.Extensions
{

    public static class GenericAttributeServiceExtension
    {
        public static async Task<IList<GenericAttribute>> GetAttributesForKeyAsync(this IGenericAttributeService genericAttributeService, string keyGroup, string key)
        {
            if (string.IsNullOrEmpty(keyGroup))
                return null;
            if (string.IsNullOrEmpty(key))
                return null;
            var genericAttributeRepository = EngineContext.Current.Resolve<IRepository<GenericAttribute>>();

            var query = genericAttributeRepository.Table.Where(c => c.Key == key && c.KeyGroup == keyGroup);
            return await query.ToListAsync();
        }
    }
}
