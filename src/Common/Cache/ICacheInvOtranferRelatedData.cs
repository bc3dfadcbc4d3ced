/*
 * Same shape as the inventory move cache, for inv_otransfer: Register takes the order id and an
 * optional detail filter, and GetDetails takes no arguments.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheInvOtranferRelatedData
    {
        string OrderId { get; }

        void Register(string orderId, Expression<Func<inv_otransfer_detail, bool>> detailsFilter = null);

        inv_otransfer GetOrder();

        List<inv_otransfer_detail> GetDetails();
    }
}
