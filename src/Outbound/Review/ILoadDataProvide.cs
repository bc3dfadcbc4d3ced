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
    /// 加载出库复核数据提供类 统一 复核等通用出库复核功能 进行数据加载 和 初始化处理 如 说明 加载 拣货单  已复核的情况等
    /// </summary>
    public interface ILoadDataProvide
    {
        /// <summary>
        /// 初始化复核对应信息类
        /// </summary>
        /// <param name="orderIdInfo"></param>
        void Init(OutReviewOrderIdInfo orderIdInfo);

        /// <summary>
        /// 发运箱Id
        /// </summary>
        string ShippingPackingId { get; }

        /// <summary>
        /// 加载订单
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        bool LoadOrder(string orderId);

        /// <summary>
        /// isCanWeight is passed into the order check.
        /// </summary>
        void ValidateAndInterceptOrder(bool isCanWeight);

        /// <summary>
        /// minus_shipping_order_id 如果来自主订单，可能订单Id 修正为其中一个子订单ID
        /// </summary>
        /// <returns></returns>
        OutReviewOrderIdInfo GetOrderIdInfo();

        /// <summary>
        /// Both arguments are optional. When null, skuId and filter do not narrow the result.
        /// </summary>
        Dictionary<shipping_pick_detail, OrderQty> GetPickDetails(string skuId = null, QueryModel filter = null);

        List<shipping_packing_detail> GetPackingDetails();

        List<shipping_packing_detail_list> GetPackingDetailList();

        /// <summary>
        /// Marks one packing detail.
        /// </summary>
        void FlagPackingDetail(shipping_packing_detail detail);

        /// <summary>
        /// Builds an expression, so it can be combined into a query instead of being run in memory.
        /// </summary>
        Expression<Func<shipping_packing_detail, bool>> BuildPackingDetailFilter();

        //未复核完全
        //全扫没有更多商品需要复合 部分扫描 提示没有验证完成  弹框 + 语音
        //已复核完全，单据没有扫描从来的SKU 订单中这个sku已复合完全，是否更改  弹框 + 语音
        //单据存在未没有更多商品需要复合 部分扫描 等级 1 提示没有复核完成 全部扫描（不提示） 无需处理（用户自动进行确认了）
        // 语音播报 【扫描商品在订单中已复核完全 1 等级】 订单ID 商品ID 商品或规格

        Tuple<OutReviewOrderIdInfo, StandardPostEventCode> MessageCode();

        /// <summary>
        /// Compares the picked quantity with the reviewed quantity for one sku.
        /// </summary>
        bool IsCompleted(decimal skuPickedQty,decimal skuReviewQty);

        bool IsReviewedCompleted();

        bool IsDeatailAllSealPackingCompleted();

        #region 父订单相关  分解为 子订单标记 订单标记

        /// <summary>
        /// Works out which order the scanned sku belongs to.
        /// </summary>
        void IdentifyOrder(string skuId);

        #endregion
    }
}
