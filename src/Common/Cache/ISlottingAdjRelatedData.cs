/*
 * Slotting adjustment cache. Fill loads many order ids at once with optional preloaded orders,
 * details and status rows and an optional detail filter, and Register then takes one order id. The
 * getters return that order, its details, one detail by guid or by line id, and all status rows.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ISlottingAdjRelatedData
    {
        string OrderId { get; }

        /// <summary>
        /// 设置指定的订单ID，注意，在Register之前要设置以及设置相关的值数据
        /// </summary>
        void Fill(List<string> orderIds, List<slotting_adj> orders = null, List<slotting_adj_detail> details = null, List<slotting_adj_status> process = null, Expression<Func<slotting_adj_detail, bool>> detailFilter = null);

        /// <summary>
        /// Each SetData argument is optional and defaults to null.
        /// </summary>
        void SetData(slotting_adj order = null, List<slotting_adj_detail> orderDetails = null, List<slotting_adj_status> orderProcessStatus = null);

        /// <summary>
        /// Register also takes an optional detail filter, as Fill does.
        /// </summary>
        void Register(string orderId, Expression<Func<slotting_adj_detail, bool>> detailsFilter = null);

        /// <summary>
        /// 获取订单
        /// </summary>
        /// <returns></returns>
        slotting_adj GetOrder();

        /// <summary>
        /// 返回详细数据
        /// </summary>
        /// <returns></returns>
        List<slotting_adj_detail> GetDetails();

        /// <summary>
        /// 返回详细数据
        /// </summary>
        /// <returns></returns>
        slotting_adj_detail GetDetail(string guid);

        /// <summary>
        /// Overload that finds a detail by decimal line id instead of by guid.
        /// </summary>
        slotting_adj_detail GetDetail(decimal lineId);

        List<slotting_adj_status> GetAllProcess();
    }
}
