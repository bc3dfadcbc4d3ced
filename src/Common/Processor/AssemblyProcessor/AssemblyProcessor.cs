/*
 * Carries out the assembly step of an assembly order: component quantities picked for BOM lines
 * are consumed and the assembled product is put into stock. A caller first hands in the submitted
 * work lines through SetProcessData, which groups their picks by BOM line. DoProcess then creates
 * one assembled detail per work line and moves each pick's quantity from picked to assembled, with
 * an outbound transaction and inventory reduction. It then updates the BOM line totals and finally
 * gives each new detail a lot, an inbound transaction and an inventory increase. IsStepInCompleted
 * compares the total assembled quantity with the order quantity.
 */
namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common.Cache;

    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.WebUI;

    public partial class AssemblyProcessor : AssemblyExecuteFlowAbstratorProcessor, IAssembleDataProvide
    {
        public AssemblyProcessor(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
            this.lotData = unity.Resolve<CacheLotData>();
            this.ownerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        private CacheLotData lotData;
        private CacheOwnerInfo ownerInfo;
        /// <summary>
        /// Assembled details created in the current run; Reset clears them and IsStepInCompleted
        /// sums them.
        /// </summary>
        private List<assembly_detail> data;
        /// <summary>
        /// Work lines from SetProcessData; Reset clears neither this nor processData, so
        /// SetProcessData must be called before Process, whose Init runs Reset.
        /// </summary>
        private List<AssemblyDetailList> detailLists;
        /// <summary>
        /// Highest detail LINE_ID, fetched from relatedData on first use and then advanced locally
        /// as lines are generated; Reset nulls it so each run fetches it again.
        /// </summary>
        private decimal? maxDetailLineId;
        /// <summary>
        /// Maps each BOM line to the picks consumed for it and the quantity taken from each pick.
        /// </summary>
        private Dictionary<assembly_bom_detail, Dictionary<assembly_pick_detail, decimal>> processData;

        private decimal MaxDetailLineId
        {
            get
            {
                if (!this.maxDetailLineId.HasValue)
                {
                    this.maxDetailLineId = this.relatedData.GetMaxDetailLineId();
                }

                return this.maxDetailLineId.Value;
            }

            set
            {
                this.maxDetailLineId = value;
            }
        }

        private Dictionary<assembly_bom_detail, Dictionary<assembly_pick_detail, decimal>> ProcessData
        {
            get
            {
                if (this.processData == null)
                {
                    this.processData = new Dictionary<assembly_bom_detail, Dictionary<assembly_pick_detail, decimal>>();
                }

                return this.processData;
            }
        }

        /// <summary>
        /// Here the BOM lines are exactly the keys of ProcessData, not all lines of the order.
        /// </summary>
        protected override List<assembly_bom_detail> ProcessBomDetails
        {
            get
            {
                return this.ProcessData.Keys.ToList();
            }
        }

        protected override void Reset()
        {
            base.Reset();
            this.data = null;
            this.maxDetailLineId = null;
        }

        public override int Step
        {
            get
            {
                return AssemblyOrderStep.Assemlby;
            }
        }

        protected override void DoProcess()
        {
            // The order status must be Picked, PartPicked or PartAssemlby; see CheckStatus.
            this.CheckStatus();
            // Generates and queues the assembled details first; CheckHasDetailData and the receive
            // loop below both use this list.
            this.data = this.CreateProcessDetails();
            this.CheckHasProcessData();
            this.CheckHasDetailData();
            // Consumption side: for each BOM line its picks are updated and shipped out of
            // inventory, then the line totals move by the summed quantity.
            foreach (KeyValuePair<assembly_bom_detail, Dictionary<assembly_pick_detail, decimal>> pickDetails in this.ProcessData)
            {
                this.Shipped(pickDetails.Key, pickDetails.Value);
                this.UpdateBomDetail(pickDetails.Key, pickDetails.Value);
            }

            // Receive side, after all consumption: each new detail gets its lot, transaction and
            // inventory increase.
            foreach (assembly_detail detail in this.data)
            {
                this.Received(detail);
            }
        }

        /// <summary>
        /// One assembled detail per work line; the first enumerated pick of a line only supplies
        /// the fallback location, and a work line with no picks makes First throw.
        /// </summary>
        private List<assembly_detail> CreateProcessDetails()
        {
            this.CheckHasDetailInfoData();
            List<assembly_detail> details = new List<assembly_detail>();
            foreach (AssemblyDetailList list in this.detailLists)
            {
                details.Add(this.GenerateAssemblyDetail(list.Picks.Keys.First(), list.Detail));
            }

            // Queued as one batch; LOT and KEY_LOT are filled later by GenreateLot on these same
            // objects.
            this.unitOfWork.Insert(details);

            return details;
        }

        /// <summary>
        /// The assembled line of a submitted detail: the order's product (owner, SKU, pack) with the detail's lot attributes and quantity,
        /// at the detail's location/pallet/case, else where its first component pick was brought (TO_LOC), numbered after the last line.
        /// </summary>
        private assembly_detail GenerateAssemblyDetail(assembly_pick_detail pick, AssemblyDetailInList detailInfo)
        {
            // Starts from the submitted lot data when present; the assignments below come after
            // it, so they take precedence.
            var detail = detailInfo.Lot == null ? new assembly_detail() : CommonMethod.MapData(detailInfo.Lot, new assembly_detail());
            detail.ASSEMBLY_ID = this.Order.ASSEMBLY_ID;
            detail.WH_ID = this.Order.WH_ID;
            detail.OWNER_ID = this.Order.OWNER_ID;
            detail.SKU_OWNER_ID = this.Order.SKU_OWNER_ID;
            detail.SKU_ID = this.Order.SKU_ID;
            detail.SKU_NAME = this.Order.SKU_NAME;
            detail.PACK_ID = this.GetPackId(detailInfo);
            // With no Inv given, LPN_ID and CASE_ID stay null.
            detail.LOC = detailInfo.Inv?.LOC ?? pick.TO_LOC;
            detail.LPN_ID = detailInfo.Inv?.LPN_ID;
            detail.CASE_ID = detailInfo.Inv?.CASE_ID;
            detail.ASSEMBLY_QTY = detailInfo.AssembledQty;
            this.MaxDetailLineId = this.MaxDetailLineId + 1;
            detail.LINE_ID = this.MaxDetailLineId;
            detail.AutoFillModelData(this.unity, true, true);
            return detail;
        }

        /// <summary>
        /// Uses the submitted pack key if present, else the pack of the order's SKU from the owner
        /// cache, or null if that SKU is not found.
        /// </summary>
        private string GetPackId(AssemblyDetailInList detailInfo)
        {
            if (detailInfo.PackDetailKey != null)
            {
                return detailInfo.PackDetailKey.PACK_ID;
            }
            else
            {
                return this.ownerInfo.GetSku(this.Order.SKU_OWNER_ID, this.Order.SKU_ID, false)?.PACK_ID;
            }
        }

        /// <summary>
        /// Per pick, in this order: quantity and status update, outbound transaction, then
        /// inventory reduction, all with the same quantity.
        /// </summary>
        private void Shipped(assembly_bom_detail detail, Dictionary<assembly_pick_detail, decimal> picks)
        {
            foreach (KeyValuePair<assembly_pick_detail, decimal> pick in picks)
            {
                this.UpdatePick(detail, pick.Key, pick.Value);
                this.SaveBomDetailInvTrans(pick.Key, pick.Value);
                this.ReduceBomDetailInventory(pick.Key, pick.Value);
            }
        }

        private assembly_pick_detail UpdatePick(assembly_bom_detail detail, assembly_pick_detail pick, decimal assembledQTY)
        {
            this.CheckHasPickedQty(detail, pick);
            // Example: PICKED_QTY 5, ASSEMBLED_QTY 0 and a quantity of 3 give 3 assembled and 2
            // picked, so PartAssemlby; a quantity of 5 leaves 0 picked and sets Assemlby.
            pick.ASSEMBLED_QTY = pick.ASSEMBLED_QTY + assembledQTY;
            pick.PICKED_QTY = pick.PICKED_QTY - assembledQTY;
            pick.ASSEMBLY_STATUS = pick.PICKED_QTY.GetValueOrDefault() == 0 ? AssemblyOrderStatus.Assemlby.ToString()
                : AssemblyOrderStatus.PartAssemlby.ToString();
            this.FillService.AutoFillModelData(pick);

            return pick;
        }

        private void SaveBomDetailInvTrans(assembly_pick_detail pick, decimal qty)
        {
            // The pick's LOT is registered before GetLot is read, so the transaction is built with
            // this pick's lot data.
            this.lotData.Register(pick.LOT);
            // Consumption is recorded as AssemblySub; the receive side uses AssemblyAdd.
            this.unitOfWork.Insert(this.invTransRecord.GenerateAssemblyTrans(this.unity, this.oldUnitOfWork, pick, this.lotData.GetLot(), SourceTransType.AssemblySub, qty, this.Order));
        }

        private void ReduceBomDetailInventory(assembly_pick_detail pick, decimal qty)
        {
            // The pick is mapped to a shipping pick record so the inventory procedure applies the
            // consumption as a Shipping operation of qty, executed through unitOfWork.ExecuteSql.
            shipping_pick_detail shippingPick = WmsAutoMapper.Mapper.Map<assembly_pick_detail, shipping_pick_detail>(pick);
            this.invTransRecord.ExecuteSpInventory(
                this.oldUnitOfWork,
                shippingPick,
                "shipping_pick_detail",
                "N",
                InvOperationType.Shipping,
                qty,
                null,
                false,
                this.unitOfWork.ExecuteSql);
        }

        private void UpdateBomDetail(assembly_bom_detail detail, Dictionary<assembly_pick_detail, decimal> picks)
        {
            // Example: picks of 2 and 1 move 3 from PICKED_QTY to ASSEMBLED_QTY on the BOM line.
            decimal sum = picks.Sum(n => n.Value);
            detail.PICKED_QTY = detail.PICKED_QTY - sum;
            detail.ASSEMBLED_QTY = detail.ASSEMBLED_QTY + sum;
        }

        private void Received(assembly_detail detail)
        {
            // The lot is assigned first because the transaction and inventory calls take the
            // detail as it stands.
            this.GenreateLot(detail);
            this.SaveDetailInvTrans(detail);
            this.IncreaseDetailInventory(detail);
        }

        private void SaveDetailInvTrans(assembly_detail detail)
        {
            this.unitOfWork.Insert(this.invTransRecord.GenerateAssemblyAddInvTrans(this.unity, this.oldUnitOfWork, detail, SourceTransType.AssemblyAdd, 0, this.Order));
        }

        private void IncreaseDetailInventory(assembly_detail detail)
        {
            // The detail is mapped to a receipt history record and received as ReceiptReceiving
            // for its ASSEMBLY_QTY; Value throws if that quantity is null.
            receipt_detail_history history = WmsAutoMapper.Mapper.Map<assembly_detail, receipt_detail_history>(detail);
            this.invTransRecord.ExecuteSpInventory(
                this.oldUnitOfWork,
                history,
                "receipt_detail_history",
                "Y",
                InvOperationType.ReceiptReceiving,
                detail.ASSEMBLY_QTY.Value,
                null,
                false,
                this.unitOfWork.ExecuteSql);
        }

        /// <summary>
        /// Obtains a lot record through CommonMethod.GetOrGenerateLot with TransType.AO and copies
        /// its LOT and KEY_LOT onto the detail, which is already queued for insert.
        /// </summary>
        private void GenreateLot(assembly_detail detail)
        {
            lot_attribute lot = CommonMethod.GetOrGenerateLot(
                detail,
                TransType.AO,
                string.Empty,
                CommonMethod.GetWh(this.unity),
                this.unity,
                true,
                false);

            detail.LOT = lot.LOT;
            detail.KEY_LOT = lot.KEY_LOT;
        }

        /// <summary>
        /// Returns false once the assembled quantity reaches the order's ASSEMBLY_QTY, and true
        /// while it is short. This run's total is checked alone first, then with earlier details
        /// from relatedData added: order 10, 4 now and 6 before gives 10, so false. A null order
        /// quantity makes both comparisons false, so the result is true.
        /// </summary>
        protected override bool IsStepInCompleted()
        {
            decimal? assambledQty = this.data.Sum(n => n.ASSEMBLY_QTY);
            if (assambledQty >= this.Order.ASSEMBLY_QTY)
            {
                return false;
            }

            List<assembly_detail> details = this.relatedData.GetDetails();
            if (details.Count > 0)
            {
                decimal? beforeAssambledQty = details.Sum(n => n.ASSEMBLY_QTY);
                assambledQty = beforeAssambledQty + this.data.Sum(n => n.ASSEMBLY_QTY);
                if (assambledQty >= this.Order.ASSEMBLY_QTY)
                {
                    return false;
                }
            }

            return true;
        }

        protected override void UpdateOrderInfo()
        {
            this.SaveMessage();
        }

        private void SaveMessage()
        {
        }

        /// <summary>
        /// Any status other than Picked, PartPicked or PartAssemlby throws BusinessException.
        /// </summary>
        private void CheckStatus()
        {
            if (!new int[]
            {
                AssemblyOrderStatus.Picked,
                AssemblyOrderStatus.PartPicked,
                AssemblyOrderStatus.PartAssemlby
            }.Contains(this.Order.ASSEMBLY_STATUS))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]未执行拣货,不能进行组装"), C.R("ASSEMBLY_ID"), this.Order.ASSEMBLY_ID));
            }
        }

        /// <summary>
        /// Throws when SetProcessData produced no BOM lines, for example when no submitted pick's
        /// LINE_ID matched a BOM line.
        /// </summary>
        private void CheckHasProcessData()
        {
            if (!this.ProcessData.Any())
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有待分配的数据"), C.R("ASSEMBLY_ID"), this.Order.ASSEMBLY_ID));
            }
        }

        /// <summary>
        /// Throws when the submitted work line list is empty.
        /// </summary>
        private void CheckHasDetailInfoData()
        {
            if (!this.detailLists.Any())
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有待组件数据"), C.R("ASSEMBLY_ID"), this.Order.ASSEMBLY_ID));
            }
        }

        private void CheckHasDetailData()
        {
            if (!this.data.Any())
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有组装明细数据"), C.R("ASSEMBLY_ID"), this.Order.ASSEMBLY_ID));
            }
        }

        /// <summary>
        /// A pick at zero or below is refused before any of its quantities change.
        /// </summary>
        private void CheckHasPickedQty(assembly_bom_detail detail, assembly_pick_detail pick)
        {
            if (pick.PICKED_QTY <= 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]没有拣货量"), C.R("ASSEMBLY_ID"), this.Order.ASSEMBLY_ID, C.R("ASSEMBLY_PICK_ID"), pick.ASSEMBLY_PICK_ID));
            }
        }

        public void SetProcessData(List<AssemblyDetailList> data)
        {
            this.detailLists = data;
            Dictionary<decimal, Dictionary<assembly_pick_detail, decimal>> groups = data
                .SelectMany(n => n.Picks)
                .GroupBy(n => n.Key.LINE_ID.Value)
                .ToDictionary(t => t.Key, v => v.ToDictionary(a => a.Key, b => b.Value));
            List<decimal> lineIds = groups.Keys.ToList();
            List<assembly_bom_detail> bomDetails = this.relatedData.GetBomDetails(lineIds, false);
            // Line ids for which no BOM line is returned are left out of processData.
            this.processData = bomDetails.ToDictionary(n => n, n => groups[n.LINE_ID]);
        }
    }
}
