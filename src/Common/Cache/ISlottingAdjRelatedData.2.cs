/*
 * Caches slotting adjustment orders. Register binds one order id with an optional detail filter.
 * GetOrder, GetDetails, GetDetail (by guid or by line id) and GetAllProcess then read that order's
 * data. Fill loads many orders at once and accepts orders, details and statuses the caller already
 * holds, plus a detail filter. SetData hands in one order's header, details and statuses directly,
 * and each of those arguments is optional.
 */
using System.Collections.Generic;
using System;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ISlottingAdjRelatedData
    {
        string OrderId { get; }

        /// <summary>
        /// 注册单据
        /// </summary>
        void Register(string orderId, Expression<Func<slotting_adj_detail, bool>> detailsFilter = null);

        /// <summary>
        /// 获取单据
        /// </summary>
        slotting_adj GetOrder();

        /// <summary>
        /// 获取单据明细
        /// </summary>
        List<slotting_adj_detail> GetDetails();

        /// <summary>
        /// 获取单个明细
        /// </summary>
        slotting_adj_detail GetDetail(string guid);

        /// <summary>
        /// 获取单个明细
        /// </summary>
        slotting_adj_detail GetDetail(decimal lineId);

        /// <summary>
        /// 获取全部执行状态
        /// </summary>
        List<slotting_adj_status> GetAllProcess();

        /// <summary>
        /// 填充订单资料
        /// filter为明细的过滤条件
        /// </summary>
        void Fill(List<string> orderIds, List<slotting_adj> orders = null, List<slotting_adj_detail> details = null, List<slotting_adj_status> process = null, Expression<Func<slotting_adj_detail, bool>> detailFilter = null);

        /// <summary>
        /// 设置数据
        /// </summary>
        void SetData(slotting_adj order = null, List<slotting_adj_detail> orderDetails = null, List<slotting_adj_status> orderProcessStatus = null);
    }
}
