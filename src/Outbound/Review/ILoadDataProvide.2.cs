/*
 * Declares the data source for outbound review. Init or LoadOrder fixes the order, and the
 * provider then exposes pick details with their quantities, packing details and lines, and several
 * completion checks. It also validates or intercepts an order, flags a single packing detail,
 * builds a filter over packing details, and returns the order ids paired with a post-event code.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Outbound.Review
{
    /// <summary>
    /// 提供加载数据
    /// </summary>
    public interface ILoadDataProvide
    {
        void Init(OutReviewOrderIdInfo orderIdInfo);

        string ShippingPackingId { get; }
        /// <summary>
        /// 加载出库单
        /// </summary>
        bool LoadOrder(string orderId);

        //验证并拦截
        void ValidateAndInterceptOrder(bool isCanWeight);

        /// <summary>
        /// 获取出库单ID
        /// </summary>
        OutReviewOrderIdInfo GetOrderIdInfo();

        //装箱明细
        Dictionary<shipping_pick_detail, OrderQty> GetPickDetails(string skuId = null, QueryModel filter = null);

        /// <summary>
        /// 获取顺序排序复核订单
        /// </summary>
        List<shipping_packing_detail> GetPackingDetails();

        /// <summary>
        /// 获取复合明细行
        /// </summary>
        List<shipping_packing_detail_list> GetPackingDetailList();
        void FlagPackingDetail(shipping_packing_detail detail);
        /// <summary>
        /// Returns an expression tree, not a delegate, so callers can use it as a query predicate
        /// over shipping_packing_detail.
        /// </summary>
        Expression<Func<shipping_packing_detail, bool>> BuildPackingDetailFilter();
        //消息代码
        Tuple<OutReviewOrderIdInfo, StandardPostEventCode> MessageCode();
        //按销售明细是否复核完成
        bool IsCompleted(decimal skuPickedQty, decimal skuReviewQty);

        /// <summary>
        /// 是否存在复核未完成的
        /// </summary>
        bool IsReviewedCompleted();

        //出库单封箱数量是否全部完成
        bool IsDeatailAllSealPackingCompleted();
        //识别单据类型
        void IdentifyOrder(string skuId);
    }
}
