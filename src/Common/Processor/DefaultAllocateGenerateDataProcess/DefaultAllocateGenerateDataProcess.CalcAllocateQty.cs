/*
 * Gathers one shipping order's open detail lines for one SKU and hands them to
 * AllocationProcessor, together with available inventory and a target quantity, to build pick
 * detail DTOs. Init stores the SKU, the quantity, any preloaded inventory and an optional detail
 * filter, and registers the order in the shared relatedData cache. InitFilterInv can add a
 * location and lot attributes, which are used only when no inventory was supplied. GetProcessData
 * loads the details, stores them in relatedData, fetches inventory if needed, computes the DTOs
 * and registers their order line ids back into relatedData. Init must run first, because
 * GetProcessData reads relatedData.OrderId and skuId.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.DefaultAllocateGenerateDataProcess
{
    /// <summary>
    /// 默认生成数据
    /// </summary>
    public class DefaultAllocateGenerateDataProcess: IGenerateShippingAllocateDetailProcess
    {
        /// <summary>
        /// 上下文
        /// </summary>
        protected IWmsWorkContext unity;

        /// <summary>
        /// 物料id
        /// </summary>
        protected string skuId;

        /// <summary>
        /// 过滤条件
        /// </summary>
        protected QueryModel filter;

        /// <summary>
        /// 分配数量
        /// </summary>
        protected decimal allocateQty;

        /// <summary>
        /// 库存数据
        /// </summary>
        protected List<vinventory> invs;

        /// <summary>
        /// 过滤库存使用
        /// </summary>
        protected string loc;

        /// <summary>
        /// 过滤库存使用
        /// </summary>
        protected DTO.Query.LotAttributeEditDTO lot;

        /// <summary>
        /// Shared cache: Init registers the order here, GetProcessData stores the details and line
        /// ids here, and CheckHasDetails and CalcAllocateQty read the details back through
        /// GetDetails.
        /// </summary>
        protected CacheShippingOrderRelatedData relatedData;
        /// <summary>
        /// Resolved once in the constructor and used only by SetInvs to query inventory.
        /// </summary>
        protected CrudRepositoryBase aitp;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="relatedData"></param>
        public DefaultAllocateGenerateDataProcess(IWmsWorkContext unity, CacheShippingOrderRelatedData relatedData)
        {
            this.unity = unity;
            this.relatedData = relatedData;
            this.aitp = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="skuId"></param>
        /// <param name="invList"></param>
        /// <param name="filter"></param>
        public void Init(string shippingOrderId, string skuId, decimal allocateQty, List<vinventory> invList, QueryModel filter = null)
        {
            this.skuId = skuId;
            this.filter = filter;
            this.allocateQty = allocateQty;
            this.invs = invList;
            // This registration is what later supplies relatedData.OrderId to the detail query in
            // GetProcessData.
            relatedData.Register(shippingOrderId, null);
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="lot"></param>
        public void InitFilterInv(string loc, DTO.Query.LotAttributeEditDTO lot)
        {
            // These values only affect SetInvs, and only when Init received no inventory, so they
            // must be set before GetProcessData.
            this.loc = loc;
            this.lot = lot;
        }

        /// <summary>
        /// 填充可用库存
        /// </summary>
        /// <param name="details"></param>
        void SetInvs(List<shipping_order_detail> details)
        {
            //库有有数据直接不处理
            if (invs != null && invs.Any())
            {
                // Inventory supplied through Init is used as it is, and the loc and lot filters
                // are skipped.
                return;
            }

            // The owner comes from the first detail only, and First throws if the list is empty.
            var detail = details.First();
            // Matches on the exact location in loc and on a positive AVAILABLE_QTY, so empty stock
            // rows never reach allocation.
            var query = aitp.GetQueryableByQuery<vinventory>(p => p.SKU_ID == skuId
                         && p.OWNER_ID == detail.OWNER_ID && p.LOC == loc
                         && p.AVAILABLE_QTY > 0, true);

            if (lot != null)
            {
                // The lot attributes are turned into condition items and applied through a dynamic
                // QueryModel Where.
                var qm = new QueryModel();
                var conditions = CommonMethod.BuildConditionItemListByLotAttribute(lot);
                qm.Items.AddRange(conditions);
                query = query.Where(qm);
            }
            
            // The query runs here, and its result becomes the invs that CalcAllocateQty passes to
            // the generator.
            invs = query.ToList();

            invs.CheckExists();
        }

        /// <summary>
        /// 拿到要生成数据
        /// </summary>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> GetProcessData()
        {
            // Only details in these four statuses are open for allocation, and any other status is
            // left out of the query.
            int[] vaildStatus = new int[] { DTO.Enum.OrderStatus.New, DTO.Enum.OrderStatus.PartAllocated, DTO.Enum.OrderStatus.PartPicked, DTO.Enum.OrderStatus.PartShipped };
            var query = unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == relatedData.OrderId 
                             && n.SKU_ID == this.skuId && vaildStatus.Contains(n.ORDER_STATUS_SC));
            if (filter != null)
            {
                query = query.Where(filter);
            }

            var detail = query.ToList();

            // The loaded details go in as SetData's fourth argument, with the other three null, so
            // later steps read them through GetDetails.
            relatedData.SetData(null, null, null, detail);
            // Throws before any inventory query when no detail matched the SKU, the statuses and
            // the filter.
            CheckHasDetails();

            SetInvs(detail);

            var dtos = CalcAllocateQty();

            relatedData.RegisterLines(dtos.Select(n => n.ORDER_LINE_ID.GetValueOrDefault()).Distinct().ToArray());
            return dtos;
        }

        /// <summary>
        /// 计算分配详情
        /// </summary>
        protected virtual List<ShippingPickDetailQueryDTO> CalcAllocateQty()
        {
            // Virtual so a subclass can replace the calculation, which depends on GetProcessData
            // having already stored the details and filled invs.
            var dtos = new List<ShippingPickDetailQueryDTO>();
            CheckHasDetails();

            // Keeps only details whose GetDecReduce over order, allocated, picked and shipped
            // quantities is above zero.
            var details = relatedData.GetDetails().Where(n => CommonMethod.GetDecReduce(n.ORDER_QTY, n.ALLOCATED_QTY, n.PICKED_QTY, n.SHIPPED_QTY) > 0).ToList();
            var generator = unity.Resolve<OrderProcessor.AllocationProcessor>();

            // When no detail qualifies, an empty list is returned and the generator is never
            // called.
            if (details == null || !details.Any())
            {
                return new List<ShippingPickDetailQueryDTO>();
            }

            return generator.GenerateShippingPickDetails(details, invs, allocateQty);
        }

        /// <summary>
        /// 检查是否有详情数据
        /// </summary>
        protected void CheckHasDetails()
        {
            if (this.relatedData.GetDetails().Count == 0)
            {
                // The message text goes through C.R before the SKU id is formatted into it.
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("该物料[{0}]没有满足条件的订单明细"), skuId));
            }
        }
    }
}
