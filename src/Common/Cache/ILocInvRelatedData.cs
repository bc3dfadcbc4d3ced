/*
 * Register takes a location id; GetSkuIds returns the SKU ids for it.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ILocInvRelatedData
    {
        void Register(string locId);

        List<string> GetSkuIds();

    }
}
