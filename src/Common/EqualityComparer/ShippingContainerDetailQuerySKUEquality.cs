/*
 * Treats two shipping container SKU query DTOs as equal when both SKU_ID and UOM_ID match, so they
 * can be used as an IEqualityComparer in collections or LINQ.
 */
using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.EqualityComparer
{
    public class ShippingContainerDetailQuerySKUEquality : IEqualityComparer<ShippingContainerDetailQuerySKUDTO>
    {
        public bool Equals(ShippingContainerDetailQuerySKUDTO x, ShippingContainerDetailQuerySKUDTO y)
        {
            return x.SKU_ID == y.SKU_ID && x.UOM_ID == y.UOM_ID;
        }

        public int GetHashCode(ShippingContainerDetailQuerySKUDTO obj)
        {
            // A null item hashes to 0, so ToString is never called on it.
            if (Object.ReferenceEquals(obj, null)) return 0;
            return obj.ToString().GetHashCode();
        }
    }
}
