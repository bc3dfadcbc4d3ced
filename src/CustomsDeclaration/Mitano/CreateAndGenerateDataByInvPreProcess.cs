/*
 * Creates a shipping order for a quantity of one SKU taken from one specific inventory record, and
 * allocates that order against the same record. Init registers the owner and SKU in the ownerInfo
 * cache and stores the inventory key and quantity. Exceute then checks the quantity, the stock,
 * the SKU match and availability. CreateOrder builds a one-line order through the shipping
 * service. GetProcessData matches inventory for the first detail in relatedData. SendMessage runs
 * the service's completion action if one is set.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Repository.Expression;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Adjustment;
using SCM.WMS7.Service.Api.Logic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.ValidationProcessor;
using SCM.WMS7.Service.Common.RuleEngineService;
using SCM.WMS7.Service.Common.Store;
using SCM.WMS7.Service.Common.RuleEngineService.Adjust;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.PriorityRule;
using SCM.WMS7.Service.CrossDock;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service.CustomsDeclaration.Mitano
{
    /// <summary>
    /// 通过库存创建出库单预处理
    /// </summary>
    public class CreateAndGenerateDataByInvPreProcess : ICommandProcessor, IGenerateShippingAllocateDetailProcess
    {
        private CrudRepositoryBase repo;
        private CacheShippingOrderRelatedData relatedData;
        private CacheOwnerInfo ownerInfo;
        /// <summary>
        /// Auto-commit is switched off on this service instance as soon as this object is
        /// constructed.
        /// </summary>
        private ShippingOrderService shippingService;

        private DTO.Api.InvKey invKey;
        private decimal orderQty;
        private UDFSettingDTO orderUdf;

        private List<vinventory> invs;
        /// <summary>
        /// Loaded once from the stored inventory key, so it must not be read before Init.
        /// </summary>
        private List<vinventory> Invs
        {
            get
            {
                if (invs == null)
                {
                    invs = GetInvs();
                }
                return invs;
            }
        }
        /// <summary>
        /// Matches on lot, location, LPN and case together, so the list holds at most one record
        /// and is empty when none matches.
        /// </summary>
        private List<vinventory> GetInvs()
        {
            List<vinventory> invs = new List<vinventory>(1) { };
            vinventory dto = repo.Get<vinventory>(n => n.LOT == invKey.LOT && n.LOC == invKey.LOC && n.LPN_ID == invKey.LPN_ID && n.CASE_ID == invKey.CASE_ID, false);
            if (dto != null)
            {
                invs.Add(dto);
            }
            return invs;
        }

        private SCM.WMS7.Service.Common.Processor.AllocationProcessor allocationProcessor;
        public CreateAndGenerateDataByInvPreProcess(CrudRepositoryBase repo, CacheOwnerInfo ownerInfo,
            CacheShippingOrderRelatedData relatedData, ShippingOrderService shippingService,AllocationProcessor allocationProcessor)
        {
            this.allocationProcessor = allocationProcessor;
            this.repo = repo;
            this.ownerInfo = ownerInfo;

            this.relatedData = relatedData;
            this.shippingService = shippingService;
            shippingService.SetIsAutoCommit(false);
        }
        public void Init(string ownerId, string skuId, DTO.Api.InvKey invKey, decimal orderQty)
        {
            ownerInfo.RegisterSku(ownerId, skuId);
            this.invKey = invKey;
            this.orderQty = orderQty;
        }

        /// <summary>
        /// 设置出库单头表UDF属性
        /// </summary>
        /// <param name="orderUdf"></param>
        public void SetOrderUdf(UDFSettingDTO orderUdf)
        {
            this.orderUdf = orderUdf;
        }

        #region 框架方法
        /// <summary>
        /// 预处理校验
        /// </summary>
        public void Exceute()
        {
            // The order matters: CheckInventoryQty throws on an empty list, which keeps the
            // First() call in CheckInventorySkuMatch from failing.
            CheckOrderQty();
            CheckInventoryQty();
            CheckInventorySkuMatch();
            CheckInventoryQtyEnough();
        }

        /// <summary>
        /// 校验订单量
        /// </summary>
        private void CheckOrderQty()
        {
            if (orderQty <= 0)
            {
                throw new BusinessException(string.Format(C.R("订单量[{0}]必须大于0"), orderQty));
            }
        }

        /// <summary>
        /// 校验库存量
        /// </summary>
        private void CheckInventoryQty()
        {
            // Stock must exist and have a positive quantity. A record with INV_QTY 0 is rejected
            // here before availability is looked at.
            if (Invs.Count == 0 || Invs.Sum(n => n.INV_QTY) <= 0)
            {
                throw new BusinessException(string.Format(C.R("库存信息:批次[{0}],货位[{1}],LPN[{2}],箱号[{3}]库存量为0"), invKey.LOT, invKey.LOC, invKey.LPN_ID, invKey.CASE_ID));
            }
            // A null available quantity counts as 0.
            if (Invs.Sum(n => n.AVAILABLE_QTY ?? 0) <= 0)
            {
                throw new BusinessException(string.Format(C.R("库存信息:批次[{0}],货位[{1}],LPN[{2}],箱号[{3}]可用量为0"), invKey.LOT, invKey.LOC, invKey.LPN_ID, invKey.CASE_ID));
            }
        }

        /// <summary>
        /// 订单SKU必须跟库存SKU一致
        /// </summary>
        private void CheckInventorySkuMatch()
        {
            // Compares against the SKU registered in ownerInfo by Init.
            if (Invs.First().SKU_ID != ownerInfo.SkuId)
            {
                throw new BusinessException(string.Format(C.R("库存信息:批次[{0}],货位[{1}],LPN[{2}],箱号[{3}]货品[{4}]和当前货品不一致[{5}]"), invKey.LOT, invKey.LOC, invKey.LPN_ID, invKey.CASE_ID, Invs.First().SKU_ID, ownerInfo.SkuId));
            }
        }

        private void CheckInventoryQtyEnough()
        {
            // Available 5 against an order of 8 throws. Available 8 against an order of 8 passes.
            if (Invs.Sum(n => n.AVAILABLE_QTY ?? 0) < orderQty)
            {
                throw new BusinessException(string.Format(C.R("库存信息:批次[{0}],货位[{1}],LPN[{2}],箱号[{3}]可用量[{4}]小于订单量[{5}]"), invKey.LOT, invKey.LOC, invKey.LPN_ID, invKey.CASE_ID, Invs.Sum(n => n.AVAILABLE_QTY ?? 0), orderQty));
            }
        }

        /// <summary>
        /// 创建出库单
        /// </summary>
        public string CreateOrder()
        {
            // The header and the single detail line are built separately and joined before the
            // service call. The service's return value is passed straight back.
            ShippingOrderEditDTO header = GenerateOrderDTO();
            List<ShippingOrderDetailEditDTO> details = GenerateDetailDTOs();
            header.ShippingOrderDetailList = details;
            return shippingService.CreateOrder(header);
        }

        /// <summary>
        /// 创建出库单头
        /// </summary>
        private ShippingOrderEditDTO GenerateOrderDTO()
        {
            ShippingOrderEditDTO order = new ShippingOrderEditDTO()
            {
                OWNER_ID = ownerInfo.OwnerId,
                ORDER_TYPE_SC = "BTLY",
            };
            // UDF settings are applied only if SetOrderUdf was called with a non-null value.
            if (orderUdf != null)
            {
                order.Extend(orderUdf, "SO_");
            }
            return order;
        }

        /// <summary>
        /// 创建出库单明细
        /// </summary>
        private List<ShippingOrderDetailEditDTO> GenerateDetailDTOs()
        {
            // One line carrying the registered SKU and the full order quantity.
            return new List<ShippingOrderDetailEditDTO>()
            {
                new ShippingOrderDetailEditDTO()
                {
                    SKU_ID=ownerInfo.SkuId,
                    ORDER_QTY=orderQty,
                }
            };
        }
        #endregion

        public List<ShippingPickDetailQueryDTO> GetProcessData()
        {
            // First() throws if relatedData holds no details, so the cache must already contain
            // the order's details.
            var detail = relatedData.GetDetails().First();
            allocationProcessor.SetProcessData(detail, true, true, null, true);

            // A copy is passed by ref so MatchInventory cannot change the orderQty field.
            var qty=orderQty;
            // Allocation is offered only the record loaded by GetInvs.
            return this.allocationProcessor.MatchInventory(this.Invs, ref qty, null, null, true, null);

        }

        public void SendMessage()
        {
            // The completion action is optional. Nothing happens when it is null.
            if (shippingService.CompleteAction != null)
            {
                shippingService.CompleteAction();
            }
        }
    }
}
