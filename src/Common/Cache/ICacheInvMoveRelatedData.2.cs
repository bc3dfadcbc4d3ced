/*
 * Declares cached data for one inv_move order. Here the optional detail filter is given at
 * Register, so GetDetails itself takes no filter.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheInvMoveRelatedData
    {
        string OrderId { get; }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="orderId"></param>
        void Register(string orderId, Expression<System.Func<inv_move_detail, bool>> detailsFilter = null);

        inv_move GetOrder();

        List<inv_move_detail> GetDetails();
    }
}
