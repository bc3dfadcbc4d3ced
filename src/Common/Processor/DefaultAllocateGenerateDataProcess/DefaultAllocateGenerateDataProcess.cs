/*
 * Holds the inputs of an outbound allocation step for one SKU. Init records the SKU, the quantity
 * to allocate, an inventory list and an optional stock query filter, then registers the shipping
 * order with the shared order-data cache. InitFilterInv separately records a location and lot
 * attributes. CheckHasDetails then reads the cached order lines and stops with a business error
 * when it finds none.
 */
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Filter;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Filter.Infrastructure;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;

namespace SCM.WMS7.Service.Common.Processor.DefaultAllocateGenerateDataProcess
{
    /// <summary>
    /// 生成出库分配明细数据
    /// </summary>
    public partial class DefaultAllocateGenerateDataProcess : IGenerateShippingAllocateDetailProcess
    {
        /// <summary>
        /// 工作单元
        /// </summary>
        protected IWmsWorkContext unity;
        /// <summary>
        /// 用于订单相关数据
        /// </summary>


        protected CacheShippingOrderRelatedData relatedData;
        /// <summary>
        /// 物料编码
        /// </summary>
        protected string skuId;
        /// <summary>
        /// 查询库存条件
        /// </summary>
        protected Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel filter;
        /// <summary>
        /// 指定分配数量
        /// </summary>
        protected decimal allocateQty;
        /// <summary>
        /// 当前操作的库位，如果提供则优先处理该参数
        /// </summary>
        protected List<vinventory> invs;

        protected string loc;

        protected LotAttributeEditDTO lot;

        protected CrudRepositoryBase aitp;


        /// <summary>
        /// 初始化物料
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="skuId"></param>
        /// <param name="allocateQty"></param>
        /// <param name="invList"></param>
        /// <param name="filter"></param>
        public void Init(string shippingOrderId, string skuId, decimal allocateQty, List<vinventory> invList, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel filter = null)
        {
            // Init overwrites each of these four fields on every call, so a reused instance keeps
            // no SKU, quantity, inventory or filter from an earlier call; filter becomes null when
            // the argument is omitted.
            this.skuId = skuId;
            this.filter = filter;
            this.allocateQty = allocateQty;
            this.invs = invList;
            // Register runs after the fields are set and gets the order id unchecked, whereas
            // DefaultSkuConditionGenerateDataProcessor skips Register for a null or empty id.
            relatedData.Register(shippingOrderId);
        }
        public void InitFilterInv(string loc, LotAttributeEditDTO lot)
        {
            // These two are set apart from Init, so loc and lot keep whatever InitFilterInv last
            // set (null if it was never called) even after Init runs again.
            this.loc = loc;
            this.lot = lot;
        }

        /// <summary>
        /// 检查是否有满足条件的订单明细
        /// </summary>
        protected void CheckHasDetails()
        {
            var details = relatedData.GetDetails();
            // An empty line list leaves nothing to allocate against, so the method throws instead
            // of returning; the message text goes through C.R before the SKU is formatted into its
            // {0} slot.
            if (details.Count == 0)
            {
                //如果明细为0，判定不能生成任务，直接提示
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("该物料[{0}]没有满足条件的订单明细"), this.skuId));
            }
        }
    }
}
