/*
 * Runs the stock-up step of a VAS order. The caller passes the lines to stock up through
 * SetProcessData and, optionally, providers for assigned inventory and quantities through
 * SetProvides, then runs the inherited Process. For each line, DoProcess tunes the shared stock-up
 * processor factory, lets the created processor produce stock-up rows, inserts them and raises the
 * line's STOCKUP_QTY and status. UpdateOrderInfo then marks the whole order as stocked up or part
 * stocked up. GeneratePickDetail separately turns stock-up rows into pick rows from the stock at
 * their location.
 */
using AutoMapper;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Attributes;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extentions;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration.IService;
using SCM.Contract.ConvertValue;
using SCM.Contract.Cloud;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.Mobile;
using SCM.Contract.RoleManage;
using SCM.Contract.WebApi;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AssemblyOrder.Common;
using SCM.WMS7.Service.AssemblyOrder.Indent;
using SCM.WMS7.Service.AssemblyOrder.StockupAssembly;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Anylys;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Checker;
using SCM.WMS7.Service.Common.DataPrivileges;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Track;
using SCM.WMS7.Service.Cycle;
using SCM.WMS7.Service.Cycle.Checker;
using SCM.WMS7.Service.Cycle.Factory;
using SCM.WMS7.Service.Cycle.IService;
using SCM.WMS7.Service.Cycle.Progress;
using SCM.WMS7.Service.Cycle.Progress.Commiter;
using SCM.WMS7.Service.Cycle.Progress.Diff;
using SCM.WMS7.Service.Cycle.Progress.Diff.Update;
using SCM.WMS7.Service.Cycle.Repeater;
using SCM.WMS7.Service.Cycle.WarehouseTransfer;
using SCM.WMS7.Service.Cycle.Wave;
using SCM.WMS7.Service.DataPrivileges;
using SCM.WMS7.Service.DataPrivileges.Service;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inbound.Change;
using SCM.WMS7.Service.Inbound.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.IService;
using SCM.WMS7.Service.Inv.IService.IInventoryLog;
using SCM.WMS7.Service.Inv.IService.InvWithdraw;
using SCM.WMS7.Service.Inv.InvTranslate;
using SCM.WMS7.Service.MenuManage;
using SCM.WMS7.Service.MenuManage.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Checking;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.ProductionAssemblyOrder.Build;
using SCM.WMS7.Service.ProductionAssemblyOrder.IService;
using SCM.WMS7.Service.Production.Allocation;
using SCM.WMS7.Service.Production.Distribution;
using SCM.WMS7.Service.Production.Distribution.Process;
using SCM.WMS7.Service.ProductionDisassemblyOrder.Build;
using SCM.WMS7.Service.ProductionDisassemblyOrder.IService;
using SCM.WMS7.Service.Production.Service;
using SCM.WMS7.Service.Production.Stockup;
using SCM.WMS7.Service.Production.Stockup.Cache;
using SCM.WMS7.Service.Production.Stockup.Cache.CacheData;
using SCM.WMS7.Service.Production.Stockup.Cache.Change;
using SCM.WMS7.Service.Production.Stockup.Cache.Process;
using SCM.WMS7.Service.Production.Stockup.Service;
using SCM.WMS7.Service.Public.BaseService;
using SCM.WMS7.Service.Rma;
using SCM.WMS7.Service.Sys;
using SCM.WMS7.Service.Sys.PdfExport;
using SCM.WMS7.Service.Sys.Service;
using SCM.WMS7.Service.ToDo;
using SCM.WMS7.Service.VAS.IService;
using SCM.WMS7.Service.VAS.VasOrder.BuildProcess;
using SCM.WMS7.Service.VAS.VasOrder.IDataProvide;
using SCM.WMS7.Service.VAS.VasOrder.Processor;
using SCM.WMS7.Service.VAS.VasOrder.GenerateProcess;
using SCM.WMS7.Service.VAS.OrderStockupProcessor;
using SCM.WMS7.Service.WareHouseAreaAllocation;
using SCM.WMS7.Service.WareHouseAreaAllocation.Commiter;
using SCM.WMS7.Service.WareHouseAreaAllocation.Filter;
using SCM.WMS7.Service.WareHouseMgmt;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Autofac;
using Quantum.FrameWorkCore.Extention;
using SCM.WMS7.Service.Common.EFEx.NoSql;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    /// <summary>
    /// 流程：出库->备货
    /// </summary>
    public class StockupProcessor : VasOrderExecuteFlowAbstratorProcessor, IVasOrderStockupDataProvide
    {
        /// <summary>
        /// Lines to stock up; set only by SetProcessData and not cleared by the base Reset.
        /// </summary>
        private List<vas_order_detail> processData;

        /// <summary>
        /// One factory shared by all lines: per-line settings written in Stockup stay in force for
        /// the next line unless overwritten.
        /// </summary>
        private IVasOrderStockupProcessorFactory vasOrderStockupProcessorFactory;

        private IVasOrderStockupDataProvides provides;

        private VasOrderService vasOrderService;

        public StockupProcessor(IWmsWorkContext unity,
               IVasOrderStockupProcessorFactory vasOrderStockupProcessorFactory, VasOrderService vasOrderService)
            : base(unity)
        {
            this.vasOrderStockupProcessorFactory = vasOrderStockupProcessorFactory;
            this.vasOrderService = vasOrderService;
        }

        private List<vas_order_detail> ProcessData
        {
            get
            {
                // An empty list instead of null, so a missing SetProcessData ends in the "no data"
                // error rather than a null reference.
                if (processData == null)
                {
                    processData = new List<vas_order_detail>();
                }
                return processData;
            }
        }


        /// <summary>
        /// Replaces the base default of all order lines, so the completion check looks at exactly
        /// the lines handed in.
        /// </summary>
        protected override List<vas_order_detail> ProcessOrderDetails
        {
            get
            {
                return ProcessData;
            }
        }

        public override int Step
        {
            get
            {
                return VasOrderStep.Stockup;
            }
        }


        protected override void DoProcess()
        {
           
            // Throws when no lines were handed in.
            this.CheckHasProcessData();
            var stockups = new List<production_stockup_detail>();
            foreach (var detail in this.ProcessData)
            {
                // Rows for one line are inserted, then counted into that line's STOCKUP_QTY.
                var stockup = this.Stockup(detail);
                unitOfWork.Insert(stockup);
                this.UpdateDetail(detail, stockup);
                stockups.AddRange(stockup);
            }
        }

        /// <summary>
        /// The pick rows of stock-up lines: per line, what is still to pick (STOCKUP_QTY - PICKED_QTY) from the owner's stock
        /// of its SKU at its location, spread over the stock rows as the manual stock-up confirm spreads it
        /// (DefaultStockupManualGenerateShippingAllocateDetailProcess.ToSPD), in its pack, for its VAS line (built by the
        /// VAS allocation data builder).
        /// </summary>
        public List<SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO> GeneratePickDetail(List<production_stockup_detail> stockups)
        {
            var builder = unity.Resolve<SCM.WMS7.Service.Common.Processor.AssemblyProcessor.DataBuilder.IVasOrderAllocateDataBuilder>();
            var picks = new List<SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO>();
            foreach (var stockup in stockups)
            {
                // Looks up the VAS line by the stock-up row's ORDER_LINE_ID; rows without a line,
                // or with nothing left to pick, add no pick rows.
                var detail = relatedData.GetDetails(new List<int> { (int)stockup.ORDER_LINE_ID }).FirstOrDefault();
                var qty = stockup.STOCKUP_QTY - stockup.PICKED_QTY;
                if (detail == null || qty <= 0)
                {
                    continue;
                }
                var provide = unity.Resolve<SCM.WMS7.Service.Inv.AllocationInvProvide.IAllocationInvProvide>();
                // Stock is read for the SKU owner, or for the order owner when the row has no SKU
                // owner.
                provide.Init(string.IsNullOrEmpty(stockup.SKU_OWNER_ID) ? stockup.OWNER_ID : stockup.SKU_OWNER_ID);
                provide.SetCondition(new SCM.WMS7.DTO.Api.InvKey { LOC = stockup.LOC });
                var invs = new Dictionary<vinventory, decimal>();
                foreach (var inv in provide.GetInvs(new List<string> { stockup.SKU_ID }))
                {
                    // Takes from stock rows in the order returned until the need is met. Example:
                    // need 10 with AVAILABLE_QTY 4, null, 8 takes 4, skips the null row, takes 6
                    // and stops.
                    var useableQty = Math.Min(qty, inv.AVAILABLE_QTY ?? 0);
                    if (useableQty <= 0)
                    {
                        continue;
                    }
                    invs.Add(inv, useableQty);
                    qty -= useableQty;
                    if (qty <= 0)
                    {
                        break;
                    }
                }
                // Pack, unit and each-unit come from the stock-up row, not from the inventory.
                var pack = new SCM.WMS7.DTO.Other.PackDetailKey { PACK_ID = stockup.PACK_ID, PACK_QTY = stockup.PACK_QTY, UOM_ID = stockup.UOM_ID, EA_UOM_ID = stockup.EA_UOM_ID };
                picks.AddRange(builder.Builder(detail, invs, pack, stockup));
            }
            return picks;
        }

        private List<production_stockup_detail> Stockup(vas_order_detail detail)
        {
            // Throws when the line already has more stocked up than its VAS_QTY.
            CheckStockupCompleted(detail);
            // With an inventory provider, each line's assigned inventory replaces the factory's
            // previous one.
            if (provides?.InvDataProvide != null)
            {
                vasOrderStockupProcessorFactory.SetAssignInv(provides.InvDataProvide.GetAssignInv(detail));
            }
            if (provides?.QtyDataProvide != null)
            {
                // With a quantity provider, a line either gets its own quantity or is reset to
                // stock up everything open.
                if (provides.QtyDataProvide.HasQty(detail))
                {
                    vasOrderStockupProcessorFactory.SetStockupQty(provides.QtyDataProvide.GetQty(detail));
                }
                else
                {
                    vasOrderStockupProcessorFactory.StockupAllQty();
                }
            }

            var lotDefault = new LotAttributeDTO();
            // Keys of the lot attributes defaulted for this line become the forced lot fields; the
            // lot condition is filled from the line's own fields.
            var lotTrackFields = this.vasOrderService.GetLotAttrDefault(Mapper.Map<vas_order_detail, VasOrderDetailEditDTO>(detail, new VasOrderDetailEditDTO())).Select(s => s.Key).ToList();
            lotDefault.Extend(detail);

            vasOrderStockupProcessorFactory.SetLotCondition(lotDefault);
            vasOrderStockupProcessorFactory.SetForceLotFields(lotTrackFields);
            // The factory is fully tuned before Create and Generate, which read the settings
            // above.
            var processor = vasOrderStockupProcessorFactory.Create();
            var info = vasOrderStockupProcessorFactory.Generate(detail);
            // Checked before the processor runs, so an invalid quantity produces no rows.
            CheckStockupQty(detail, info);
            return processor.Generate(info);
        }

        /// <summary>
        /// Allowed range is above 0 and at most VAS_QTY - STOCKUP_QTY (null as 0). Example: VAS_QTY
        /// 10, STOCKUP_QTY 4 allows 1 to 6; 7 is rejected, and a negative remainder is shown as 0.
        /// </summary>
        private void CheckStockupQty(vas_order_detail detail, WaveOrderDistributeInfo data)
        {
            if (data.WAIT_DISTRIBUTE_QTY <= 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]备货量必须大于0"), C.R("VAS_ORDER_ID"), Order.VAS_ORDER_ID));
            }
            if (data.WAIT_DISTRIBUTE_QTY > (detail.VAS_QTY - (detail.STOCKUP_QTY ?? 0)))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]备货量[{2}]大于可备货量[{3}]"), C.R("VAS_ORDER_ID"), Order.VAS_ORDER_ID, data.WAIT_DISTRIBUTE_QTY, (detail.VAS_QTY - (detail.STOCKUP_QTY ?? 0)) < 0 ? 0 : (detail.VAS_QTY - (detail.STOCKUP_QTY ?? 0))));
            }
        }

        /// <summary>
        /// Null STOCKUP_QTY starts at 0. Example: VAS_QTY 10, previous 4, new rows of 3 and 3 give
        /// 10, so the line becomes Stockup; 8 would be PartStockup.
        /// </summary>
        private void UpdateDetail(vas_order_detail detail, List<production_stockup_detail> stockups)
        {
            if (detail.STOCKUP_QTY == null)
            {
                detail.STOCKUP_QTY = 0;
            }
            detail.STOCKUP_QTY += stockups.Sum(n=>n.STOCKUP_QTY);
            detail.STOCKUP_STATUS_SC = detail.STOCKUP_QTY >= detail.VAS_QTY
                                                ? OrderStockupStatus.Stockup
                                                : OrderStockupStatus.PartStockup;
        }

        /// <summary>
        /// True while any processed line is short. When only part of the order was processed, the
        /// remaining lines are checked too. A line with a null quantity counts as nothing stocked
        /// up.
        /// </summary>
        protected override bool IsStepInCompleted()
        {
            if (ProcessOrderDetails.Any(n => n.STOCKUP_QTY < n.VAS_QTY))
            {
                return true;
            }
            // Runs only when a subset of the lines was processed, so lines not touched this time
            // can still keep the order incomplete.
            if (AllOrderDetails.Count > ProcessOrderDetails.Count)
            {
                if (AllOrderDetails.Any(n => (n.STOCKUP_QTY ?? 0) < n.VAS_QTY))
                {
                    return true;
                }
            }
            return false;
        }

        protected override void UpdateOrderInfo()
        { 
            // Same test as UpdateOrderProcess, which runs right after, so the order flag and the
            // end date agree.
            Order.STOCKUP_STATUS_SC = IsStepInCompleted() ? OrderStockupStatus.PartStockup : OrderStockupStatus.Stockup;
        }

        private void CheckHasProcessData()
        {
            if (ProcessData.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有待备货的数据"), C.R("VAS_ORDER_ID"), Order.VAS_ORDER_ID));
            }
        }

        private void CheckStockupCompleted(vas_order_detail detail)
        {
            // Equal quantities pass this check, but CheckStockupQty then allows nothing, so a
            // fully stocked line still fails.
            if (detail.STOCKUP_QTY > detail.VAS_QTY)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]{4}必须大于{5}"), C.R("VAS_ORDER_ID"), Order.VAS_ORDER_ID, C.R("LINE_ID"), detail.LINE_ID, C.R("VAS_QTY"), C.R("STOCKUP_QTY")));
            }
        }


        /// <summary>
        /// Must be called before Process; an empty or missing list makes DoProcess throw.
        /// </summary>
        public void SetProcessData(List<vas_order_detail> bomDetails)
        {
            this.processData = bomDetails;
        }

        /// <summary>
        /// Optional; with null providers the factory keeps whatever settings it already holds.
        /// </summary>
        public void SetProvides(IVasOrderStockupDataProvides provides)
        {
            this.provides = provides;
        }
    }
}
