using SCM.WMS7.Service.Common.Processor;
using SixLabors.ImageSharp.Memory;
using SCM.WMS7.DTO.Edit;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;
using Dapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Processor.StockService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Customization.Dorletix;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.WebAPI;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common.Service.Email;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using Microsoft.EntityFrameworkCore;
using StockupProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.StockupProcessor;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// Dorletix
    /// </summary>
    public partial class DorletixService : BaseService, IDorletixService, IAppService
    {
#if CANNOT_COMPILE // never called and in no interface; StockupProcessor/AllocationProcessor/PickProcessor have no (unity, x) constructors, and CacheShippingOrderRelatedData.ParterData, AllocationOptions.IsUsedNewUpdateOrder/SkipStep are written nowhere
        /// <summary>
        /// Builds extra picks for each order in ShippingOrderIds from its stock-up rows, then
        /// attaches the resulting picks to a load order. Allocation and pick auto-commit are turned
        /// off, so nothing here commits on its own.
        /// </summary>
        public void CreateAdditionalPick(ShippingOrderEditDTO orderEditDto)
        {
            // 开始
            var stockupProcessor = new StockupProcessor(CurrentUnity, new StockupOptions { PickBySkipStep = true });
            var shippingReatedData = new CacheShippingOrderRelatedData
            {
                ParterData = CacheParterData
            };
            stockupProcessor.SetRelatedData(shippingReatedData);
            stockupProcessor.Exceute(orderEditDto);

            //插入新的分拨数据
            var allocationProc = new AllocationProcessor(CurrentUnity, new AllocationOptions
            {
                IsUsedNewUpdateOrder = true,
                SkipStep = (int)OrderOptionStep.Pick
            });
            // Auto-commit is off so the allocations and picks of every order in the loop are
            // committed together by the caller rather than one order at a time.
            allocationProc.DisabledAutoCommit();
            var pickProc = new PickProcessor(CurrentUnity, new ShippingOrderOptions { IsNotReloadDetail = true })
            {
                SkipStep = (int)OrderOptionStep.Pick,
                IsUsedNewUpdateOrder = true,
            };
            pickProc.SetIsProcessIgnoreStatus(true);
            pickProc.DisabledAutoCommit();
            var loadOrderService = new LoadOrderService(CurrentUnity);
            pickProc.SetRelatedData(shippingReatedData);
            foreach (var id in orderEditDto.ShippingOrderIds)
            {
                var order = ShippingOrderRepo.Get(id);
                // Ids with no shipping order are skipped silently instead of failing the batch.
                if (order == null) continue;
                //所有拨数据
                var shippingAllPicks = new List<ShippingPickDetailQueryDTO>();
                //所有预配数据
                var stockupAllDtoDatas = new List<ShippingWaveStockupDTO>();

                // Only order details that have a batch row for this shipping order take part;
                // details without stock-up rows are never picked.
                var orderDetails = orderEditDto.BatchDetails
                    .Join(orderEditDto.ShippingOrderDetails, x => x.SHIPPING_ORDER_DETAIL_ID, y => y.ID, (x, y) => y)
                    .Where(x => x.SHIPPING_ORDER_ID == id).ToList();

                //处理库存数据
                var stockups = orderEditDto.BatchDetails.Where(x => x.SHIPPING_ORDER_ID == id).ToList();
                var allocRemaining = orderEditDto.IsAllocate == true ? orderEditDto.Qty : 0m;
                foreach (var su in stockups)
                {
                    var suEditDto = WmsAutoMapper.Mapper.Map<V_ShippingStockup, ShippingWaveStockupDTO>(su);
                    var detail = orderDetails
                        .FirstOrDefault(d => d.LINE_ID == su.ORDER_LINE_ID);
                    // Quantity still open on this stock-up row, clamped at zero. Example:
                    // STOCKUP_QTY 10, PICKED_QTY 4 gives 6; PICKED_QTY 12 gives 0.
                    var notStockup = (su.STOCKUP_QTY - su.PICKED_QTY) > 0 ? su.STOCKUP_QTY - su.PICKED_QTY : 0;

                    // When allocating a fixed Qty, fully picked rows are skipped, except the row
                    // with the highest LINE_ID, which takes any remainder.
                    if (orderEditDto.IsAllocate == true && notStockup == 0 && stockups.Max(x => x.LINE_ID) != su.LINE_ID)
                    {
                        continue;
                    }

                    // With IsAllocate the requested Qty is spread across rows; otherwise each row
                    // allocates exactly its own open quantity.
                    var nqty = orderEditDto.IsAllocate == true ? allocRemaining : notStockup;

                    var p = WmsAutoMapper.Mapper.Map<ShippingOrderDetailDTO, ShippingPickDetailQueryDTO>(detail);
                    p = SCM.WMS7.DTO.AutoMapper.Extend(p, orderEditDto, null, false, null,
                        nameof(ShippingOrderDTO.DeliveryType));
                    p.ORDER_STATUS_SC = OrderStatus.New.ToString();
                    p.ALLOCATED_QTY = 0;
                    p.PICKED_QTY = 0;
                    p.SHIPPED_QTY = 0;
                    p.REVIEWED_QTY = 0;
                    p.STOCKUP_QTY = 0;

                    suEditDto.PICKED_QTY = nqty >= notStockup ? notStockup : nqty;

                    //最后一次预配小于 则全部分拨
                    if (nqty >= notStockup && stockups.Max(x => x.LINE_ID) != su.LINE_ID)
                    {
                        p.ALLOCATED_QTY = notStockup;
                        nqty = nqty - notStockup;
                    }
                    else
                    {
                        p.ALLOCATED_QTY = nqty;
                        nqty = 0m;
                    }
                    if (orderEditDto.IsAllocate == true)
                        allocRemaining = nqty;

                    p.EDI_SYNC_FLG = "N";
                    // Value throws if ORDER_LINE_ID is null, so every stock-up row must carry an
                    // order line.
                    p.ORDER_LINE_ID = su.ORDER_LINE_ID.Value;
                    p.LOC = su.LOC;
                    p.LOT = su.LOT;
                    p.LPN_ID = su.LPN_ID;
                    p.CASE_ID = su.CASE_ID;

                    p.STOCKUP_LINE_ID = su.LINE_ID;
                    shippingAllPicks.Add(p);
                    stockupAllDtoDatas.Add(suEditDto);
                    // With IsAllocate, stops once the requested quantity is used up, so later
                    // stock-up rows get no pick.
                    if (orderEditDto.IsAllocate == true && nqty <= 0)
                        break;
                }

                allocationProc.SetProcessData(shippingAllPicks);
                allocationProc.Exceute(order.SHIPPING_ORDER_ID);
                pickProc.SetStockups(stockupAllDtoDatas);
                // The pick step consumes the allocation rows just created, so allocation must run
                // first.
                pickProc.SetProcessData(allocationProc.PickDetails);
                pickProc.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true });
                pickProc.Exceute(order.SHIPPING_ORDER_ID);

                // The load order is keyed only on the context reference plus the shipping plan
                // number in the related data, so every order in this batch lands on the same load
                // order.
                var loadid = GetOrCreateLoadOrder(loadOrderService,shippingReatedData);
                var loadDetails = new List<LoadOrderDetailQueryDTO>();
                foreach (var pickId in pickProc.GetPickIds())
                {
                    loadDetails.Add(new LoadOrderDetailQueryDTO() { SHIPPING_ORDER_ID = id, PICK_ID = pickId });
                }
                loadOrderService.SetPickDetails(pickProc.PickDetails);
                loadOrderService.AddLoadOrderDetails(loadid, loadDetails, false);

            }
        }
#endif
#if CANNOT_COMPILE // called only by the uncalled CreateAdditionalPick above; IWmsWorkContext.Reference and LoadOrderService.CreateNewLoadOrder are written nowhere
        private string GetOrCreateLoadOrder(LoadOrderService loadOrderService, CacheShippingOrderRelatedData shippingReatedData)
        {
            #region 1.Loadingid
            var loarOrderRepo = new CrudRepositoryBase(CurrentUnity);
            // The load id is CurrentUnity.Reference concatenated with SHIPPINGPLAN_NO. It is
            // reused when it exists and created otherwise.
            var Loaditem = CurrentUnity.Reference + shippingReatedData.Order.SHIPPINGPLAN_NO;
            var LoadingInfo = loarOrderRepo.GetIQueryable<load_order>().FirstOrDefault(x => x.LOAD_ID == Loaditem);
            if (LoadingInfo == null)
            {
                Loaditem = loadOrderService.CreateNewLoadOrder(Loaditem);
            }
            return Loaditem;
            #endregion
        }
#endif
    }
}
