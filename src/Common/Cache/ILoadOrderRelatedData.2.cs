/*
 * Caches one load order. After Register binds an order id, callers read the header, the details,
 * one step status by number, the status values of the details and the highest detail line id.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ILoadOrderRelatedData
    {
        //orderId
        string OrderId { get; }

        //订单最大行ID
        decimal MaxDetailLineId { get; }

        /// <summary>
        /// 注册单据
        /// </summary>
        void Register(string orderId);

        /// <summary>
        /// 获取单据
        /// </summary>
        load_order GetOrder();

        /// <summary>
        /// 获取单据明细
        /// </summary>
        List<load_order_detail> GetDetails();

        /// <summary>
        /// 获取执行步骤
        /// </summary>
        load_status GetStatus(int step);

        /// <summary>
        /// 获取明细的状态
        /// </summary>
        List<string> GetDetailStatus();

        /// <summary>
        /// Hands in an order and its details together; no status rows are among the parameters.
        /// </summary>
        void SetData(load_order order, List<load_order_detail> details);
    }
}
