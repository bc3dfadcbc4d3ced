/*
 * Caches one SKU outbound analysis. Register binds an order id, and callers then read the header,
 * its detail rows and its step statuses, either all at once or one by step number.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Extend;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ISkuOutboundAnalysisRelatedData
    {
        //orderId
        string OrderId { get; }

        /// <summary>
        /// 注册单据
        /// </summary>
        void Register(string orderId);

        /// <summary>
        /// 获取单据
        /// </summary>
        sku_outbound_analysis GetOrder();

        /// <summary>
        /// 获取单据明细
        /// </summary>
        List<sku_outbound_analysis_detail> GetDetails();

        /// <summary>
        /// 获取执行步骤
        /// </summary>
        List<sku_outbound_analysis_status> GetStatus();

        /// <summary>
        /// Returns one status row chosen by step number rather than the full list.
        /// </summary>
        sku_outbound_analysis_status GetStatus(int step);
    }
}
