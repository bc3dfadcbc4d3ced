/*
 * Picks loose-carton wave task details against the running quantity in the field _pickQty.
 * ZeroPickNew handles one shipping order at a time. It uses up _pickQty across that order's task
 * details and splits any excess into a new task detail. Each line it uses goes through the
 * allocation processor and then the pick processor. InitProcess prepares both processors with the
 * order-related cache and with options built from InitOptions. After the loop the method inserts
 * split remainders, binds picked details to a carton container, updates task status, submits
 * returned inventory, commits once and then starts an asynchronous wave status update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata;
using SCM.WMS7.DTO.BaseDTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Validation;
using Quantum.Framework;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ValidationGrammar;
using Quantum.Framework.WebApp;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.CrossCutting;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.CFG.DTO.Enum;
using SCM.WMS7.Service.Common.Extend;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using Quantum.Applications.Caching;
using Dapper;
using SCM.CFG.DTO.BaseDTO;
using SCM.CFG.DTO;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        private void ZeroPickNew(DateTime sdate)
        {
            // Keyed by shipping order, so that allocation and picking below run once per order.
            var objIds = CanPickTaskDetails.GroupBy(g => g.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.ToList());
            var allocProc = _unity.Resolve<AllocationProcessor>();
            var pickProc = _unity.Resolve<Common.Processor.OrderProcessor.PickProcessor>();
            var orderRelatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
            var allOrderDetails = new List<shipping_order_detail>();
            var tlineids = CanPickTaskDetails.Select(p => p.ORDER_LINE_ID).Distinct().ToList();
            var tinStatus = new[] { CommonStatus.Cancelled, CommonStatus.Closed };
            // Loads only order lines named in the task details that are not cancelled or closed
            // and still have open quantity. For example, ordered 10 with allocated 4 and picked 6
            // is excluded, because 10 is not greater than 10.
            orderRelatedData.Fill(objIds.Keys.ToList(), new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), allOrderDetails, new List<shipping_trade_partner>(), new List<shipping_transport>(), new List<shipping_udf>(), null, null, null, null, n => tlineids.Contains(n.LINE_ID) && n.ORDER_QTY > (n.ALLOCATED_QTY + n.PICKED_QTY + n.SHIPPED_QTY) && !tinStatus.Contains(n.ORDER_STATUS_SC));
            if (!allOrderDetails.Any())
            {
                throw new BusinessException("没有需要处理的订单");
            }
            var skuIds = allOrderDetails.Select(n => n.SKU_ID).Distinct().ToArray();
            // The owner is taken from the first detail only, falling back from SKU_OWNER_ID to
            // OWNER_ID. SKU info for every distinct SKU is cached under that owner.
            var skuOwner = allOrderDetails.First().SKU_OWNER_ID ?? allOrderDetails.First().OWNER_ID;
            if (!string.IsNullOrEmpty(skuOwner))
            {
                _unity.Resolve<CacheOwnerInfo>().CacheOutboundSkuInfos(skuOwner, skuIds);
            }

            // The pick processor uses these defaults with detail timestamping turned off and order
            // updates allowed. The allocation processor gets its own options instead.
            var options = InitOptions();
            options.IsExecuteDetailTimestamp = false;
            options.ProhibitUpdateOrder = false;
            allocProc.SkipStep = OrderOptionStep.Pick;
            pickProc.SkipStep = OrderOptionStep.Pick;
            pickProc.SetIsProcessIgnoreStatus(true);
            InitProcess(allocProc, new ShippingOrderAllocationOptions()
            {
                IsNotReloadDetail = true,
                IsRecordAlreadyAllocateInvs = true
            });
            InitProcess(pickProc, options);

            // Commits are suppressed here, and InitProcess turns off the processors' auto-commit,
            // so the one explicit commit is this.Commit() at the end.
            UnitOfWorkWrap.ProhibitCommit();
            var data = new List<wave_pick_task_detail>();
            var pickableness = new List<shipping_pick_detail>();
            foreach (var orderitem in objIds)
            {
                // Limits this order's cached details to the line ids that appear in its task
                // details.
                orderRelatedData.Register(orderitem.Key, n => orderitem.Value.Select(p => p.ORDER_LINE_ID).Distinct().ToList().Contains(n.LINE_ID));

                var alloc = new List<ShippingPickDetailQueryDTO>();
                foreach (var item in orderitem.Value.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID }))
                {
                    foreach (var s in item)
                    {
                        // Worked example: with _pickQty 5 and details picking 3 then 4, the first
                        // detail is used whole and leaves 2. The second is split, keeping 2 and
                        // moving the other 2 into a new remainder detail.
                        var nowPickQty = s.PICKED_QTY.GetValueOrDefault();
                        if (_pickQty >= nowPickQty)
                        {
                            _pickQty = CommonMethod.GetDecReduce(_pickQty, nowPickQty);
                        }
                        else
                        {
                            // The remainder copies the task detail, takes the quantity that was
                            // not picked and gets a new GUID. It is only stored after the loop.
                            var remainDetail = new wave_pick_task_detail();
                            remainDetail.Extend(s);
                            remainDetail.PICKED_QTY = CommonMethod.GetDecReduce(nowPickQty, _pickQty);
                            remainDetail.GUID = CommonMethod.GenerateGUID();
                            data.Add(remainDetail);
                            s.PICKED_QTY = _pickQty;
                            nowPickQty = _pickQty;
                            _pickQty = decimal.Zero;
                        }
                        var invdata = ReturnInv2(s);
                        s.PICK_ID = _nextNumberGenService.GenNextNumStr("SHIPPING_PICK_DETAIL", _whModel);
                        s.PICK_STATUS = OrderStatus.Picked;
                        // Looks up the matching order line for pack and UOM values. It can be
                        // null, and OrgPickDto accepts that.
                        var detail = orderRelatedData.GetDetails()?.FirstOrDefault(p => p.SHIPPING_ORDER_ID == item.Key.SHIPPING_ORDER_ID && p.LINE_ID == item.Key.ORDER_LINE_ID);
                        var nowAlloc = OrgPickDto(s, nowPickQty, invdata, detail);
                        alloc.Add(nowAlloc);
                        // Once _pickQty reaches zero, this break and the two below leave all three
                        // loops. The current order is still allocated and picked, and any later
                        // orders are skipped.
                        if (_pickQty == decimal.Zero)
                        {
                            break;
                        }
                    }
                    if (_pickQty == decimal.Zero)
                    {
                        break;
                    }
                }
                // The allocation run's pick details become the pick processor's input. The
                // resulting pick details are gathered for container binding.
                allocProc.SetProcessData(alloc);
                allocProc.Exceute(orderitem.Key);
                pickProc.SetProcessData(allocProc.PickDetails);
                pickProc.Exceute(orderitem.Key);
                pickableness.AddRange(pickProc.PickDetails);
                foreach (var item in orderitem.Value)
                {
                    item.ORDER_STATUS_SC = _pickProc.Order.ORDER_STATUS_SC;
                }
                if (_pickQty == decimal.Zero)
                {
                    break;
                }
            }

            // Split remainders are inserted and also added to AllPickTaskDetails.
            if (data.Count > 0)
            {
                AllPickTaskDetails.AddRange(data);
                UnitOfWorkWrap.Insert(data);
            }
            //如果不存在容器，则插入容器表，否则更新
            _containerService.DisabledAutoCommit();
            // The container is created with the customer of the first pickable task detail.
            CreateCartonContainer(_cartonNo, CanPickTaskDetails.First().CUSTOMER_ID, _canPickTaskData);
            _containerService.Attached(pickableness, true);
            // Each timing log measures from sdate, so the values are cumulative rather than per
            // step.
            LogEx.LogInfo($"散箱摘果-绑定容器,耗时{(DateTime.Now - sdate).TotalMilliseconds}");
            //更新摘果主任务状态
            UpdateTaskStatus();
            LogEx.LogInfo($"散箱摘果-更新主任务状态,耗时{(DateTime.Now - sdate).TotalMilliseconds}");
            SubmitReturnInvWrap();
            this.Commit();
            // Runs after the commit, using the wave id of the current task data.
            _outboundCommonMethod.AsyncUpdateWaveStatus(_canPickTaskData.WAVE_ID, _whModel);
            LogEx.LogInfo($"散箱摘果-整体数据提交,耗时{(DateTime.Now - sdate).TotalMilliseconds}");
        }

        /// <summary>
        /// Builds the allocation input for one task detail. ALLOCATED_QTY is the quantity actually
        /// used, and status starts as New with a pack quantity of 1. Location and lot come from the
        /// task detail, LPN and key lot from the inventory record, and pack and UOM ids from the
        /// order line when one is present.
        /// </summary>
        private ShippingPickDetailQueryDTO OrgPickDto(wave_pick_task_detail s, decimal nowPickQty, inv_lot_loc_lpn_case invdata, shipping_order_detail detail)
        {
            var nowAlloc = new ShippingPickDetailQueryDTO()
            {
                WH_ID = _whModel.WH_GID,
                SHIPPING_ORDER_ID = s.SHIPPING_ORDER_ID,
                ORDER_LINE_ID = s.ORDER_LINE_ID.GetValueOrDefault(),
                ORDER_STATUS_SC = OrderStatus.New.ToString(),
                OWNER_ID = s.OWNER_ID,
                SKU_ID = s.SKU_ID,
                SKU_NAME = s.SKU_NAME,
                ALLOCATED_QTY = nowPickQty,
                PACK_ID = detail?.PACK_ID,
                PACK_QTY = decimal.One,
                UOM_ID = detail?.UOM_ID,
                EA_UOM_ID = detail?.EA_UOM_ID,
                LOC = s.PICK_LOC,
                LOT = s.LOT,
                LPN_ID = invdata.LPN_ID,
                CASE_ID = s.CASE_ID,
                PICK_ID = s.PICK_ID,
                KEY_LOT = invdata.KEY_LOT
            };
            return nowAlloc;
        }

        /// <summary>
        /// Sets up each processor the same way: auto-commit off, the order-related cache attached,
        /// the given options applied and the new order-update path selected.
        /// </summary>
        private void InitProcess(OutboundFlowAbstratorProcessor processor, ShippingOrderOptions options)
        {
            var cacheOrderData = _unity.Resolve<CacheShippingOrderRelatedData>();
            processor.DisabledAutoCommit();
            processor.SetRelatedData(cacheOrderData);
            processor.SetOptions(options);
            processor.IsUsedNewUpdateOrder = true;
        }

        /// <summary>
        /// Default options: details are not reloaded, order updates are prohibited, detail
        /// timestamps run and stock-up is calculated automatically. ZeroPickNew relaxes two of
        /// these for picking.
        /// </summary>
        protected ShippingOrderOptions InitOptions()
        {
            return new ShippingOrderOptions()
            {
                IsNotReloadDetail = true,
                ProhibitUpdateOrder = true,
                IsExecuteDetailTimestamp = true,
                IsAutoCalcHasStockup = true
            };
        }
    }

}
