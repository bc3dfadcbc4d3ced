/*
 * Declares cached data for one inv_count order, registered by id. GetDetails takes an optional
 * expression filter that defaults to null.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheInvCountRelatedData
    {
        string OrderId { get; }

        void Register(string orderId);

        inv_count GetOrder();

        List<inv_count_detail> GetDetails(Expression<System.Func<inv_count_detail, bool>> detailsFilter = null);
    }
}
