/*
 * Declares cached data for one inv_otransfer order. It is registered by id with an optional detail
 * filter, and GetDetails takes no filter parameter.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheInvOtranferRelatedData
    {
        string OrderId { get; }

        void Register(string orderId, Expression<System.Func<inv_otransfer_detail, bool>> detailsFilter = null);

        inv_otransfer GetOrder();

        List<inv_otransfer_detail> GetDetails();
    }
}
