/*
 * Manually allocates inventory to one outbound order line from a caller-built list of pick lines,
 * and returns an error message, or an empty string when nothing failed. ManualAllocate first
 * validates outside any transaction, either throwing BusinessException or returning a message
 * early, and trims the list against open pre-allocations for the SKU; the caller's list is changed
 * in place. It then opens a ReadCommitted transaction, inserts one shipping_pick_detail per line,
 * records each allocation against inventory, rewrites the quantities and statuses of the order
 * line and header, and commits. The wave, OMS, event, settlement and follow-up task steps run only
 * after that commit, and pick tasks are built from the collected pick ids when the options ask for
 * them.
 */
using SCM.Contract.Common;
using SCM.Message.DTO.WMSDTO;
using SCM.Message.Service;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.LocateRule;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.Contract.Configration;
using Quantum.Framework;
using Quantum.FrameWorkCore.Cache;
using SCM.Contract.RoleManage.IService;
using Quantum.FrameWorkCore.JsonEx;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库订单分配库存服务
    /// </summary>
    public partial class OutboundInfoService : BaseService,IOutboundInfoService
    {

        #region 手动分配库存

        /// <summary>
        /// 手动分配库存
        /// </summary>
        /// <param name="shippingpicklist">出库单库存分配信息</param>
        /// <param name="isNotCheackFlow"></param>
        /// <param name="pickids"></param>
        /// <param name="unity2"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public string ManualAllocate(List<ShippingPickDetailQueryDTO> shippingpicklist, bool isNotCheackFlow = false, List<string> pickids = null, IWmsWorkContext unity2 = null, ShippingOrderOptions options = null)
        {
            // Returned at the end. It is filled only by the catch block, or just before the
            // exceed-delivery throw, so a run that succeeds returns it empty.
            string errMsg = string.Empty;
            // Captured here so that each background task started after the commit can register the
            // same user in its own work context.
            var loginUser = UserContext.GetLoginUser();
            string userssid = UserContext.GetUserSessionID();
            // The caller's context is used when one is given; otherwise a new container is
            // obtained. Every repository, the unit of work and every helper below is resolved from
            // this one context.
            IWmsWorkContext unity = unity2 ?? UnityTool.GetUnityContainer();

            //实例化
            var wHCrudRepository = unity.Resolve<WMSCrudRepository>();
            var commonMethod = unity.Resolve<OutboundCommonMethod>();
            var outboundFunc = unity.Resolve<OutboundFunction>();
            var shippingorderdetailRepository = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var shippingorderRepository = unity.Resolve<CrudRepository<shipping_order>>();
            var processRepository = unity.Resolve<CrudRepository<shipping_process>>();
            var vinventoryRepository = unity.Resolve<CrudRepository<vinventory>>();
            var numGenerator = unity.Resolve<NextNumGenService>();           
            // The unit of work's DataContext serves the no-tracking reads below and also opens the
            // transaction, so the writes made through the repositories resolved here run inside
            // that transaction.
            var unitofwork = unity.Resolve<WMSUnitOfWork>();
            var invTransRecord = unity.Resolve<InvTransRecord>();
            var preallocateruleRepository = unity.Resolve<CrudRepository<preallocate_rule>>();
            var shippingpreallocatedetailRepository = unity.Resolve<CrudRepository<shipping_preallocate_detail>>();
             var skuruleRepository = unity.Resolve<CrudRepository<sku_rule>>();
            var ownerRepository = unity.Resolve<CrudRepository<owner>>();
            var shippingTransportRepository = unity.Resolve<CrudRepository<shipping_transport>>();

            var shippingTradePartnerRepository = unity.Resolve<CrudRepository<shipping_trade_partner>>();
            var shippingUdfRepository = unity.Resolve<CrudRepository<shipping_udf>>();

            var repository = unity.Resolve<CrudRepositoryBase>();

            // The interception manager is set to the outbound module and given the data provider.
            // The provider is loaded with the order line before Intercept is called.
            var orderInterceptionManager = unity.Resolve<IOrderInterceptionManager>(); //订单拦截管理器
            var outboundProcessDataProvide = unity.Resolve<IOutboundProcessDataProvide>(); //订单处理中间数据提供者
            orderInterceptionManager.Init(Module.Outbounding);
            orderInterceptionManager.SetProvide(outboundProcessDataProvide);

            // Same user as loginUser. This copy supplies UPDATED_BY on the inventory record of
            // each pick line.
            var loginInfo = UserContext.GetLoginUser();
            shipping_order shippingOrder = null;
            shipping_order_detail shippingOrderDetail = null;
            // Stays null unless the picked SKU differs from the order line's SKU. When set, it
            // scales the pack info and stamps REPLACE_RATIO_QTY on each pick detail.
            SkuReplaceRatioQty skuReplaceRatioQty = null;//替代料系数信息
			
            // Stays 0 unless the order is a wave order. It is added to the committed quantities
            // both in the status check before the transaction and in the exceed-delivery check
            // inside it.
            decimal waveQty = 0; //已生产波次任务数量
            //获取出库单库存分配信息
            if (shippingpicklist.Count > 0)
            {
                // Only the first line's order id, and later its ORDER_LINE_ID, are read. Every
                // line in the list is treated as belonging to that one order line.
                var shippingorderid = shippingpicklist[0].SHIPPING_ORDER_ID;
                // Read without tracking. Header changes made later in memory reach the database
                // only through MulAllocateUpdateShippingOrder.
                shippingOrder = unitofwork.DataContext.shipping_order.AsNoTracking().FirstOrDefault(f => f.SHIPPING_ORDER_ID == shippingorderid);

                // 出库单不存在
                if (shippingOrder == null)
                {
                    // Thrown before the transaction opens, so it escapes to the caller instead of
                    // being returned as errMsg. The same holds for each throw up to the try block.
                    errMsg = C.R("VAS_000007");
                    throw new BusinessException(errMsg);
                }

                // When this check fails, a formatted message is returned at once. Nothing has been
                // written and no transaction exists yet.
                if (!commonMethod.CheckLogisticsFinance(shippingOrder.OWNER_ID, shippingOrder.SHIPPING_ORDER_ID, "10", unity)) //货主OSD拦截
                {
                    return string.Format(C.R("OutboundInfoService_000113"), shippingOrder.OWNER_ID);
                }

                // Applies only when SYS-10044 is "Y" for the owner and the order has a requested
                // ship date.
                var setting = CacheMethod.GetSetting("SYS-10044", shippingOrder.OWNER_ID, unity); //根据admin配置，出库单分配的时候根据“期望出货日期”进行校验
                if (setting != null && setting.VALUE == "Y")
                {
                    if (shippingOrder.REQUEST_SHIP_DATE != null && shippingOrder.REQUEST_SHIP_DATE != default(DateTime))
                    {
                        var plannedEnd = shippingOrder.REQUEST_SHIP_DATE.Value.ToShortDateString();
                        // The dates are compared by calendar day after dropping the time.
                        // Allocating on the requested day passes; allocating one day later throws.
                        if (DateTime.Parse(DateTime.Now.ToShortDateString()) > DateTime.Parse(plannedEnd))
                        {
                            // 分配时间超出单据出库时间，该单据不可分配
                            errMsg = C.R("OutboundInfoService_000114");
                            throw new BusinessException(errMsg);
                        }
                    }
                }

                var lineId = shippingpicklist[0].ORDER_LINE_ID;
                // Also read without tracking. This instance gathers all in-memory changes until
                // AllocateUpdateShippingDetail writes them. If no row matches it is null, and the
                // dereferences below would fail.
                shippingOrderDetail = unitofwork.DataContext.shipping_order_detail.AsNoTracking().FirstOrDefault(f => f.SHIPPING_ORDER_ID == shippingorderid && f.LINE_ID == lineId);

                // Keeps the current order line in the class member OrderDetail. The provider
                // receives the same line as its process data just before interception.
                OrderDetail = shippingOrderDetail;
                //创建中间数据
                outboundProcessDataProvide.SetProcessData(new List<shipping_order_detail>() { shippingOrderDetail });

                // Runs after SetProcessData, so interception sees the line loaded into the
                // provider.
                orderInterceptionManager.Intercept(shippingorderid);//订单拦截

                outboundFunc.CheckOrderDetailSkuProperty(shippingOrderDetail, shippingpicklist, unity);

                //检查出库单状态
                var status = commonMethod.GetShippingOrderDetailStatus(shippingpicklist[0].SHIPPING_ORDER_ID, shippingpicklist[0].ORDER_LINE_ID.GetValueOrDefault(), unity);

                // Starts as the full order quantity. The CheckOrderExceedDeliver result replaces
                // it only when that result is positive.
                decimal? allocQty = shippingOrderDetail.ORDER_QTY;
                //可分配数量
                var shortOrderQty = commonMethod.CheckOrderExceedDeliver(unity, shippingOrderDetail.OWNER_ID, CommonMethod.GetDecValue(shippingOrderDetail.ORDER_QTY), decimal.Zero, null, null, shippingOrderDetail);
                if (shortOrderQty > 0)
                {
                    allocQty = shortOrderQty;
                }
                
                // Only wave orders subtract pending wave work. That work is the PICKED_QTY of New
                // wave task details for this line that have no PICK_ID yet; an empty sum counts as
                // 0.
                if (!string.IsNullOrEmpty(shippingOrder.IS_WAVE) && !string.IsNullOrEmpty(shippingOrder.WAVE_ID) && shippingOrder.IS_WAVE == "Y")
                {
                    // 波次未完成任务，需要扣减可分配数量                    
                    waveQty = repository.GetQueryableByQuery<wave_pick_task_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderDetail.SHIPPING_ORDER_ID && n.ORDER_LINE_ID == shippingOrderDetail.LINE_ID && n.PICK_STATUS == OrderStatus.New && string.IsNullOrEmpty(n.PICK_ID), false).Sum(n => n.PICKED_QTY) ?? 0;
                }

                // Skipped when isNotCheackFlow is true or when the line is still New or
                // PartAllocated. Otherwise the line is rejected when allocQty is not above
                // GetDecPlus of its allocated, picked, shipped and wave quantities.
                if (!isNotCheackFlow && status != OrderStatus.New && status != OrderStatus.PartAllocated)
                {
                    if (allocQty <= CommonMethod.GetDecPlus(shippingOrderDetail.ALLOCATED_QTY, shippingOrderDetail.PICKED_QTY, shippingOrderDetail.SHIPPED_QTY, waveQty))
                    {
                        errMsg = C.R("OutboundInfoService_000115");
                        throw new BusinessException(errMsg);
                    }
                }

                // Cancelled or closed orders are refused, with the order id put in front of the
                // message.
                if (shippingOrder.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled) || shippingOrder.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
                {
                    errMsg = string.Format("{0}," + C.R("ReviewService_000070"), shippingOrder.SHIPPING_ORDER_ID);
                    throw new BusinessException(errMsg);
                }
                outboundFunc.CheckReplaceStatus(shippingOrder.ORDER_STATUS_SC);

                if (shippingOrder.IS_CANCEL == "Y")
                {
                    errMsg = string.Format("{0}," + C.R("OutboundInfoService_000116"), shippingOrder.SHIPPING_ORDER_ID);
                    throw new BusinessException(errMsg);
                }

                // The flow check for the Allocate step runs only when checks are not bypassed.
                if (!isNotCheackFlow)
                {
                    outboundFunc.CheckShippingOrderStatus(unity, shippingOrder.SHIPPING_ORDER_ID, OrderOptionStep.Allocate, false,true);
                }

                // Each requested quantity is checked against available inventory at its exact lot,
                // location, LPN and case. This check runs before pre-allocation trimming, which
                // can only lower the quantities.
                foreach (var pickline in shippingpicklist)
                {
                    //检查库存可用数量 
                    commonMethod.CheckQtyOverInvAvailableQty(
                        unity,
                        pickline.ALLOCATED_QTY.GetValueOrDefault(),
                        pickline.LOT,
                        pickline.LOC,
                        pickline.LPN_ID,
                        pickline.CASE_ID,
                        C.R("ALLOCATED_QTY"));
                }

               #region 预分配


                var preallocatedetail =new List<shipping_preallocate_detail>();
                // Open pre-allocations for this SKU are loaded from every order, not only this
                // one. The next line also drops those whose rule type is Closed.
                preallocatedetail= shippingpreallocatedetailRepository.GetByQuery(q => q.PREALLOCATED_STATUS_SC != CommonStatus.Closed && q.SKU_ID == shippingOrderDetail.SKU_ID, true, false);
                preallocatedetail = preallocatedetail.Where(w => w.RULE_TYPE_SC != PreAllocateStatus.Closed).ToList();
                
                // Without open pre-allocations for the SKU, the list is left as requested.
                if (preallocatedetail.Count>0)
                {
                    // Inventory with positive available quantity for the SKU. Both trimming modes
                    // compare its total against the pre-allocated quantity.
                    var vinvData = vinventoryRepository.GetByQuery(q => q.SKU_ID == shippingOrderDetail.SKU_ID && q.AVAILABLE_QTY > 0 , true, false);
                    //货品的预分配规则
                    var preallocateruleid = shippingOrderDetail.PREALLOCATE_RULE_ID;
                    //如果出库单上没有指定预分配规则ID，使用货品的预分配规则
                    if (string.IsNullOrEmpty(preallocateruleid))
                    {
                        var sku = skuruleRepository.GetByID(shippingOrderDetail.OWNER_ID, shippingOrderDetail.SKU_ID);
                        if (sku != null)
                        {
                            preallocateruleid = sku.PREALLOCATE_RULE_ID;
                        }
                    }


                    //如果货品上没有指定预分配规则ID，使用货主的预分配规则
                    if (string.IsNullOrEmpty(preallocateruleid))
                    {
                        var owner = ownerRepository.GetByID(shippingOrderDetail.OWNER_ID);
                        if (owner != null && !string.IsNullOrEmpty(owner.PREALLOCATE_RULE_ID))
                        {
                            preallocateruleid = owner.PREALLOCATE_RULE_ID;
                        }
                    }

                    var preallocaterule = preallocateruleRepository.GetByID(preallocateruleid);
                    //存在有效的预分配规则
                    if (preallocaterule != null && preallocaterule.IS_ACTIVE.Equals("Y"))
                    {
                        //如果预分配的SKU属性不为空
                        if (!string.IsNullOrEmpty(shippingOrderDetail.SKU_PROPERTY))
                        {
                            var propertyId = shippingOrderDetail.SKU_PROPERTY;
                        }
                        //预分配级别
                        var preallocatelevel = preallocaterule.PREALLOCATE_LEVEL_SC;
                        switch (preallocatelevel)
                        {
                            //按SKU预分配
                            case "BySku":
                                //查询已预分配数量
                                var preallocateqty = vinvData.Sum(s => s.AVAILABLE_QTY);

                                //由预分配库存占用

                                var preAsqty = preallocatedetail.Sum(s => s.PREALLOCATED_QTY * s.PACK_QTY);
                                //可分配数量
                                var remainAllocateQty = CommonMethod.GetDecReduce(preallocateqty, preAsqty);

                                // Walks backward so that RemoveAt does not shift lines still to be
                                // visited. Lines at the end keep their quantity first. For
                                // example, with 50 left and line quantities 30, 40, 20 in list
                                // order: the 20 is kept and 30 remains, the 40 is cut to 30 and 0
                                // remains, and the first line, 30, is removed.
                                for (int k = shippingpicklist.Count - 1; k > -1; k--)
                                {
                                    if (remainAllocateQty <= 0)
                                    {
                                        // Once the free quantity is used up, every earlier line is
                                        // dropped from the caller's list.
                                        shippingpicklist.RemoveAt(k);
                                    }
                                    else
                                    {
                                        if (remainAllocateQty >= shippingpicklist[k].ALLOCATED_QTY)
                                        {
                                            remainAllocateQty = CommonMethod.GetDecReduce(remainAllocateQty, shippingpicklist[k].ALLOCATED_QTY);
                                        }
                                        else
                                        {
                                            // The line is cut to what remains, and every earlier
                                            // line will then be removed.
                                            shippingpicklist[k].ALLOCATED_QTY = remainAllocateQty;
                                            remainAllocateQty = decimal.Zero;
                                        }
                                    }
                                }

                                break;

                            // The same trimming runs separately for each KEY_LOT. Inventory,
                            // pre-allocations and requested lines are each grouped by lot.
                            case "ByKeyLot":
                                //货品预分配数量
                                var vinv = vinvData.GroupBy(a => new
                                {
                                    KEY_LOT = a.KEY_LOT,
                                }).Select(g => new { KEY_LOT = g.Key.KEY_LOT, Qty = g.Sum(s => s.AVAILABLE_QTY) }).ToList();

                                //已预分配数量
                                var prealloclist = preallocatedetail.GroupBy(a => new
                                {
                                    KEY_LOT = a.KEY_LOT,
                                }).Select(g => new { KEY_LOT = g.Key.KEY_LOT, Qty = g.Sum(s => s.PREALLOCATED_QTY * s.PACK_QTY) }).ToList();

                                //本次分配的数量
                                var allocqty4preoalloc = shippingpicklist.GroupBy(a => new
                                {
                                    KEY_LOT = a.KEY_LOT,
                                }).Select(g => new { KEY_LOT = g.Key.KEY_LOT, ALLOCATED_QTY = g.Sum(s => s.ALLOCATED_QTY) }).ToList();

                                if (allocqty4preoalloc.Count > 0)
                                {
                                    //循环KeyLot明细
                                    foreach (var item in allocqty4preoalloc)
                                    {
                                        //库存包装数
                                        var invDetial = vinv.FirstOrDefault(o => o.KEY_LOT == item.KEY_LOT);
                                        //预分配数
                                        var preloccDetial = prealloclist.FirstOrDefault(o => o.KEY_LOT == item.KEY_LOT);
                                        // A lot is trimmed only when it has both inventory and
                                        // pre-allocations. A lot lacking either keeps its
                                        // requested lines unchanged.
                                        if (preloccDetial != null && invDetial != null)
                                        {
                                            var removeitem = shippingpicklist.Where(o => o.KEY_LOT == item.KEY_LOT).ToList();
                                            //明细数量大于0
                                            if (removeitem.Count > 0)
                                            {

                                                // Free quantity of the lot: its available inventory
                                                // reduced by its pre-allocated units.
                                                var remainLotAllocateQty = CommonMethod.GetDecReduce(invDetial.Qty, preloccDetial.Qty);

                                                // Same backward walk as BySku, limited to this lot's
                                                // lines. Remove matches by reference, so the same
                                                // objects are taken out of shippingpicklist.
                                                for (int k = removeitem.Count - 1; k > -1; k--)
                                                {
                                                    if (remainLotAllocateQty <= 0)
                                                    {
                                                        shippingpicklist.Remove(removeitem[k]);
                                                    }
                                                    else
                                                    {
                                                        if (remainLotAllocateQty >= removeitem[k].ALLOCATED_QTY)
                                                        {
                                                            remainLotAllocateQty = CommonMethod.GetDecReduce(remainLotAllocateQty, removeitem[k].ALLOCATED_QTY);
                                                        }
                                                        else
                                                        {
                                                            removeitem[k].ALLOCATED_QTY = remainLotAllocateQty;
                                                            remainLotAllocateQty =decimal.Zero;
                                                        }
                                                    }
                                                }

                                            }
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
                #endregion
                
                // Trimming may empty the list. A message is then returned and no transaction is
                // opened.
                if (shippingpicklist.Count == 0)
                {
                    return C.R("OutboundInfoService_000117");
                }
                //出库单据上货品和实际货品不一致，检查实际货品是否为替代货品
                if (shippingpicklist[0].SKU_ID != shippingOrderDetail.SKU_ID)
                {
                    var skuService = unity.Resolve<ISkuReplaceService>();
                    skuReplaceRatioQty = skuService.GetSkuReplaceRatioQty(shippingOrderDetail.SKU_OWNER_ID ?? shippingOrderDetail.OWNER_ID, shippingOrderDetail.SKU_ID, shippingpicklist[0].SKU_ID);
                    if (skuReplaceRatioQty == null)
                    {
                        return C.R(string.Format("替代料货品[{0}]有误", shippingpicklist[0].SKU_ID));
                    }
                }
            }

            //开启事务
            var transaction = unitofwork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            // Set only after both commits. The catch block uses it to decide whether to roll back,
            // and the final step uses it to decide whether to build pick tasks.
            var committed = false;

            //出库单分配错误信息
            try
            {
                // A caller-supplied list is kept and appended to, so the caller can read the new
                // pick ids afterwards.
                if (pickids == null)
                {
                    pickids = new List<string>();
                }
                //出库单分配明细、保存
                if (shippingpicklist.Count > 0)
                {
                    var shippingorderid = shippingpicklist[0].SHIPPING_ORDER_ID; //关联出库单ID

                    // Status before the allocation. UpdateShippingOrderProcess receives it
                    // together with the new status.
                    var shippingOrderStatusOld = shippingOrder.ORDER_STATUS_SC;    //出库订单作业前状态

                    //出库单分配库存总数
                    decimal allocationQty = 0;

                    //出库单岀货数量 
                    decimal orderQty = 0;

                    //判断是否配置了出库单明细分配库存的时候自动更新的明细数量字段值
                    DataDefaultRuleAllocationDetailProcessor allocationDetailDataDefaultRuleProcessor = unity.Resolve<DataDefaultRuleAllocationDetailProcessor>();
                    
                    // Collects the inserted pick details for SendEventLog.
                    List<shipping_pick_detail> listDetail = new List<shipping_pick_detail>();

                    // Pack info is built from the order line and the substitute ratio, if any, and
                    // applied to every line before splitting, so split lines inherit it.
                    PackInfo packInfo = GetPickInfo(
                        unity,
                        shippingOrderDetail,skuReplaceRatioQty);

                    SetPackInfo(shippingpicklist,packInfo);

                    // A split processor, when present, returns a new list that replaces the local
                    // variable. Later steps, including the wave update, use the split list rather
                    // than the caller's.
                    if (shippingPickDetailSplitProcess != null)
                    {
                        shippingpicklist = shippingPickDetailSplitProcess.Split(shippingOrderDetail, shippingpicklist);
                    }

                    foreach (var pickline in shippingpicklist)
                    {
                        // Each pick line takes the order's warehouse. Its to-location is kept when
                        // already given, otherwise taken from its source location.
                        pickline.WH_ID = shippingOrder.WH_ID;
                        //根据已分配库存推算岀货库位
                        pickline.TO_LOC = string.IsNullOrEmpty(pickline.TO_LOC) ? commonMethod.GetPickToLoc(pickline.LOC, unity, false) : pickline.TO_LOC;
                        // A manual allocation has no allocation rule, so the rule id and rule line
                        // are cleared.
                        pickline.ALLOCATE_RULE_ID = string.Empty;
                        pickline.ALLOCATE_RULE_LINE_ID = 0;
                        // Every line gets a new PICK_ID from the SHIPPING_PICK_DETAIL sequence,
                        // and its downstream quantities start at zero.
                        pickline.PICK_ID = numGenerator.GenNextNumStr("SHIPPING_PICK_DETAIL", null);
                        pickline.PICKED_QTY = decimal.Zero;
                        pickline.REVIEWED_QTY = decimal.Zero;
                        pickline.SHIPPED_QTY = decimal.Zero;
                        pickline.STOCKUP_QTY = decimal.Zero;
                        // Falls back to the order's SKU owner only when the line has none.
                        if (string.IsNullOrEmpty(pickline.SKU_OWNER_ID))
                        {
                            pickline.SKU_OWNER_ID = shippingOrder.SKU_OWNER_ID;
                        }

                        //加入到明细list
                        var shippingpickdetail =
                            WmsAutoMapper.Mapper.Map<ShippingPickDetailQueryDTO, shipping_pick_detail>(pickline);

                        // "Y" only when options are given and IsCreateDeviceTask is set; otherwise
                        // "N".
                        shippingpickdetail.IS_CREATE_DEVICE_TASK = options != null && options.IsCreateDeviceTask ? "Y" : "N";

                        if (skuReplaceRatioQty != null)
                        {
                            shippingpickdetail.REPLACE_RATIO_QTY = skuReplaceRatioQty.ReplaceRatioQty;
                        }

                        //赋值
                        AutoFillModelData(shippingpickdetail);

                        //去除数据中的biginit 转化为sqlserver的默认值
                        shippingpickdetail.ConvertNULL(true);

                        // The processor is set up again for each line's owner. Its default-rule
                        // data is applied only when that owner has a setting.
                        allocationDetailDataDefaultRuleProcessor.Init(pickline.OWNER_ID);
                        if (allocationDetailDataDefaultRuleProcessor.HasSetting)
                        {
                            allocationDetailDataDefaultRuleProcessor.SetShippingOrderAllocationDetailData(shippingpickdetail);
                            allocationDetailDataDefaultRuleProcessor.SetDataDefault(shippingpickdetail);
                        }

                        //保存到数据库
                        wHCrudRepository.Insert(shippingpickdetail);

                        listDetail.Add(shippingpickdetail);
                        pickids?.Add(pickline.PICK_ID);

                        // Inventory is recorded as an Allocate operation on a fresh pick detail
                        // that carries only identity and location fields. The quantity goes
                        // separately as ALLOCATED_QTY, and a null quantity converts to 0.
                        invTransRecord.ExecuteSpInventory(
                            unitofwork,
                            new shipping_pick_detail()
                            {
                                OWNER_ID = pickline.OWNER_ID,
                                SKU_OWNER_ID = pickline.SKU_OWNER_ID,
                                SKU_ID = pickline.SKU_ID,
                                LOT = pickline.LOT,
                                KEY_LOT = pickline.KEY_LOT,
                                LOC = pickline.LOC,
                                LPN_ID = pickline.LPN_ID,
                                CASE_ID = pickline.CASE_ID,
                                TO_LOC = pickline.TO_LOC,
                                TO_LPN_ID = pickline.TO_LPN_ID,
                                TO_CASE_ID = pickline.TO_CASE_ID,
                                UPDATED_BY = loginInfo.UserID,
                            },
                            "shipping_pick_detail",
                            "N",
                            InvOperationType.Allocate,
                            Convert.ToDecimal(pickline.ALLOCATED_QTY)
                            );

                        // The header and line totals use the quantity computed from the mapped
                        // entity, not the ALLOCATED_QTY passed to inventory above.
                        var realAllocQty = shippingpickdetail.GetDetailAllocateQty();

                        allocationQty += realAllocQty;

                        //当前分配总数叠加
                        shippingOrderDetail.ALLOCATED_QTY = CommonMethod.GetDecPlus(shippingOrderDetail.ALLOCATED_QTY, realAllocQty);
                    }

                    SendEventLog(unity,listDetail);

                    // The updated in-memory line is passed in, so the status reflects this
                    // allocation.
                    shippingOrderDetail.ORDER_STATUS_SC = commonMethod.GetShippingOrderDetailStatus(shippingOrderDetail.SHIPPING_ORDER_ID,
                        shippingOrderDetail.LINE_ID, unity, shippingOrderDetail, null);
                    //缓存当前公司下  数据库的信息
                    var cache = Quantum.FrameWorkCore.Cache.CacheManager.GetCache();

                    // The session warehouse's database type, upper-cased, selects which
                    // IOutboundSql implementation performs both updates below.
                    var warehouseInfo = SCM.Contract.Common.CommonHelper.GetWarehouseFromSession();
                    // With checks on, a negative CheckOrderExceedDeliver result for the new
                    // committed total throws inside the try, which rolls everything back. With
                    // checks bypassed, orderQty is simply this allocation's total.
                    if (!isNotCheackFlow)
                    {
                        //校验是否超出允许出货数量
                        if (commonMethod.CheckOrderExceedDeliver(unity, shippingOrderDetail.OWNER_ID, CommonMethod.GetDecValue(shippingOrderDetail.ORDER_QTY), CommonMethod.GetDecPlus(shippingOrderDetail.ALLOCATED_QTY, shippingOrderDetail.PICKED_QTY, shippingOrderDetail.SHIPPED_QTY, waveQty), out orderQty, null, shippingOrderDetail) < 0)
                        {
                            errMsg += string.Format("{0},{1}," + C.R("OutboundInfoService_000118"), shippingOrderDetail.SHIPPING_ORDER_ID, shippingOrderDetail.LINE_ID.ToString());
                            throw new BusinessException(errMsg);
                        }
                    }
                    else
                    {
                        orderQty = allocationQty;
                    }

                    {
                        // Defaults to true. It becomes false only when SYS-10054 is "N" for the
                        // owner.
                        var allOrderQty = true;

                        //是否允许部分发货
                        var settingIsAllowShortDeliver = CacheMethod.GetSetting("SYS-10054", shippingOrderDetail.OWNER_ID, unity);
                        if (settingIsAllowShortDeliver != null && settingIsAllowShortDeliver.VALUE == "N")
                        {
                            allOrderQty = false;
                        }

                        //分配状态为已分配的订单按匹配数量
                        if (shippingOrderDetail.ORDER_STATUS_SC == OrderStatus.Allocated && allOrderQty)
                        {
                            // For example, an order line of 100 that ends in Allocated status with
                            // 80 allocated has its ORDER_QTY rewritten to 80, unless SYS-10054 is
                            // "N".
                            shippingOrderDetail.ORDER_QTY = shippingOrderDetail.ALLOCATED_QTY;
                        }

                        //更新出库单明细表分配数量及状态
                        if (unity.Resolve<IOutboundSql>(warehouseInfo.WH_DATABASE_TYPE.ToUpper()).AllocateUpdateShippingDetail
                    (shippingOrderDetail, allocationQty, orderQty, !isNotCheackFlow) != 1)
                        {
                            throw new BusinessException(C.R("OutboundInfoService_000119"));
                        }

                        // The other lines of the order are read fresh and the updated line is
                        // added. The header status and process record are derived from this
                        // combined list.
                        var shippingOrderDetails =
                            unitofwork.DataContext.shipping_order_detail.AsNoTracking()
                                .Where(
                                    n =>
                                        n.SHIPPING_ORDER_ID == shippingorderid &&
                                        n.LINE_ID != shippingOrderDetail.LINE_ID).ToList();

                        shippingOrderDetails.Add(shippingOrderDetail);

                        if (shippingOrder != null)
                        {
                            //修改出库订单分配数量
                            shippingOrder.TOTAL_ALLOCATED_QTY = CommonMethod.GetDecPlus(shippingOrder.TOTAL_ALLOCATED_QTY,
                                allocationQty);
                            //修改出库单订单作业前状态
                            {
                                //更改出库单状态
                                shippingOrder.ORDER_STATUS_SC = commonMethod.GetShippingOrderStatus(
                                    shippingOrder.SHIPPING_ORDER_ID, unity, shippingOrderDetails);
                            }

                            // As with the line update, anything other than one affected row throws
                            // and rolls back.
                            if (unity.Resolve<IOutboundSql>(warehouseInfo.WH_DATABASE_TYPE.ToUpper()).MulAllocateUpdateShippingOrder
                           (shippingOrder, allocationQty, orderQty) != 1)
                            {
                                throw new BusinessException(C.R("OutboundInfoService_000120"));
                            }

                        }

                        commonMethod.UpdateShippingOrderProcess(shippingOrder.SHIPPING_ORDER_ID, shippingOrder, shippingOrderStatusOld, shippingOrder.ORDER_STATUS_SC, OrderOptionStep.Allocate, unity,false,1, shippingOrderDetails);

                        // Runs inside the transaction, so a failure here also undoes the
                        // allocation.
                        outboundFunc.UpdatePreAllocateStatus(shippingOrderDetail, unity);

                        commonMethod.ShippingOrderOperationNew(
                            shippingOrder.SHIPPING_ORDER_ID, string.Empty, "OutboundInfoService_000032", string.Empty,
                            "OutboundInfoService_000121",
                            unity, unitofwork
                            );

                        ShippingOrderAutoFillModelData(new List<string>() { shippingOrder.SHIPPING_ORDER_ID });

                        // The unit of work is committed first, then the database transaction.
                        // committed becomes true only after both succeed.
                        unitofwork.Commit();

                        transaction.Commit();
                        committed = true;

                        //库存试算校验
                        AllocateInvCheck(shippingOrderDetail.SKU_OWNER_ID, shippingOrderDetail.SKU_ID);

                        // The wave update uses the first line's order id; every line here shares
                        // one order.
                        if (shippingpicklist.Count > 0)
                        {
                            //操作波次激活状态
                            commonMethod.UpdateWaveStatus(shippingpicklist[0].SHIPPING_ORDER_ID);
                        }

                        #region 同步数据至OMS

                        // The OMS sync runs only for orders from OMS that have an OUTBOUND_ID, and
                        // only when the header is now Allocated or PartAllocated.
                        if (shippingOrder.ORDER_FROM_SC.Equals("FromOms")
                            && !string.IsNullOrEmpty(shippingOrder.OUTBOUND_ID))
                        {
                            //发送时作业状态
                            if (shippingOrder.ORDER_STATUS_SC == OrderStatus.Allocated ||
                                shippingOrder.ORDER_STATUS_SC == OrderStatus.PartAllocated)
                            {
                                // This flag is read through _unity rather than unity. When it is
                                // true, the inventory summary per line is skipped and the flag is
                                // also sent as a parameter.
                                var IsApiSyncTransData = CommonMethod.IsApiSyncTransData(_unity, shippingOrder.OWNER_ID);
                                var vWorkContext = UnityTool.GetUnityContainer();

                                var oldState = "30";

                                var list = new List<UpdateShippingDetailStatusArgs>();
                                // One status entry is built for each line of the order, including
                                // the one just allocated.
                                foreach (var item in shippingOrderDetails)
                                {
                                    var shippingOrderDetailStatus = new UpdateShippingDetailStatusArgs
                                    {
                                        LineId = item.OUTBOUND_LINE_ID.GetValueOrDefault(),
                                        StatusId = item.ORDER_STATUS_SC,
                                        ProcessStatus = 30,
                                        OwnerId = item.OWNER_ID,
                                        SkuId = item.SKU_ID,
                                        ShippedQty = item.SHIPPED_QTY.GetValueOrDefault()
                                    };

                                    var invData = IsApiSyncTransData ? null : CommonMethod.GetInvSumByOwnerSku(vWorkContext, item.OWNER_ID, item.SKU_ID);
                                    if (invData != null)
                                    {
                                        //库存可用
                                        shippingOrderDetailStatus.InvQty = invData.INV_QTY;
                                        //可用库存
                                        shippingOrderDetailStatus.AvailableQty = invData.AVAILABLE_QTY;
                                        //不可用库存
                                        shippingOrderDetailStatus.UnAvailableQty = invData.UNAVAILABLE_QTY;
                                    }

                                    list.Add(shippingOrderDetailStatus);
                                }

                                // The old-state code and the status sent both change only for
                                // PartAllocated; otherwise the defaults above are kept.
                                var orderStatus4OMS = shippingOrder.ORDER_STATUS_SC;
                                if (shippingOrder.ORDER_STATUS_SC == OrderStatus.PartAllocated)
                                {
                                    oldState = "20";
                                    orderStatus4OMS = OrderStatus.PartAllocated;
                                }
                                var userId = UserContext.GetLoginUser().UserID;

                                // The parameters are positional, and this order of entries is what
                                // CallService receives.
                                var para = new List<string>();
                                para.Add("SHIPPING");
                                para.Add(oldState);
                                para.Add(shippingOrder.OUTBOUND_ID);
                                para.Add(orderStatus4OMS.ToString());
                                para.Add("WO");
                                para.Add(userId);
                                para.Add("");
                                para.Add(JsonConvert.JsonSerializer(list,false));
                                para.Add("");
                                para.Add(IsApiSyncTransData.ToString());
                                para.Add(shippingOrder.SHIPPING_ORDER_ID);
                                var group = outboundFunc.GetShippingOrderOMSStatusGroup(unity, shippingOrder.SHIPPING_ORDER_ID);

                                // The OMS call runs in a separate scoped task started after the
                                // commit.
                                ScopedTask.Run(vWorkContext2 =>
                                {
                                    //将当前用户信息记录到当前的工作作用域容器中新创建的工作上下文容器实例中
                                    vWorkContext2.RegisterIfMissing(loginUser);

                                    SCM.Message.Service.MessageService.CallService(para, shippingOrder.OWNER_ID, true, group);
                                });

                                var message = new ShippingOrderMessageDTO();
                                // The header fields are mapped first. Transport, trade-partner and
                                // UDF records, when present, are mapped onto the same message
                                // afterwards, so any members they share overwrite earlier values.
                                WmsAutoMapper.Mapper.Map(shippingOrder, message);

                                var transportOrder = shippingTransportRepository.GetByID(shippingOrder.SHIPPING_ORDER_ID);
                                  
                                if (transportOrder != null)
                                {
                                    WmsAutoMapper.Mapper.Map(transportOrder, message);
                                }

                                var tradepartnerOrder = shippingTradePartnerRepository.GetByID(shippingOrder.SHIPPING_ORDER_ID);
                                if (tradepartnerOrder != null)
                                {
                                    WmsAutoMapper.Mapper.Map(tradepartnerOrder, message);
                                }

                                var udfOrder =  shippingUdfRepository.GetByID(shippingOrder.SHIPPING_ORDER_ID);
                                if (udfOrder != null)
                                {
                                    WmsAutoMapper.Mapper.Map(udfOrder, message);
                                }

                                message.OPERATION_TYPE = "WO";
                                message.OMS_ORDER_STATUS = oldState;
                                message.ORDER_STATUS_SC = orderStatus4OMS.ToString();
                                message.USER_ID = userId;
                                message.ShippingDetailList = new List<ShippingDetailMessageDTO>();
                       
                                // Replaces the empty list set just above with the mapped line
                                // statuses.
                                message.ShippingDetailList = WmsAutoMapper.Mapper.Map(list, new List<ShippingDetailMessageDTO>());

                                ScopedTask.Run(vWorkContext2 =>
                                {
                                    //将当前用户信息记录到当前的工作作用域容器中新创建的工作上下文容器实例中
                                    vWorkContext2.RegisterIfMissing(loginUser);

                                    vWorkContext2.Resolve<SCM.Message.Service.MessageService>().Send("ShippingOrderMessage", new List<object>() {
                                        message
                                    });
                                });

                            }
                        }

                        #endregion

                        //推送WMS订单分配事件
                        SendOrderDetailAllocatedMessage(unity, shippingOrderDetail.WH_ID, shippingOrderDetail.SHIPPING_ORDER_ID, shippingOrderDetail.LINE_ID.ToString());
                    }
                    {
                        // SYS-10067 is read with an empty owner. When its trimmed value is "Y",
                        // substitute settlement is started for the order's warehouse in a scoped
                        // task.
                        var settingAutoSettleReplace = CacheMethod.GetSetting("SYS-10067", "", unity);
                        if (settingAutoSettleReplace != null && !string.IsNullOrEmpty(settingAutoSettleReplace.VALUE) && settingAutoSettleReplace.VALUE.Trim() == "Y")
                        {
                            var para = new List<string>();
                            para.Add(shippingOrder.WH_ID);

                            ScopedTask.Run(vWorkContext2 =>
                            {
                                //将当前用户信息记录到当前的工作作用域容器中新创建的工作上下文容器实例中
                                vWorkContext2.RegisterIfMissing(loginUser);
                                //替代料自动结算
                                AutoSettlementReplaceTransaction(vWorkContext2,para);
                            });
                        }
                        // The follow-up allocation and picking task for the order is started
                        // whether or not settlement ran.
                        new TaskContextWithWh(unity).RunAsync(vWorkContext2 =>
                        {
                            toNopatentAllocateAndPickingTask(vWorkContext2, shippingOrder.SHIPPING_ORDER_ID);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Before the commit, any exception rolls back the transaction and its message
                // becomes the return value. After the commit, errMsg is left as it was.
                if (!committed)
                {
                    transaction.Rollback();
                    errMsg = ex.Message;
                }
                // Exceptions other than BusinessException are logged whether or not the
                // transaction was committed.
                if (!(ex is BusinessException))
                {
                    LogEx.LogError(ex);
                }
            }
            // Pick tasks are generated from the collected ids only when the transaction committed
            // and the options ask for them.
            if (committed && options != null && options.IsGeneratePickTask)
            {
                //生成拣货作业
                CreatePickTask(unity, pickids);
            }



            // Empty on success, otherwise the message captured before the commit. Messages from
            // early returns never reach this line.
            return errMsg;
        }

        #endregion

        /// <summary>
        /// Automatic settlement of substitute materials (替代料自动结算) for the warehouses given (SYS-10067):
        /// what is settled and where is shown nowhere in the tree.
        /// </summary>
        private void AutoSettlementReplaceTransaction(IWmsWorkContext unity, List<string> para)
        {
            // Any call throws NotSupportedException and performs no settlement.
            throw new NotSupportedException("OutboundInfoService.AutoSettlementReplaceTransaction is not in this tree.");
        }

        /// <summary>
        /// The follow-up allocation and picking task of an order after a manual allocation: its rules are
        /// shown nowhere in the tree.
        /// </summary>
        private void toNopatentAllocateAndPickingTask(IWmsWorkContext unity, string shippingOrderId)
        {
            // Any call throws NotSupportedException. The shipping order id it receives is not
            // used.
            throw new NotSupportedException("OutboundInfoService.toNopatentAllocateAndPickingTask is not in this tree.");
        }
    }
}
