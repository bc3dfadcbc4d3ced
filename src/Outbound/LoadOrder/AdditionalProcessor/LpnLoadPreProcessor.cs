/*
 * Checks one pallet (LPN) of stock against the single new shipping order that references it, for a
 * load order, and then hands picked lines to the pick-detail builder. Init registers the load
 * order and records the pallet id. Exceute then runs a fixed chain of checks and preparation: load
 * mode, pallet id given, exactly one matching order, preload of that order, its packs and its
 * lots, stock present and unreserved, one location, one owner matching the order, every pallet SKU
 * on the order, and equal quantities per SKU. The pallet stock and order ids are queried lazily
 * once and shared by all these steps.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Outbound.Allocate;
using SCM.WMS7.Service.Outbound.LoadOrder.DetailBuilder;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Outbound.LoadOrder.AdditionalProcessor
{
    /// <summary>
    /// 小车装车特殊处理
    /// </summary>
    public partial class LpnLoadPreProcessor : ICommandProcessor<load_order>
    {
        IWmsWorkContext workContext;
        private CrudRepositoryBase repo;

        /// <summary>
        /// Holds the shipping order matched to the pallet; it is only registered in PreLoad, so
        /// steps that read its order or details must run after PreLoad.
        /// </summary>
        private CacheShippingOrderRelatedData orderRelatedData;
        private readonly CacheLotData lotData;
        private readonly ISkuPackService skuPackService;
        /// <summary>
        /// Holds the load order registered in Init; Exceute reads its LOAD_MODE and skips all work
        /// when it has no order.
        /// </summary>
        private ILoadOrderRelatedData relatedData;
        private IAllocateDataProcessorByInv allocateDataProcessor;
        private IGenerateSpdBuilder generateSpdBuilder;
        private IShippingPickDetailBuilderProvide detailBuilderProvide;

        public LpnLoadPreProcessor(CrudRepositoryBase repo,
            CacheShippingOrderRelatedData orderRelatedData,
            IAllocateDataProcessorByInv allocateDataProcessor,
            IGenerateSpdBuilder generateSpdBuilder,
            ISkuPackService skuPackService, CacheLotData lotData, IWmsWorkContext workContext, IShippingPickDetailBuilderProvide detailBuilderProvide, ILoadOrderRelatedData relatedData)
        {
            this.repo = repo;
            this.orderRelatedData = orderRelatedData;
            this.relatedData = relatedData;
            this.allocateDataProcessor = allocateDataProcessor;
            this.generateSpdBuilder = generateSpdBuilder;
            this.skuPackService = skuPackService;
            this.lotData = lotData;
            this.workContext = workContext;
            this.detailBuilderProvide = detailBuilderProvide;
        }

        private string lpnId;
        /// <summary>
        /// Must be called before Exceute, because the lazy properties below query with whatever
        /// lpnId is set when they are first read.
        /// </summary>
        public void Init(string loadId, string lpnId)
        {
            //初始化relatedData时额外处理
            this.relatedData.Register(loadId);

            this.lpnId = lpnId;
        }

        private List<vinventory> lpnInvs;
        /// <summary>
        /// Queried once on first read and then reused by every check and by the allocation, so all
        /// steps see the same rows and the same objects.
        /// </summary>
        private List<vinventory> LpnInvs
        {
            get
            {
                if (lpnInvs == null)
                {
                    lpnInvs = GetLpnInvs(lpnId);
                }
                return lpnInvs;
            }
        }
        private List<string> orderIds;
        private List<string> OrderIds
        {
            get
            {
                if (orderIds == null)
                {
                    orderIds = GetLpnOrderIds(lpnId);
                }
                return orderIds;
            }
        }

        /// <summary>
        /// The stock on the pallet; a blank lpnId gives an empty list rather than a query (as GetLpnOrderIds).
        /// </summary>
        private List<vinventory> GetLpnInvs(string lpnId)
        {
            if (string.IsNullOrEmpty(lpnId.GetRealString()))
            {
                return new List<vinventory>();
            }
            return repo.GetQueryableByQuery<vinventory>(n => n.LPN_ID == lpnId && n.INV_QTY > 0, false).ToList();
        }

        /// <summary>
        /// Allocates and picks the pallet's stock to the order lines in one step (GetProcessData gives the allocation)
        /// and returns the picked lines; how the pick rows are created and confirmed here is shown nowhere in the tree.
        /// </summary>
        private List<shipping_pick_detail> OneKeyPicked()
        {
            throw new System.NotSupportedException("LpnLoadPreProcessor.OneKeyPicked is not in this tree.");
        }

        /// <summary>
        /// Only lines still in New status count, and several lines of one order on the pallet
        /// collapse to one id through Distinct.
        /// </summary>
        private List<string> GetLpnOrderIds(string lpnId)
        {
            if (string.IsNullOrEmpty(lpnId.GetRealString()))
            {
                return new List<string>();
            }

            return repo.GetQueryableByQuery<shipping_order_detail>(n => n.ORDER_STATUS_SC == OrderStatus.New && n.LPN_ID == lpnId, false).Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
        }

        public void Exceute(load_order data)
        {
            // With no registered load order, every check and the pick step are skipped and nothing
            // is handed to the builder.
            if (relatedData.GetOrder() == null)
            {
                return;
            }

            CheckLoadOrderMode();
            // Runs before CheckOrderUnique so a blank pallet id is reported as missing rather than
            // as matching no order.
            CheckLpnRequired();
            // Must precede PreLoad, which takes OrderIds.First() and needs exactly one id.
            CheckOrderUnique();
            PreLoad();
            // Must precede CheckOwnerMatch, which reads LpnInvs.First().
            CheckLpnInvEmpty();
            CheckLpnInvUsed();
            CheckLpnInvUniqueLoc();
            CheckOwnerMatch();
            // Must precede CheckQtyMatch, whose dictionary lookup by pallet SKU relies on every
            // pallet SKU having an order line.
            CheckSkuMatch();
            CheckQtyMatch();

            //设置data
            var processData = OneKeyPicked();
            detailBuilderProvide.SetProcessData(processData);
        }

        /// <summary>
        /// 检查装车模式
        /// </summary>
        private void CheckLoadOrderMode()
        {
            if (relatedData.GetOrder().LOAD_MODE != LoadOrderMode.ShippingPick)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}只能是拣货明细"), C.R("LOAD_ID"), relatedData.OrderId, C.R("LOAD_MODE")));
            }
        }

        /// <summary>
        /// 预加载初始化
        /// </summary>
        private void PreLoad()
        {
            // Order lines are loaded with a filter on this pallet's LPN_ID, so GetDetails later
            // returns only the lines tied to this pallet.
            List<shipping_order_detail> details = new List<shipping_order_detail>();
            string orderId = OrderIds.First();
            orderRelatedData.Fill(new List<string>() { orderId }, null,
                null, null, details, null, null, null, null, null, null, null,
                n => n.LPN_ID == lpnId);
            orderRelatedData.Register(orderId);

            // Pack ids are read from the same list handed to Fill, so packs are registered for
            // exactly the loaded lines.
            skuPackService.Register(details.Select(n => n.PACK_ID).Distinct().ToList());
            lotData.IncludeInvLot();
            lotData.InitNew(LpnInvs.Select(n => n.LOT).Distinct().ToList());
        }

        private void CheckLpnRequired()
        {
            if (string.IsNullOrEmpty(lpnId.GetRealString()))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("LPN_ID")));
            }
        }

        #region 完成拣货逻辑
        private void CheckOrderUnique()
        {
            if (OrderIds.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]未匹配到{2}"), C.R("LPN_ID"), lpnId, C.R("shipping_order"), C.R("出库订单")));
            }
            if (OrderIds.Count > 1)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]匹配到多个{2}[{3}]"), C.R("LPN_ID"), lpnId, C.R("出库订单"), OrderIds.Plain()));
            }
        }

        /// <summary>
        /// 系统中库存
        /// </summary>
        private void CheckLpnInvEmpty()
        {
            if (LpnInvs.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]库存为空"), C.R("LPN_ID"), lpnId));
            }
        }

        private void CheckLpnInvUsed()
        {
            // A row whose available quantity differs from its stock quantity is partly reserved by
            // other work; the pallet must be wholly free.
            if (LpnInvs.Any(n => n.AVAILABLE_QTY != n.INV_QTY))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]库存被占用"), C.R("LPN_ID"), lpnId));
            }
        }

        /// <summary>
        /// 检查系统中库存是否在系统中只存当着一个货位上
        /// </summary>
        private void CheckLpnInvUniqueLoc()
        {
            List<string> locIds = LpnInvs.Select(n => n.LOC).Distinct().ToList();
            if (locIds.Count > 1)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]库存对应多个{2}[{3}]"), C.R("LPN_ID"), lpnId, C.R("货位"), locIds.Plain()));
            }
        }

        private void CheckOwnerMatch()
        {
            if (LpnInvs.Select(n => n.OWNER_ID).Distinct().Count() > 1)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]库存对应多个{2}[{3}]"), C.R("LPN_ID"), lpnId, C.R("货主"), LpnInvs.Select(n => n.OWNER_ID).Distinct().Plain()));
            }
            if (LpnInvs.First().OWNER_ID != orderRelatedData.GetOrder().OWNER_ID)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]和{2}[{3}]{4}不一致"), C.R("LPN_ID"), lpnId, C.R("SHIPPING_ORDER_ID"), orderRelatedData.OrderId, C.R("货主")));
            }
        }

        private void CheckSkuMatch()
        {
            List<string> lpnSkuIds = LpnInvs.Select(n => n.SKU_ID).Distinct().ToList();
            // orderSkuIds is a subset of lpnSkuIds, so a smaller count means some pallet SKU has
            // no order line; order lines for SKUs not on the pallet are not checked here.
            List<string> orderSkuIds = orderRelatedData.GetDetails().Where(n => lpnSkuIds.Contains(n.SKU_ID)).Select(n => n.SKU_ID).Distinct().ToList();
            if (lpnSkuIds.Count > orderSkuIds.Count)
            {
                List<string> skuIds = lpnSkuIds.Except(orderSkuIds).ToList();
                throw new BusinessException(string.Format(C.R("{0}[{1}]库存{2}[{3}]在{4}[{5}]中不存在"), C.R("LPN_ID"), lpnId, C.R("SKU_ID"), skuIds.Plain(), C.R("SHIPPING_ORDER_ID"), orderRelatedData.OrderId));
            }
        }

        private void CheckQtyMatch()
        {
            List<string> lpnSkuIds = LpnInvs.Select(n => n.SKU_ID).Distinct().ToList();
            // Order quantities are summed per SKU over all its lines, limited to SKUs that are on
            // the pallet.
            Dictionary<string, decimal?> orderDetailQtys = orderRelatedData.GetDetails().Where(n => lpnSkuIds.Contains(n.SKU_ID)).GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.Sum(m => m.ORDER_QTY));
            foreach (var invgroup in LpnInvs.GroupBy(n => n.SKU_ID))
            {
                string skuId = invgroup.Key;
                var invQty = invgroup.Sum(n => n.INV_QTY);
                // Example: SKU A on two rows of 5 and 3 gives 8; order lines of 6 and 2 for A also
                // give 8 and pass, while a single line of 7 fails.
                if (invQty != orderDetailQtys[skuId])
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]{4}[{5}]和{6}[{7}]{8}[{9}]不一致"), C.R("LPN_ID"), lpnId, C.R("SKU_ID"), skuId, C.R("INV_QTY"), invQty, C.R("SHIPPING_ORDER_ID"), orderRelatedData.OrderId, C.R("ORDER_QTY"), orderDetailQtys[skuId]));
                }
            }
        }

        /// <summary>
        /// Allocates each order line for a pallet SKU against only that SKU's pallet rows and turns
        /// the allocations into pick-detail query rows, one line at a time.
        /// </summary>
        private List<ShippingPickDetailQueryDTO> GetProcessData()
        {
            List<ShippingPickDetailQueryDTO> processData = new List<ShippingPickDetailQueryDTO>();
            var skuIds = LpnInvs.Select(n => n.SKU_ID).Distinct().ToList();
            var invBySku = LpnInvs.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
            foreach (var detail in orderRelatedData.GetDetails().Where(n => skuIds.Contains(n.SKU_ID)).ToList())
            {
                // The lists hold the same objects as LpnInvs, so reductions made after one line
                // are visible when a later line of the same SKU is allocated.
                allocateDataProcessor.SetInventory(invBySku[detail.SKU_ID]);
                var allocates = allocateDataProcessor.Allocate(detail, null);

                processData.AddRange(generateSpdBuilder.Generate(detail, allocates));

                // Reduces the rows just allocated before the next order line runs, so two lines of
                // one SKU are not both given the same quantity.
                ReduceInvAvailableQty(allocates);
            }
            return processData;
        }

        private void ReduceInvAvailableQty(List<SCM.WMS7.Service.Setting.AllocateRule.AllocateInvData> allocateDatas)
        {
            foreach (var allocate in allocateDatas)
            {
                var inv = allocate.Inv;
                // Example: a row with 10 available and 6 allocated is left with 4 for the next
                // line; the change is in memory only, on the cached rows.
                inv.AVAILABLE_QTY = inv.AVAILABLE_QTY - allocate.AllocatedQty;
            }
        }
        #endregion
    }
}
