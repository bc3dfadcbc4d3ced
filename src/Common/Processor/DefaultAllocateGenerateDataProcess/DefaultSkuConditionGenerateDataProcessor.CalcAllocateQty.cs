/*
 * Builds pick detail DTOs for one SKU from details already held in relatedData, drawing inventory
 * through a caller-supplied condition model. Init stores the SKU, the conditions and an optional
 * quantity, and registers the order only when an id is given. GetProcessData keeps the cached
 * details with a positive available quantity and throws if none remain. It then queries inventory
 * for the first detail's owner and SKU and passes everything to AllocationProcessor. This class
 * never loads details from the database itself, so relatedData must already hold them.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.DefaultAllocateGenerateDataProcess
{
    /// <summary>
    /// 默认库存生成数据
    /// </summary>
    public class DefaultSkuConditionGenerateDataProcessor : IGenerateShippingAllocateDetailProcess
    {
        /// <summary>
        /// 上下文
        /// </summary>
        private IWmsWorkContext unity;

        /// <summary>
        /// 物料id
        /// </summary>
        private string skuId;

        /// <summary>
        /// 过滤条件
        /// </summary>
        private QueryModel invConditions;

        /// <summary>
        /// 分配数量
        /// </summary>
        private decimal? allocateQty;

        /// <summary>
        /// relatedData supplies details through GetDetails(skuId), and repo is injected by the
        /// caller rather than resolved from unity.
        /// </summary>
        CacheShippingOrderRelatedData relatedData;
        CrudRepositoryBase repo;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="relatedData"></param>
        public DefaultSkuConditionGenerateDataProcessor(IWmsWorkContext unity, CacheShippingOrderRelatedData relatedData, CrudRepositoryBase repo)
        {
            this.unity = unity;
            this.relatedData = relatedData;
            this.repo = repo;
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="skuId"></param>
        /// <param name="invConditions"></param>
        /// <param name="allocateQty">默认数据取条件访问的库存可用数计算</param>
        public void Init(string shippingOrderId, string skuId, QueryModel invConditions, decimal? allocateQty = null)
        {
            this.skuId = skuId;
            this.allocateQty = allocateQty;
            this.invConditions = invConditions;

            // A null or empty order id skips registration, so the details come from whatever
            // relatedData already holds.
            if (!string.IsNullOrEmpty(shippingOrderId))
            {
                relatedData.Register(shippingOrderId, null);
            }
        }

        /// <summary>
        /// 拿到要生成数据
        /// </summary>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> GetProcessData()
        {
            return CalcAllocateQty();
        }

        /// <summary>
        /// 计算分配详情
        /// </summary>
        private List<ShippingPickDetailQueryDTO> CalcAllocateQty()
        {
            var dtos = new List<ShippingPickDetailQueryDTO>();
            var details = relatedData.GetDetails(this.skuId).Where(n => n.GetOrderAvailableQty() > 0).ToList();
            CheckHasDetails(details);

            // Inventory is fetched for the first detail's owner and SKU only.
            var invs = GetInvs(details.First());
            var generater = unity.Resolve<OrderProcessor.AllocationProcessor>();
            // With no allocateQty, the target is the sum of available quantities, so details with
            // 3 and 5 available give 8.
            return generater.GenerateShippingPickDetails(details, invs, allocateQty ?? details.Sum(n => n.GetOrderAvailableQty()), true);
        }

        /// <summary>
        /// 获取可用库存
        /// </summary>
        private List<vinventory> GetInvs(shipping_order_detail detail)
        {
            var query = repo.GetQueryableByQuery<vinventory>(n => n.OWNER_ID == detail.OWNER_ID && n.SKU_ID == detail.SKU_ID && n.AVAILABLE_QTY > 0);
            // invConditions is applied as a dynamic Where, and AsNoTracking keeps the EF Core
            // context from tracking the returned rows.
            return query.Where(invConditions).AsNoTracking().ToList();
        }

        /// <summary>
        /// 检查是否有详情数据
        /// </summary>
        private void CheckHasDetails(List<shipping_order_detail> details)
        {
            if (details.Count == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("{0}[{1}]没有满足条件的订单明细"), C.R("物料"), skuId));
            }
        }
    }
}
