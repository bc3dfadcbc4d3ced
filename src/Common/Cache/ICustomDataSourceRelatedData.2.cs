/*
 * Holds one custom data source record keyed by an order id. Register selects that order and
 * GetOrder returns it. Fill loads many order ids at once; by its parameter comment, a non-empty
 * orders list is used instead of querying the database again.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Extend;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.InvalidStatus;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICustomDataSourceRelatedData
    {
        //orderId
        string OrderId { get; }

        /// <summary>
        /// 注册单据
        /// </summary>
        void Register(string orderId);

        /// <summary>
        /// 填充订单
        /// </summary>
        /// <param name="orderIds">自定义表单的集合</param>
        /// <param name="orders">若有自定义表单，且不为空则不重复查询数据库</param>
        void Fill(List<string> orderIds, List<custom_data_source> orders = null);

        /// <summary>
        /// 获取订单
        /// </summary>
        custom_data_source GetOrder();
    }
}
