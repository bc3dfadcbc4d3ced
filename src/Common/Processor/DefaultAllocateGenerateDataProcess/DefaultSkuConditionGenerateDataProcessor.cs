/*
 * Prepares outbound pick rows for one SKU from stock matched by a query model. The constructor
 * takes the work context, the shared order-data cache and a repository. Init records the SKU, the
 * stock conditions and an optional quantity, and GetProcessData hands the work to CalcAllocateQty.
 * CheckHasDetails rejects an empty list of order lines with a business error.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.Cache;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Filter;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Filter.Infrastructure;
using Quantum.FrameWorkCore.EFEx;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;

namespace SCM.WMS7.Service.Common.Processor.DefaultAllocateGenerateDataProcess
{
    /// <summary>
    /// 生成出库分配明细数据
    /// </summary>
    public partial class DefaultSkuConditionGenerateDataProcessor : IGenerateShippingAllocateDetailProcess
    {
        /// <summary>
        /// 工作单元
        /// </summary>
        IWmsWorkContext unity;
        /// <summary>
        /// 订单明细相关缓存数据
        /// </summary>
        CacheShippingOrderRelatedData relatedData;

        CrudRepositoryBase repo;
        /// <summary>
        /// 库存查询条件
        /// </summary>
        QueryModel invConditions;
        /// <summary>
        /// 物料编码
        /// </summary>
        string skuId;
        /// <summary>
        /// 分配数量
        /// </summary>
        decimal? allocateQty;

        /// <summary>
        /// The three dependencies are kept exactly as passed; the per-SKU values are set separately
        /// by Init.
        /// </summary>
        public DefaultSkuConditionGenerateDataProcessor(IWmsWorkContext unity, CacheShippingOrderRelatedData relatedData, CrudRepositoryBase repo)
        {
            this.unity = unity;
            this.relatedData = relatedData;
            this.repo = repo;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="skuId"></param>
        /// <param name="allocateQty"></param>
        /// <param name="invConditions"></param>
        public void Init(string shippingOrderId, string skuId, QueryModel invConditions, decimal? allocateQty = null)
        {
            // A missing quantity stays null instead of becoming zero, so "no quantity given"
            // remains distinct from an explicit zero.
            this.skuId = skuId;
            this.allocateQty = allocateQty;
            this.invConditions = invConditions;

            // A null or empty order id skips Register, so the cache is not touched by this call;
            // for example, Init(null, "S1", conds) only sets the three fields.
            if (!string.IsNullOrEmpty(shippingOrderId))
            {
                relatedData.Register(shippingOrderId);
            }
        }

        /// <summary>
        /// 获取过滤后数据
        /// </summary>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> GetProcessData()
        {
            // Each call runs CalcAllocateQty again; this method adds no caching or filtering of
            // its own.
            return CalcAllocateQty();
        }

        /// <summary>
        /// 检查是否有满足条件的订单明细
        /// </summary>
        private void CheckHasDetails(List<shipping_order_detail> details)
        {
            // The list comes from the caller instead of from the cache; an empty list aborts with
            // a message built from two C.R strings formatted into "{0}[{1}]", the second slot
            // being the SKU.
            if (details.Count == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]没有满足条件的订单明细"), Quantum.FrameWorkCore.WebUI.C.R("物料"), this.skuId));
            }
        }
    }
}
