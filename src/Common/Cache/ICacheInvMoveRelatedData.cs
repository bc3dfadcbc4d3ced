/*
 * Inventory move cache that takes its optional detail filter in Register, not in GetDetails, which
 * has no parameters.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheInvMoveRelatedData
    {
        string OrderId { get; }
        void Register(string orderId, Expression<Func<inv_move_detail, bool>> detailsFilter = null);
        inv_move GetOrder();
        List<inv_move_detail> GetDetails();
    }
}
