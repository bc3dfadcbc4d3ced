/*
 * Inventory count cache: Register takes the order id, GetOrder returns the order, and GetDetails
 * takes an optional expression filter that defaults to null.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheInvCountRelatedData
    {
        string OrderId { get; }

        void Register(string orderId);

        inv_count GetOrder();

        List<inv_count_detail> GetDetails(Expression<Func<inv_count_detail, bool>> detailsFilter = null);
    }
}
