/*
 * Runs a set of warehouse operations on outbound orders, receipts, inventory lots and pallets, and
 * reads per-warehouse shift schedules. The constructor resolves a shared repository, two units of
 * work, the warehouse config and an order cache from the work context. Most methods query through
 * the repository, change tracked entities and save them with one UnitOfWorkWrap commit.
 * CrossWarehouseDelivery and DamagedReplacement first call ProhibitCommit and disable auto-commit
 * on the order processors. Those processors share an order cache and pass their pick data from one
 * step to the next; the flow then calls ResetCommit, commits once and sends event logs on a
 * background task.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using Autofac;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.DbModel;
using Quantum.FrameWorkCore.Application;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.Enums;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WCF.Http.Dto;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Throw;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.API.Request;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.DALVAVEX;
using SCM.WMS7.DTO.Args;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Common.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Inbound.ReceiptBatchsplit;
using SCM.WMS7.DTO.Inbound.ReceiptDetailUpdateDTO;
using SCM.WMS7.DTO.Inbound.ReceiptDetailUpdateDTO.ReceiptDetailUpdateParameters;
using SCM.WMS7.DTO.OutBound;
using SCM.WMS7.DTO.OutBound.Confirmtruckloadshipment;
using SCM.WMS7.DTO.OutBound.ReviewBilldeliveryToWarehouse;
using SCM.WMS7.DTO.OutBound.ShippingBoxHandedGoods;
using SCM.WMS7.DTO.OutBound.ShippingRequirePackageModel;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.UpdateView;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.TT.DALVAVEX;
using SCM.WMS7.Proxy.Public;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Inbound;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.CustomsDeclaration.Dalvavex;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.IService.WMSExtensions;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using static SCM.WMS7.Proxy.ThirdParty.SCMLoadOrderClient;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess;
using SCM.WMS7.DTO.Other.Inventory.InventoryLockModel;
using Response = SCM.WMS7.DTO.Api.Response;
using SCM.WMS7.DTO.Other.Inventory;
using SCM.WMS7.Model.Models.TT.LOCKLOT;
using SCM.WMS7.DTO.Other.Update.ReceiptSubAutotask;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.AutomaticTasks.ReceiptBatchSubsectionProcess;
using SCM.WMS7.Service.CustomsDeclaration.Lanmelia;
using SCM.WMS7.DTO.CustomsDeclaration.DALVAVEX;
using System.Threading;
using Newtonsoft.Json.Linq;
using SCM.WMS7.DTO.Query.Request;
using SCM.WMS7.Service.Inv;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 报关相关服务
    /// </summary>
    public partial class DalvavexService : BaseService, IDalvavexService
    {
        /// <summary>
        /// Work context that every other collaborator is resolved from; it is also handed to event
        /// logging and to the background tasks that send those logs.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Shared repository used for queries, get-by-id lookups and updates; nothing it changes is
        /// saved until one of the commits below runs.
        /// </summary>
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Raw unit of work, used for Commit(true) and for reading lot_attribute rows in the
        /// context's Local set that have not been saved yet.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        private WHConfigQueryDTO _whModel;
        /// <summary>
        /// Commit wrapper used by most methods; the multi-step flows call ProhibitCommit before
        /// their processors run and ResetCommit just before their single Commit.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        /// <summary>
        /// Order cache resolved once at construction and used by DamagedReplacement.
        /// CrossWarehouseDelivery declares a local variable of the same name, and other methods
        /// resolve their own instances.
        /// </summary>
        private CacheShippingOrderRelatedData cacheOrderRelatedData;

        /// <summary>
        /// Takes the work context and the services the fields above hold from it (nothing set them).
        /// </summary>
        public DalvavexService(IWmsWorkContext unity)
        {
            _unity = unity;
            // Each collaborator is resolved once and kept for the life of the service; methods
            // that need a fresh processor or cache resolve it again from _unity.
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _whModel = unity.Resolve<WHConfigQueryDTO>();
            _unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            cacheOrderRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
        }




        /// <summary>
        /// 批量更新库存属性
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="lotAttribute"></param>
        public void UpdateLotAttributeByQeury(QueryModel filter, LotAttributeEditDTO lotAttribute)
        {
            // The dynamic filter is laid over an all-rows query, so any field of
            // inv_lot_loc_lpn_case can select rows; only their distinct LOT values are kept.
            var lots = _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => true)
                      .Where(filter)?.Select(n => n.LOT)?.Distinct()?.ToList();

            // Attribute rows for those lots. When the filter matches no inventory, the lot list is
            // empty, no rows come back and the exception below is raised.
            var lotAttributleList = _repo.GetQueryableByQuery<lot_attribute>(n => lots.Contains(n.LOT)).ToList();
            if (lotAttributleList == null || !lotAttributleList.Any())
                throw new BusinessException("库存数据不存在");
            foreach (var la in lotAttributleList)
            {
                // Every matched attribute row is extended with the same edit DTO; the rows are
                // tracked, so the commit that follows saves them all together.
                la.Extend(lotAttribute);
            }
            _unitOfWorkWrap.Commit();
        }
        /// <summary>
        /// 生成是否可出库标记
        /// </summary>
        public void ProcessShippingOrdderInvFlag(string shippingOrderId)
        {
            //安全系数
            int StockmultipleMetric = 3;
            var model = new { shippingOrderId };
            // This method resolves its own cache instance, and Register loads the order, its udf,
            // transport and partner rows that SendOrderInvFlagMessage maps later.
            var cache = _unity.Resolve<CacheShippingOrderRelatedData>();
            cache.Register(model.shippingOrderId);
            var order = cache.GetOrder();
            // Only orders still in New status get a flag; for any other status, or a missing
            // order, nothing is changed or sent.
            if (order == null || order.ORDER_STATUS_SC != OrderStatus.New) return;
            var details = _repo.GetQueryableByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == model.shippingOrderId).ToList();
            var skuIds = details?.Select(n => n.SKU_ID)?.Distinct().ToList();
            var ownerId = order.OWNER_ID;
            var udf = cache.GetUdf();
            // Available stock is summed across all of the order's SKUs for the owner, not per SKU,
            // counting only rows with a positive available quantity.
            decimal? availableQty = _repo.GetQueryableByQuery<vinv_lot_loc_lpn_case>(n => ownerId == n.OWNER_ID
            && skuIds.Contains(n.SKU_ID)
            && n.AVAILABLE_QTY > 0).Sum(n => n.AVAILABLE_QTY);
            // Held quantity is the total ordered by every New order of the same owner that already
            // carries any SO_UDF14 value, Y or N, across all SKUs.
            var holdQty = _repo.GetQueryableByQuery<v_shipping_list>(n=> ownerId == n.OWNER_ID
            && n.ORDER_STATUS_SC== OrderStatus.New
            && !string.IsNullOrEmpty(n.SO_UDF14)).Sum(n => n.TOTAL_ORDER_QTY);
            // Held quantity is taken off the available total. For example, 500 available minus 200
            // held leaves 300, so an order totalling 250 gets Y.
            availableQty = CommonMethod.GetDecReduce(availableQty, holdQty);
            //判断现有库存是否可以发货
            if (order.TOTAL_ORDER_QTY <= availableQty)
            {
                udf.SO_UDF14 = "Y";
                SendOrderInvFlagMessage(cache);
                return;
            }
            //判断在途库存是否可以发货
            decimal? enrouteQty = _repo.GetQueryableByQuery<receipt_detail>(n => ownerId == n.OWNER_ID
            && skuIds.Contains(n.SKU_ID)
            && n.EXPECTED_QTY > n.RECEIVED_QTY).Sum(n => n.EXPECTED_QTY - n.RECEIVED_QTY);

            // Only a third of in-transit stock counts, the safety factor above. For example, 100
            // available and 600 in transit give 100 + 200 = 300: an order of 250 gets Y and one of
            // 350 falls through to N.
            if (order.TOTAL_ORDER_QTY <= CommonMethod.GetDecPlus(availableQty, enrouteQty / StockmultipleMetric))
            {
                udf.SO_UDF14 = "Y";
                SendOrderInvFlagMessage(cache);
                return;
            }
            // An order without a ship date, or one with DateTime.MinValue, is given tomorrow's
            // date before the time is fixed below.
            order.REQUEST_SHIP_DATE = order.REQUEST_SHIP_DATE == null || order.REQUEST_SHIP_DATE == DateTime.MinValue ?
             DateTime.Now.AddDays(1) : order.REQUEST_SHIP_DATE;
            udf.SO_UDF14 = "N";
            // The ship date is set to 13:00 on its own day by turning it into a short date string
            // and parsing it back, so the current culture must read its own format.
            order.REQUEST_SHIP_DATE = Convert.ToDateTime((((DateTime)order.REQUEST_SHIP_DATE).ToShortDateString() + " 13:00"));
            int hours = 24;
            // Arrival is 24 hours after shipping. For example, an order with no ship date handled
            // on day D ships on D+1 at 13:00 and arrives on D+2 at 13:00.
            order.REQUEST_ARRIVAL_DATE = ((DateTime)order.REQUEST_SHIP_DATE).AddHours(hours);
            //发送出库单检查库存消息
            SendOrderInvFlagMessage(cache);
        }
        /// <summary>
        /// Sends the order with its flag and dates as an event log. These changes are made on the
        /// cached entities and are not saved separately; this method ends with _unity.Commit.
        /// </summary>
        private void SendOrderInvFlagMessage(CacheShippingOrderRelatedData relateOrder)
        {
            var loginInfo = UserContext.GetLoginUser();
            var em = new ShippingOrderEditDTO();
            // The order, transport, partner and udf entities from the cache are all mapped into
            // one edit DTO, which is serialized as the event log body.
            relateOrder.GetOrder().Map(em);
            relateOrder.GetTransport().Map(em);
            relateOrder.GetParter().Map(em);
            relateOrder.GetUdf().Map(em);
            // The log is keyed by the order id and the login user's TTID. It is saved through
            // _unity before the commit that runs below.
            MessageTool.SaveEventLogToWms("WMS", "出库单检查库存", Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(em, false), loginInfo, _unity, loginInfo.TTID, null, relateOrder.OrderId, null);
            // The callback given to Commit sends the saved event logs on an async task with its
            // own warehouse task context.
            _unity.Commit(() =>
            {
                new TaskContextWithWh(_unity).RunAsync(taskUnity =>
                {
                    var messageTool = taskUnity.Resolve<MessageTool>();
                    messageTool.SendEventLog(taskUnity);
                });
            });
        }
        /// <summary>
        /// 批量更新入库批次属性
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="lotAttribute"></param>
        public void UpdateReceiptDetailLotByQeury(QueryModel filter, LotAttributeEditDTO lotAttribute)
        {
            // Receipt lines are selected with the caller's dynamic filter over all rows of the
            // receipt detail view.
            var details = _repo.GetQueryableByQuery<v_receipt_detail_list>(n => true).Where(filter)?.ToList();
            if (details == null || !details.Any())
            {
                throw new BusinessException("数据不存在");
            }
            // If any selected line has received quantity, the whole batch is rejected and no lot
            // row is changed.
            if (details.Any(n => { return n.RECEIVED_QTY > 0; }))
            {
                throw new BusinessException("已收货，不允许修改订单明细批次属性");
            }
            var receiptIds = details.Select(n => n.RECEIPT_ID).Distinct().ToList();
            var lineIds = details.Select(n => n.LINE_ID).Distinct().ToList();

            // Receipt ids and line ids are filtered separately, so rows of other id pairs may
            // load; the loop below matches each line on its exact receipt and line pair.
            var model = _repo.GetQueryableByQuery<receipt_detail_lot>(n => receiptIds.Contains(n.RECEIPT_ID) && lineIds.Contains(n.LINE_ID)).ToList();
            foreach (var item in details)
            {
                var receiptDetailLot = model.FirstOrDefault(n => n.RECEIPT_ID == item.RECEIPT_ID && n.LINE_ID == item.LINE_ID);
                // A line that has no lot row is skipped, with no error.
                receiptDetailLot?.Extend(lotAttribute);
            }
            _unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 生成调整拣货信息
        /// </summary>
        /// <param name="picks"></param>
        /// <returns></returns>
        private List<vinventory> GenerateInvsByPicks(Dictionary<shipping_pick_detail, decimal> picks)
        {
            // Builds one inventory record per entry. Each keeps the pick's owner, SKU, lot,
            // location, LPN, case and key lot, and AVAILABLE_QTY is set to the dictionary value
            // rather than the pick's own quantity. DamagedReplacement passes these to the move's
            // Allocate, so the move takes exactly the cancelled amounts.
            var invs = new List<vinventory>();
            foreach (var pick in picks)
            {
                var pickDetail = pick.Key;
                var vinv = new vinventory();
                vinv.OWNER_ID = pickDetail.OWNER_ID;
                vinv.SKU_ID = pickDetail.SKU_ID;
                vinv.LOT = pickDetail.LOT;
                vinv.LOC = pickDetail.LOC;
                vinv.LPN_ID = pickDetail.LPN_ID;
                vinv.CASE_ID = pickDetail.CASE_ID;
                vinv.KEY_LOT = pickDetail.KEY_LOT;
                vinv.AVAILABLE_QTY = pick.Value;
                invs.Add(vinv);
            }

            return invs;
        }

        /// <summary>
        /// 初始化出库单选项
        /// </summary>
        /// <returns></returns>
        private ShippingOrderOptions InitOptions()
        {
            // Base options for the processors set up by DamagedReplacement; that method then turns
            // IsExecuteDetailTimestamp and ProhibitUpdateOrder off.
            return new ShippingOrderOptions()
            {
                IsNotReloadDetail = true,
                ProhibitUpdateOrder = true,
                IsExecuteDetailTimestamp = true,
                IsAutoCalcHasStockup = true,
                IsNoUsingSqlUpdatePick = true,
            };
        }

        /// <summary>
        /// Spreads the damaged quantity over the picks in the order given, taking at most each
        /// pick's picked quantity. For example, picks of 5, 3 and 4 with 7 damaged give entries of
        /// 5 and 2, and the loop stops. A damaged quantity of 0 still adds the first pick with 0
        /// before stopping.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> GenerateCancelPicks(List<shipping_pick_detail> picks, decimal damagedQty)
        {
            var pickCancelQtys = new Dictionary<shipping_pick_detail, decimal>();
            foreach (var pick in picks)
            {
                // A null picked quantity counts as 0.
                var qty = Math.Min(pick.PICKED_QTY.GetValueOrDefault(), damagedQty);
                pickCancelQtys.Add(pick, qty);
                damagedQty -= qty;
                if (damagedQty <= 0)
                {
                    break;
                }
            }
            return pickCancelQtys;
        }


        /// <summary>
        /// 生成库存移动明细
        /// </summary>
        /// <param name="picks"></param>
        /// <returns></returns>
        public List<InvMoveDetailEditDTO> GenerateInvMoveDetails(Dictionary<shipping_pick_detail, decimal> picks, string moveId, string toLoc)
        {
            // Builds one move line per cancelled pick from the pick's location, lot, LPN and case.
            // Only the location changes to toLoc; the target case and LPN stay the pick's own.
            // Line ids run from 1 in the dictionary's enumeration order.
            var details = new List<InvMoveDetailEditDTO>();
            var lineId = 1;
            foreach (var pick in picks)
            {
                var pickDetail = pick.Key;
                var invMoveDetail = new InvMoveDetailEditDTO();
                invMoveDetail.WH_ID = pickDetail.WH_ID;
                invMoveDetail.MOVE_ID = moveId;
                invMoveDetail.MOVE_STATUS_SC = InvMoveStatus.New;
                invMoveDetail.OWNER_ID = pickDetail.OWNER_ID;
                invMoveDetail.SKU_OWNER_ID = pickDetail.SKU_OWNER_ID;
                invMoveDetail.KEY_LOT = pickDetail.KEY_LOT;
                invMoveDetail.SKU_ID = pickDetail.SKU_ID;
                invMoveDetail.SKU_NAME = pickDetail.SKU_NAME;
                invMoveDetail.MOVE_QTY = pick.Value;
                invMoveDetail.LOT = pickDetail.LOT;
                invMoveDetail.LOC = pickDetail.LOC;
                invMoveDetail.CASE_ID = pickDetail.CASE_ID;
                invMoveDetail.LPN_ID = pickDetail.LPN_ID;
                invMoveDetail.TO_LOC = toLoc;
                invMoveDetail.TO_CASE_ID = pickDetail.CASE_ID;
                invMoveDetail.TO_LPN_ID = pickDetail.LPN_ID;
                invMoveDetail.LINE_ID = lineId;
                details.Add(invMoveDetail);
                lineId++;
            }

            return details;
        }

        /// <summary>
        /// Throws when the second quantity is greater than the first, so equal quantities pass. A
        /// null tip is localized as an empty string.
        /// </summary>
        private void CheckQty(decimal qty1, decimal qty2, string tips = "")
        {
            if (qty2 > qty1)
            {
                throw new BusinessException((tips ?? "").R());
            }

        }


        /// <summary>
        /// 校验出库单
        /// </summary>
        /// <param name="order"></param>
        /// <param name="targetOrder"></param>
        /// <returns></returns>
        private void CheckShippingOrder(ShippingOrderEditDTO order, shipping_order targetOrder)
        {
            // The order id must be set and the stored order must exist; the checks after this only
            // run on fields the DTO actually supplies.
            if (string.IsNullOrEmpty(order.SHIPPING_ORDER_ID))
                throw new BusinessException("OutboundInfoService_000329".R());
            if (targetOrder == null)
                throw new BusinessException(string.Format("OutboundInfoService_000330".R(), order.SHIPPING_ORDER_ID));
            // The stored status is compared through its string form, because the DTO carries the
            // status code as a string.
            if (!string.IsNullOrEmpty(order.ORDER_STATUS_SC) && order.ORDER_STATUS_SC != targetOrder.ORDER_STATUS_SC.ToString())
                throw new BusinessException("OutboundInfoService_000332".R());
            if (!string.IsNullOrEmpty(order.OWNER_ID) && order.OWNER_ID != targetOrder.OWNER_ID)
                throw new BusinessException("OutboundInfoService_000333".R());
            if (!string.IsNullOrEmpty(order.ORDER_FROM_SC) && order.ORDER_FROM_SC != targetOrder.ORDER_FROM_SC)
                throw new BusinessException("OutboundInfoService_000334".R());
            if (!string.IsNullOrEmpty(order.ORDER_TYPE_SC) && order.ORDER_TYPE_SC != targetOrder.ORDER_TYPE_SC)
                throw new BusinessException("OutboundInfoService_000335".R());
            // A closed date whose string form is empty is treated as not supplied and skips this
            // check.
            if (!string.IsNullOrEmpty(order.CLOSED_DATE.ToString()) && order.CLOSED_DATE != targetOrder.CLOSED_DATE)
                throw new BusinessException("OutboundInfoService_000336".R());
            // A SKU count of 0 or less is treated as not supplied.
            if (order.SKU_COUNT > 0 && order.SKU_COUNT != targetOrder.SKU_COUNT)
                throw new BusinessException("OutboundInfoService_000337".R());
        }
        /// <summary>
        /// 更新订单修改时不发送事件消息需指派任务
        /// </summary>
        /// <param name="search"></param>
        /// <param name="udfDto"></param>
        /// <param name="waybillNo"></param>
        /// <param name="vehicleNumber"></param>
        /// <param name="driverName"></param>
        /// <returns></returns>
        public void UpdateShippingOrderInfo(SearchParameters search, UDFSettingDTO udfDto, string waybillNo, string vehicleNumber, string driverName)
        {
            // Reads every page of the search and moves CurrentPage forward until a page comes back
            // shorter than PageSize. This changes the caller's search object, and when the last
            // page is exactly full, one more empty page is read.
            var shippingList = new List<v_shipping_list>();
            while (true)
            {
                var temp = _repo.GetByPage<v_shipping_list>(search).ToList();
                shippingList.AddRange(temp);
                if (temp.Count < search.PageInfo.PageSize)
                    break;
                search.PageInfo.CurrentPage++;
            }
            var orderIds = shippingList.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();

            // Orders, transports and udfs are each loaded with one query for all ids and then
            // matched in memory inside the loop.
            var shippingOrderList = _repo.GetQueryableByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
            var transportList = _repo.GetQueryableByQuery<shipping_transport>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
            var udfList = _repo.GetQueryableByQuery<shipping_udf>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
            foreach (var order in shippingList)
            {
                // Orders that have already shipped are still updated; the shipment is only written
                // to the log as a warning.
                if (order.TOTAL_SHIPPED_QTY > 0)
                {
                    LogEx.LogInfo("警告：订单" + order.SHIPPING_ORDER_ID + "已发货,修改订单信息！");
                }
                var transport = transportList.FirstOrDefault(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
                if (transport != null)
                {
                    // An empty argument keeps the stored value, so callers can update some fields
                    // and leave the others.
                    transport.VEHICLE_NUMBER = string.IsNullOrEmpty(vehicleNumber) ? transport.VEHICLE_NUMBER : vehicleNumber;
                    transport.DRIVER_NAME = string.IsNullOrEmpty(driverName) ? transport.DRIVER_NAME : driverName;
                }
                // The udf DTO is applied to the order's udf row with the SO_ prefix.
                udfList.FirstOrDefault(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).Extend(udfDto, "SO_");
                var receipt = shippingOrderList.FirstOrDefault(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
                receipt.WAYBILL_NO = string.IsNullOrEmpty(waybillNo) ? receipt.WAYBILL_NO : waybillNo;
            }
            // One commit saves the transport, udf and waybill changes for every order in the
            // search.
            _unitOfWorkWrap.Commit();
        }
        /// <summary>
        /// 获取工作班次
        /// </summary>
        /// <param name="whgids"></param>
        /// <param name="workDutyDate"></param>
        /// <returns></returns>
        public List<SCM.WMS7.DTO.Api.DALVAVEX.WorkDutyCompositeDto> SearchWorkDutyCompositeList(List<string> whgids, DateTime workDutyDate)
        {
            // The login user's TTID limits which warehouse configs the role-management client
            // returns.
            var login = UserContext.GetLoginUser();

            SearchParameters searchParameters = new SearchParameters();
            searchParameters.QueryModel.Items.Add(new ConditionItem("TTID", QueryMethod.Equal, login.TTID));
            searchParameters.QueryModel.Items.Add(new ConditionItem("IS_ACTIVE", QueryMethod.Equal, "Y"));
            searchParameters.QueryModel.Items.Add(new ConditionItem("WH_GID", QueryMethod.In, whgids.ToArray()));
            // Configs are fetched only for active warehouses among the given ids.
            var whConfigData = SCMRoleManageClinet.GetInstance().GetWHConfigData(searchParameters);

            // The time part is dropped so the comparison with DUTY_DAY matches the whole day.
            workDutyDate = workDutyDate.Date;
            var workDutyCompositeDto = new List<SCM.WMS7.DTO.Api.DALVAVEX.WorkDutyCompositeDto>();
            // One result is returned per given id, in the order given; a repeated id gives a
            // repeated entry.
            foreach (var whgid in whgids)
            {
                var whDto = whConfigData.FirstOrDefault(n => n.WH_GID == whgid);
                var dto = new SCM.WMS7.DTO.Api.DALVAVEX.WorkDutyCompositeDto { Whgid = whgid };
                // A warehouse with no active config gets only a message, and its Flag keeps its
                // default value.
                if (whDto == null)
                {
                    dto.Message = whgid + "仓库配置不存在".R();
                }
                else
                {
                    try
                    {
                        // A child container is built from each warehouse's config, and the
                        // repository resolved from it reads that warehouse's data.
                        using (var scope = UnityTool.GetCreateChildContainer(whDto))
                        {
                            var repo = scope.Resolve<CrudRepositoryBase>();
                            var workDutyList = repo.GetByQuery<work_duty>(q => q.WH_ID == whgid && q.DUTY_DAY == workDutyDate);
                            if (!workDutyList.Any())
                            {
                                dto.Message = whgid + "仓库排班数据不存在".R();
                            }
                            else
                            {
                                // Shift and platform ids are stored as comma-separated lists and
                                // split here; personnel ids are single values. Each list is made
                                // distinct before the lookups below.
                                var workShiftIds = workDutyList.Where(w => w.WORK_SHIFT_ID.IsNotNullOrEmpty()).SelectMany(s => s.WORK_SHIFT_ID.Split(",")).Distinct().ToList();
                                var personnelIds = workDutyList.Where(w => w.PERSONNEL_ID.IsNotNullOrEmpty()).Select(s => s.PERSONNEL_ID).Distinct().ToList();
                                var platformIds = workDutyList.Where(w => w.PLATFORM_ID.IsNotNullOrEmpty()).SelectMany(s => s.PLATFORM_ID.Split(",")).Distinct().ToList();

                                var workShiftList = repo.GetByQuery<work_shift>(q => workShiftIds.Contains(q.WORK_SHIFT_ID));
                                var personnelList = repo.GetByQuery<personnel_manage>(q => personnelIds.Contains(q.PERSONNEL_ID));
                                var platformList = repo.GetByQuery<platform>(q => platformIds.Contains(q.PLATFORM_ID));

                                dto.Flag = true;
                                dto.WorkDutyQueryDtoList = AutoMapperTool.Map<List<work_duty>, List<WorkDutyQueryDto>>(workDutyList);
                                dto.WorkShiftQueryDtoList = AutoMapperTool.Map<List<work_shift>, List<WorkShiftQueryDTO>>(workShiftList);
                                dto.PersonnelManageQueryDtoList = AutoMapperTool.Map<List<personnel_manage>, List<PersonnelManageQueryDTO>>(personnelList);
                                dto.PlatformQueryDtoList = AutoMapperTool.Map<List<platform>, List<PlatformQueryDTO>>(platformList);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in one warehouse is recorded in that warehouse's message, and
                        // the loop goes on to the next id.
                        dto.Message = whgid + "仓库排班数据获取失败".R() + ":" + ex.Message;
                    }
                }

                workDutyCompositeDto.Add(dto);
            }

            return workDutyCompositeDto;
        }

        /// <summary>
        /// 拆分托盘后替换托盘明细数据
        /// </summary>
        /// <param name="transferID"></param>
        public void ReplaceLpnDetail(string transferID)
        {
            // Only transfer lines that name a source LPN or case are handled.
            var transferDetails = _repo.GetQueryableByQuery<inv_transfer_detail>(d => d.TRANSFER_ID == transferID && (!string.IsNullOrEmpty(d.FROM_LPN_ID) || !string.IsNullOrEmpty(d.FROM_CASE_ID))).ToList();
            var skuids = transferDetails.Select(d => d.SKU_ID);
            // Pallet detail rows are loaded by SKU alone and are matched in memory on the target
            // LPN, the target case and the original SKU.
            var lpnDetailList = _repo.GetByQuery<lpn_detail>(d => skuids.Contains(d.SKU_ID));
            transferDetails.ForEach(transferDetail =>
            {

                var lpnDetail = lpnDetailList.FirstOrDefault(d => d.LPN_ID == transferDetail.TO_LPN_ID && d.CASE_ID == transferDetail.TO_CASE_ID && d.SKU_ID == transferDetail.SKU_ID);
                if (lpnDetail != null)
                {
                    // A matched row is switched to the transfer's target SKU. For example, a row
                    // for SKU A on the target pallet becomes SKU B when the transfer line goes
                    // from A to B.
                    lpnDetail.SKU_ID = transferDetail.TO_SKU_ID;
                    lpnDetail.SKU_NAME = transferDetail.TO_SKU_NAME;
                    lpnDetail.UPDATED_DATE = DateTime.Now;
                    lpnDetail.UPDATED_BY = UserContext.GetLoginUser().UserName;
                    _repo.Update(lpnDetail);
                }
            });
            // The repository updates are saved by the raw unit of work with Commit(true), and then
            // the wrapper also commits.
            _unitofWork.Commit(true);
            _unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 跨仓配送：生成入库单收货并完成出库
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public void CrossWarehouseDelivery(string id)
        {
            // The pick and ship stages further down run only when this level is at least
            // OrderStatus.Picked or OrderStatus.Shipped.
            int releasedToLevel = 60;
            var dbor = new { id };
            // The lock is keyed by the Shipping function and the order id and scoped to the
            // current warehouse. Disposing it at the end of the using block releases it, also when
            // an exception is thrown.
            using (var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("Shipping", dbor.id))
            {
                quantumLockManager.SetWhId(_whModel.WH_GID);
                quantumLockManager.Lock();
                BaseInfoService service = _unity.Resolve<BaseInfoService>();
                var orderMain = _repo.Get<shipping_order>(d => d.SHIPPING_ORDER_ID == dbor.id);
                if (orderMain == null)
                {
                    throw new Exception($"订单{dbor.id}不存在!");
                }
                // Only orders with status 10 and a non-zero total go on.
                if (orderMain.ORDER_STATUS_SC != 10)
                {
                    throw new Exception($"订单{dbor.id}不是开放状态!");
                }
                if (orderMain.TOTAL_ORDER_QTY == 0)
                {
                    throw new Exception($"订单{dbor.id}数量为0!");
                }

                var shippingOrderDetailList = service.GetShippingOrderDetails(new List<string> { dbor.id }, _whModel);
                // The receipt gets one line per shipping order line, with the expected quantity
                // equal to the ordered quantity.
                var receipt = GenerateReceiptInfo(orderMain, shippingOrderDetailList);

                //入库单预处理
                _unitOfWorkWrap.ProhibitCommit();
                // The receipt is created, received, then allocated, picked and shipped against the
                // order. ProhibitCommit has been called just above, so all of these steps are
                // saved together by the commit after ResetCommit.
                var createReceiptProcessor = _unity.Resolve<CreateReceiptProcessor>();
                createReceiptProcessor.PrepareData(new List<ReceiptEditDTO>() { receipt });
                createReceiptProcessor.Create(receipt, "new");
                //入库单收货
                ReceivingProcessor receivingProcessor = _unity.Resolve<ReceivingProcessor>();
                _unity.Resolve<SerialServiceNew>();
                var cacheReceiptRelatedData = _unity.Resolve<CacheReceiptRelatedData>();
                var generaeDetailHistory = _unity.Resolve<DefaultReceivingGenerateDataProcess>();
                cacheReceiptRelatedData.Register(receipt.RECEIPT_ID);
                // The history records to be received are generated for the new receipt;
                // CheckHasRdhs throws when there are none.
                generaeDetailHistory.Init(receipt.RECEIPT_ID, null);
                var rdhs = generaeDetailHistory.GetProcessData();
                CheckHasRdhs(rdhs, receipt.RECEIPT_ID);

                receivingProcessor.InitProcess();
                receivingProcessor.SetProcessData(rdhs);
                // After this call, receivingProcessor.Data holds the receipt histories, whose lots
                // and quantities feed both the lot cache and the pick lines below.
                receivingProcessor.Exceute(receipt.RECEIPT_ID);
                //出库单剩余操作
                var allocationProcessor = _unity.Resolve<AllocationProcessor>();
                var pickProcessor = _unity.Resolve<PickProcessor>();
                var shippingProcessor = _unity.Resolve<ShippingProcessor>();
                var cacheRuleInfo = _unity.Resolve<CacheRuleInfo>();
                allocationProcessor.SetRuleData(cacheRuleInfo);

                var cacheOrderRelatedData = _unity.Resolve<CacheShippingOrderRelatedData>();

                // Only order lines that are not cancelled or closed and still have an open
                // quantity are loaded into the cache.
                var invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };

                cacheOrderRelatedData.Fill(new List<string>() { dbor.id }, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), new List<shipping_order_detail>(), null, null, null, null, null, null, null, n => n.SHIPPING_ORDER_ID == dbor.id && !invalidStatus.Contains(n.ORDER_STATUS_SC) && n.ORDER_QTY > n.ALLOCATED_QTY + n.PICKED_QTY + n.SHIPPED_QTY, null, null, null, null, null, null);

                cacheOrderRelatedData.Register(dbor.id);
                // The lots received above are saved only by the commit at the end: the shipment reads them from here.
                var receivedLots = receivingProcessor.Data.Select(d => d.LOT).Distinct().ToList();
                cacheOrderRelatedData.FillLotAttr(_unitofWork.DataContext.lot_attribute.Local.Where(l => receivedLots.Contains(l.LOT)).ToList());
                var details = cacheOrderRelatedData.GetDetails();

                if (!details.Any())
                    throw new BusinessException("没有需要处理的数据");

                // Auto-commit is turned off on all three processors so that their work stays
                // inside the single commit at the end.
                allocationProcessor.DisabledAutoCommit();
                pickProcessor.DisabledAutoCommit();
                shippingProcessor.DisabledAutoCommit();

                allocationProcessor.SetRelatedData(cacheOrderRelatedData);
                // Allocation is told to skip the pick step; the pick processor handles that step
                // below.
                allocationProcessor.SkipStep = OrderOptionStep.Pick;
                allocationProcessor.IsUsedNewUpdateOrder = true;
                ((OutboundFlowAbstratorProcessor)allocationProcessor).SetOptions(new ShippingOrderOptions() { IsCheckOrderStatus = false });

                pickProcessor.SetRelatedData(cacheOrderRelatedData);
                pickProcessor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true, IsCheckOrderStatus = false });
                pickProcessor.SkipStep = OrderOptionStep.Pick;
                pickProcessor.SetIsProcessIgnoreStatus(true);
                pickProcessor.IsUsedNewUpdateOrder = true;

                shippingProcessor.SetRelatedData(cacheOrderRelatedData);
                // The picks are not saved before the shipment (one commit at the end), so they are shipped in
                // the context, not by SQL, as this service's InitOptions has its processors do.
                shippingProcessor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true, IsCheckOrderStatus = false, IsNoUsingSqlUpdatePick = true });
                shippingProcessor.SkipStep = OrderOptionStep.Shipping;
                shippingProcessor.SetIsProcessIgnoreStatus(true);
                shippingProcessor.IsUsedNewUpdateOrder = true;


                List<ShippingPickDetailQueryDTO> allPick = new List<ShippingPickDetailQueryDTO>();
                // Each SKU's order lines are paired with the received histories of the same SKU,
                // and the pick lines built from them are collected into one list.
                foreach (var gr in details.GroupBy(d => d.SKU_ID))
                {
                    var histories = receivingProcessor.Data.FindAll(d => d.SKU_ID == gr.Key);
                    var pickDetails = GeneratePickDetails(histories, gr.ToList());
                    allPick.AddRange(pickDetails);
                }
                // Allocation runs on the pick lines built from the receipt. Each later processor
                // is given the previous one's PickDetails, so the steps must run in this order.
                allocationProcessor.SetProcessData(allPick);
                allocationProcessor.Exceute(dbor.id);
                if (releasedToLevel >= OrderStatus.Picked)
                {
                    pickProcessor.SetProcessData(allocationProcessor.PickDetails);
                    pickProcessor.Exceute(dbor.id);
                }
                if (releasedToLevel >= OrderStatus.Shipped)
                {
                    shippingProcessor.SetProcessData(pickProcessor.PickDetails);
                    shippingProcessor.Exceute(dbor.id);
                }
                _unitOfWorkWrap.ResetCommit();
                // ResetCommit lifts the earlier ProhibitCommit, so this commit saves the receipt,
                // the receiving, the allocation, the picks and the shipment as one unit.
                _unitOfWorkWrap.Commit();

                UserContext.GetLoginUser();
                UserContext.GetUserCookieSsid();
                // Event logs are sent on a background task only after the commit has succeeded.
                new TaskContextWithWh(_unity).RunAsync(taskUnity =>
                {
                    var messageTool = taskUnity.Resolve<MessageTool>();
                    messageTool.SendEventLog(taskUnity);
                });
            }
        }

        /// <summary>
        /// 创建拣货明细
        /// </summary>
        /// <param name="histories"></param>
        /// <param name="details"></param>
        /// <returns></returns>
        private List<ShippingPickDetailQueryDTO> GeneratePickDetails(List<receipt_detail_history> histories, List<shipping_order_detail> details)
        {
            var pickDetails = new List<ShippingPickDetailQueryDTO>();

            //明细信息
            decimal lastCanReceivedHistoryQty = 0;
            decimal canReceivedDetailQty = 0;
            decimal tempReceivedQty = 0;

            foreach (var history in histories)
            {
                lastCanReceivedHistoryQty = history.RECEIVED_QTY.GetValueOrDefault();
                foreach (var detail in details)
                {
                    // A line's open quantity is ordered minus allocated, picked and shipped, minus
                    // what earlier pick lines in this list have already planned for it.
                    canReceivedDetailQty = CommonMethod.GetDecReduce(detail.ORDER_QTY, detail.ALLOCATED_QTY, detail.PICKED_QTY, detail.SHIPPED_QTY, pickDetails.Where(n => n.ORDER_LINE_ID == detail.LINE_ID)?.Sum(n => n.ALLOCATED_QTY));
                    if (canReceivedDetailQty == 0)
                        continue;
                    var detailPick = new ShippingPickDetailQueryDTO();
                    //临时收货数量
                    tempReceivedQty = lastCanReceivedHistoryQty >= canReceivedDetailQty ? canReceivedDetailQty : lastCanReceivedHistoryQty;
                    detailPick.Extend(detail);
                    detailPick.Extend(history);
                    // Quantities and the order line id are set after both Extend calls, so these
                    // fields always come from this loop.
                    detailPick.ALLOCATED_QTY = tempReceivedQty;
                    detailPick.PICKED_QTY = 0;
                    detailPick.REVIEWED_QTY = 0;
                    detailPick.SHIPPED_QTY = 0;
                    detailPick.ORDER_LINE_ID = detail.LINE_ID;
                    CommonMethod.ClearInDtoUserInfo(detailPick);
                    pickDetails.Add(detailPick);
                    lastCanReceivedHistoryQty = CommonMethod.GetDecReduce(lastCanReceivedHistoryQty, tempReceivedQty);
                    if (lastCanReceivedHistoryQty == 0)
                        break;
                }
                // Stops early once every line has been filled. A used-up history moves on to the
                // next one, so later lines still get quantity.
                if (details.All(d => CommonMethod.GetDecReduce(d.ORDER_QTY, d.ALLOCATED_QTY, d.PICKED_QTY, d.SHIPPED_QTY, pickDetails.Where(n => n.ORDER_LINE_ID == d.LINE_ID)?.Sum(n => n.ALLOCATED_QTY)) <= 0))
                    break;
            }
            return pickDetails;
        }
        /// <summary>
        /// 检查 同步结果是否创建成功
        /// </summary>
        /// <param name="res"></param>
        /// <returns></returns>
        private static string CheckCreate(List<DTO.Other.SyncResult> res)
        {
            // Returns the DATA_ID of the first successful result; when none succeeded, the error
            // message of the first failed result goes into the exception.
            string rid = res.FirstOrDefault(d => d.IS_OK == "Y")?.DATA_ID;

            if (string.IsNullOrEmpty(rid))
            {
                var r = res.FirstOrDefault(d => d.IS_OK == "N");
                throw new Exception("订单创建失败" + r.ERROR_MSG + "!");
            }
            return rid;
        }
        /// <summary>
        /// 检查入库明细数据是否存在
        /// </summary>
        /// <param name="rdhs"></param>
        /// <returns></returns>
        private void CheckHasRdhs(List<DTO.Edit.ReceiptDetailHistoryEditDTO> rdhs, string receiptId = null)
        {
            if (!rdhs.Any())
            {
                var tempMsg = "没有可收货明细数据";
                if (!string.IsNullOrEmpty(receiptId))
                {
                    // With a receipt id, the message gets a label and id prefix; without one, the
                    // format string has no placeholders and the arguments are ignored.
                    tempMsg = "{0}[{1}]" + tempMsg;
                }
                throw new BusinessException(string.Format(tempMsg.R(), "RECEIPT_ID".R(), receiptId));
            }
        }
        /// <summary>
        /// 收货
        /// </summary>
        /// <param name="receiptid"></param>
        private void Receving(string receiptid)
        {
            // Receives the receipt in a child container built from this service's warehouse
            // config. Any failure is logged and thrown again with the receipt id in the message.
            using (var scope = UnityTool.GetCreateChildContainer(_whModel))
            {
                var receiptAppService = scope.Resolve<ReceiptReceivingAppService>();
                var generateProcess = scope.Resolve<DefaultReceivingGenerateDataProcess>();
                try
                {
                    generateProcess.Init(receiptid, null);
                    receiptAppService.SetGenerateProcess(generateProcess);
                    receiptAppService.Receiving(receiptid);
                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex);
                    throw new Exception(string.Format("生成订单:" + receiptid + ",收货失败" + ex.Message));
                }
            }
        }

        /// <summary>
        /// 生成入库信息
        /// </summary>
        /// <param name="orderDTO"></param>
        /// <returns></returns>
        private ReceiptEditDTO GenerateReceiptInfo(shipping_order orderDTO, List<ShippingOrderDetailQueryDTO> shippingOrderDetailList)
        {
            var receiptInfo = new ReceiptEditDTO();
            receiptInfo.EXTERNAL_RECEIPT_ID = orderDTO.SHIPPING_ORDER_ID;  //关联号本身外部入库单ID有重复时会有问题采用出库单ID
            receiptInfo.OWNER_ID = orderDTO.OWNER_ID;  //货主
            // Receipts built here all use the receipt type IP01.
            receiptInfo.RECEIPT_TYPE_SC = "IP01";   //入库类型
            var receiptDetails = new List<ReceiptDetailEditDTO>();
            foreach (var shippingOrderDetail in shippingOrderDetailList)
            {
                ReceiptDetailEditDTO receiptDetail = GenralReceiptDetail(shippingOrderDetail);
                receiptDetails.Add(receiptDetail);
            }
            receiptInfo.ReceiptDetailList = receiptDetails;
            return receiptInfo;
        }

        /// <summary>
        /// 将订单详情转换为入库详情
        /// </summary>
        /// <param name="shippingDetailInfo"></param>
        /// <returns></returns>
        private ReceiptDetailEditDTO GenralReceiptDetail(ShippingOrderDetailQueryDTO shippingDetailInfo)
        {
            var receiptDetailInfo = new ReceiptDetailEditDTO();
            receiptDetailInfo.ExtendEX(shippingDetailInfo);  //订单详情数据
            // The expected quantity is set after ExtendEX, so it always equals the shipping line's
            // ordered quantity.
            receiptDetailInfo.EXPECTED_QTY = shippingDetailInfo.ORDER_QTY;  //入库数
            return receiptDetailInfo;
        }

        /// <summary>
        /// 校验出库单备货确认状态
        /// </summary>
        /// <param name="orderIds"></param>
        private void CheckStockupConfirmComplete(List<string> orderIds)
        {
            // Stock-up and picked quantities are summed over all of the given orders together, not
            // per order.
            var stockUpQty = _repo.GetQueryableByQuery<shipping_stockup_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).Sum(n => n.STOCKUP_QTY);
            var pickQty = _repo.GetQueryableByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).Sum(n => n.PICKED_QTY);

            // The check applies only when there is stock-up. For example, 10 stocked up and 8
            // picked throws, and 0 stocked up always passes.
            if (stockUpQty > 0 && stockUpQty != pickQty)
            {
                throw new BusinessException("出库单未拣货完成");
            }
        }

        /// <summary>
        /// 生成托盘
        /// </summary>
        /// <param name="produceLine"></param>
        /// <param name="lpnType"></param>
        /// <param name="count"></param>
        /// <param name="printTime"></param>
        /// <returns></returns>
        public List<string> GenerateLpn(string produceLine, string lpnType, int count, int printTime)
        {
            //需求更改，systemsetting中LPN_PRODUCE_LINE_TEMPLATE类型的值不再作为lpn的模板
            return AddLpn(produceLine, lpnType, count);
        }

        #region 库房转移单安排





        public void SaveInvAreaMovePlan(InvMoveDetailEditDTO detail)
        {
            // The SKU is checked first. MOVED_UDF1 carries the plan detail key: empty means a new
            // plan line, and otherwise it is the id of the line to update.
            CheckSkuExist(detail);
            if (string.IsNullOrEmpty(detail.MOVED_UDF1))
            {
                AddInvAreaMovePlan(detail);
            }
            else
            {
                UpdateInvAreaMovePlan(detail);
            }
        }


        private void UpdateInvAreaMovePlan(InvMoveDetailEditDTO detail)
        {
            // The SKU name is looked up by the move's owner and the given SKU; an unknown SKU
            // leaves the name null.
            SetSkuName(detail);
            var entity = _repo.GetByID<inv_move_plan_detail>(detail.MOVED_UDF1);
            entity.SKU_ID = detail.SKU_ID;
            entity.SKU_NAME = detail.SKU_NAME;
            entity.PLAN_MOVE_QTY = detail.MOVE_QTY;
            _repo.Update(entity);
            // The change is saved at once through the raw unit of work with Commit(true).
            _unitofWork.Commit(true);
        }

        private void SetSkuName(InvMoveDetailEditDTO detail)
        {
            var move = _repo.GetByID<inv_move>(detail.MOVE_ID);
            var skuEntity = _repo.GetByID<sku>(move.OWNER_ID, detail.SKU_ID);
            detail.SKU_NAME = skuEntity?.SKU_NAME;
        }



        #endregion

        public void DamagedReplacement(string shippingOrderId, string skuId, string replaceLoc, decimal damagedQty, decimal replaceQty, QueryModel replaceInvFilter)
        {
            // The lock is keyed by the Allocate function, the order and the SKU, and uses the
            // retry-three-times condition. The using declaration releases it when the method
            // exits, also when an exception is thrown.
            using var key = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Allocate", shippingOrderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, skuId, default(string), default(string));
            try
            {
                key.SetWhId(CommonMethod.GetWhGid(_unity));
                key.Lock();
                // From here every processor and service change is held back until ResetCommit and
                // Commit at the end, so an exception leaves nothing saved.
                _unitOfWorkWrap.ProhibitCommit();

                #region 获取订单和库存相关数据
                cacheOrderRelatedData.Register(shippingOrderId);
                var order = cacheOrderRelatedData.GetOrder();
                order.CheckExists(Tips.NO_DATA);
                var ownerId = order.OWNER_ID;

                // Replacement stock must be the order owner's stock of this SKU at replaceLoc; an
                // extra filter narrows it only when it has items.
                var queryInvs = _repo.GetQueryableByQuery<vinventory>(p => p.OWNER_ID == ownerId && p.SKU_ID == skuId && p.LOC == replaceLoc);
                if (replaceInvFilter != null && replaceInvFilter.Items.Any())
                {
                    queryInvs = queryInvs.Where(replaceInvFilter);
                }
                var replaceInvs = queryInvs.ToList();
                // 检查换货库存
                replaceInvs.CheckListExists();
                // The replacement quantity may equal, but must not exceed, the total available at
                // the replacement location.
                CheckQty(replaceInvs.Sum(p => p.AVAILABLE_QTY ?? 0), replaceQty, "补酒数量不能大于可用库存量,请检查!");

                var picks = cacheOrderRelatedData.GetPicks()?.Where(p => p.PICKED_QTY > 0).ToList();
                picks.CheckListExists();
                // Only picks with picked quantity count, and the damaged quantity must not exceed
                // their total.
                CheckQty(picks.Sum(p => p.PICKED_QTY ?? 0), damagedQty, "破损数量不能大于拣货量,请检查!");

                // 排序
                picks = picks.OrderByDescending(o => o.CREATED_DATE).ToList();

                #endregion

                #region 准备数据
                // 生成出通知单取消拣货数据
                var cancelPicks = GenerateCancelPicks(picks, damagedQty);
                // 生成移库单
                var invMove = GenerateInvMoveDto(order);
                // The cancelled quantities are moved to the DamagedCargoLoc location. Picks are
                // sorted newest first, so the newest picks are cancelled first. For example, picks
                // of 4 (older) and 6 (newer) with 5 damaged cancel 5 from the newer pick, giving
                // one move line of 5.
                var invMoveDetails = GenerateInvMoveDetails(cancelPicks, invMove.MOVE_ID, "DamagedCargoLoc");
                // 生成补充库存
                var allocateInvs = GenerateInvsByPicks(cancelPicks);
                #endregion



                // 初始化取消拣货和取消分配处理机
                var options = InitOptions();
                // Detail timestamps are not checked, and order updates are allowed, unlike the
                // base options.
                options.IsExecuteDetailTimestamp = false;
                options.ProhibitUpdateOrder = false;
                var pickProcessor = _unity.Resolve<PickProcessor>();
                var allocateProcessor = _unity.Resolve<AllocationProcessor>();
                var invMoveService = _unity.Resolve<InvMoveServiceNew>();
                InitProcess(pickProcessor, options);
                InitProcess(allocateProcessor, options);

                #region 取消拣货和取消分配

                // 取消拣货
                pickProcessor.SetProcessData(cancelPicks);
                // Picking is cancelled before allocation, both on the same cancelled quantities.
                pickProcessor.Cancel(shippingOrderId);

                // 取消分配
                allocateProcessor.SetProcessData(cancelPicks);
                allocateProcessor.Cancel(shippingOrderId);

                // 生成并确认移库单
                invMoveService.Create(invMove);
                // The move's lines and its allocated stock both come from the cancelled picks, so
                // confirming it moves exactly the damaged quantity off the picked locations.
                invMoveService.CreateDetails(invMoveDetails);
                invMoveService.Allocate(allocateInvs);
                invMoveService.Confirm();

                #endregion

                #region 分配和拣货

                // 获取到未完成分配和拣货的订单明细
                var updateOrderDetails = cacheOrderRelatedData.GetDetails().Where(p => p.ORDER_QTY - p.ALLOCATED_QTY - p.PICKED_QTY - p.SHIPPED_QTY > 0).ToList();
                // New pick lines are built from the replacement stock for the order lines left
                // open after the cancellation, up to replaceQty.
                var newPicks = allocateProcessor.GenerateShippingPickDetails(updateOrderDetails, replaceInvs, replaceQty);
                allocateProcessor.SetProcessData(newPicks);
                allocateProcessor.Exceute(shippingOrderId);

                // 把创建的拣货处理拣货
                pickProcessor.SetProcessData(allocateProcessor.PickDetails);
                // The pick processor takes the allocation's output, so the replacement stock is
                // picked in the same call.
                pickProcessor.Exceute(shippingOrderId);

                #endregion

                #region 提交数据保存和记录日志

                _unitOfWorkWrap.ResetCommit();
                // One commit saves the cancellation, the move and the new allocation and picks;
                // the event logs are sent afterwards on a separate task.
                _unitOfWorkWrap.Commit();

                MultiTaskFactory.RunTask(_unity, taskUnity =>
                {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                });

                #endregion

            }
            catch (Exception e)
            {
                // The failure is logged with the serialized exception and then thrown again, so
                // nothing held back by ProhibitCommit is saved.
                LogEx.LogInfo(("订单" + shippingOrderId + "补酒失败,失败原因:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(e)).R());
                throw;
            }
        }

        public void AllocateToPick(string shippingOrderId, string ownerId, string skuId, decimal pickQty, QueryModel invFilter)
        {
            // 构建生成分配和拣货数据处理机
            var generateProcessor = _unity.Resolve<SCM.WMS7.Service.Common.Processor.DefaultAllocateGenerateDataProcess.DefaultAllocateGenerateDataProcess>();

            // 获取库存并判断
            var queryInvs = _repo.GetQueryableByQuery<vinventory>(p => p.OWNER_ID == ownerId && p.SKU_ID == skuId);
            // The optional filter is applied whenever it is not null, even when it has no items.
            if (invFilter != null)
            {
                queryInvs = queryInvs.Where(invFilter);
            }
            var invs = queryInvs.ToList();
            // Throws when no inventory matches, before any allocation data is prepared.
            invs.CheckListExists();

            // 设置数据和执行
            generateProcessor.Init(shippingOrderId, skuId, pickQty, invs);
            var appService = _unity.Resolve<PickAppService>();
            appService.SetGenerateShippingPickDetailProcess(generateProcessor);
            // The app service runs manual allocation and picking with the generate process above,
            // which was given the order, the SKU, the quantity and the inventory.
            appService.ManualAllcationAndPick(shippingOrderId, skuId);
        }

        private void InitProcess(OutboundFlowAbstratorProcessor processor, ShippingOrderOptions options)
        {
            // Each call resolves the order cache from the work context and attaches it to the
            // processor together with the options. Auto-commit is turned off, so the caller's
            // single commit saves the processor's work.
            var cacheOrderData = _unity.Resolve<CacheShippingOrderRelatedData>();
            processor.DisabledAutoCommit();
            processor.SetRelatedData(cacheOrderData);
            processor.SetOptions(options);
            processor.IsUsedNewUpdateOrder = true;
        }

        private InvMoveEditDTO GenerateInvMoveDto(shipping_order order)
        {
            // The move id comes from the INV_MOVE number sequence. The external ids link the move
            // back to the shipping order and its external order id.
            var nextNumService = _unity.Resolve<NextNumGenService>();
            var invMove = new InvMoveEditDTO
                              {
                                  WH_ID = order.WH_ID,
                                  OWNER_ID = order.OWNER_ID,
                                  SKU_OWNER_ID = order.SKU_OWNER_ID,
                                  MOVE_ID = nextNumService.GenNextNumStr("INV_MOVE"),
                                  EXTERNAL_MOVE_ID = order.SHIPPING_ORDER_ID,
                                  EXTERNAL_MOVE_ID2 = order.EXTERNAL_ORDER_ID,
                                  MOVE_STATUS_SC = InvMoveStatus.New,
                                  MOVE_MODE_SC = "RFMove",
                                  MOVE_TYPE_SC = "Normal",
                                  MOVE_REASON_SC = "Optimize",
                                  MOVE_DATE = DateTime.Now
                              };
            // AutoFillModelData fills the model's remaining common fields before the move is
            // created.
            AutoFillModelData(invMove);
            return invMove;
        }

        public void UpdateShippingOrder(ShippingOrderEditDTO orderDto)
        {
            // Loads the order together with its udf, transport, partner, detail, detail udf and
            // detail lot data; CheckShippingOrder then rejects a DTO that disagrees with the
            // stored order.
            var data = _unity.Resolve<ShippingOrderRelatedData>();
            var shippingOrderId = orderDto.SHIPPING_ORDER_ID;
            data.Register(shippingOrderId);
            var order = data.GetOrder();
            CheckShippingOrder(orderDto,order);
            var udf = data.GetUdf();
            var transport = data.GetTransport();
            var parter = data.GetParter();

            // The four header entities are tracked so that the changes made by Extend are saved by
            // the commit at the end.
            _unitOfWorkWrap.Tracking(order);
            _unitOfWorkWrap.Tracking(udf);
            _unitOfWorkWrap.Tracking(transport);
            _unitOfWorkWrap.Tracking(parter);

            SCM.WMS7.DTO.AutoMapper.Extend(udf, orderDto);
            SCM.WMS7.DTO.AutoMapper.Extend(transport, orderDto);
            SCM.WMS7.DTO.AutoMapper.Extend(parter, orderDto);
            // The waybill is changed only when the DTO supplies one.
            if (!string.IsNullOrEmpty(orderDto.WAYBILL_NO))
            {
                order.WAYBILL_NO = orderDto.WAYBILL_NO;
            }

            var details = data.GetDetails();
            var udfs = data.GetDetailUdfs();
            var lots = data.GetDetailLots();
            if (orderDto?.ShippingOrderDetailList != null && orderDto.ShippingOrderDetailList.Any())
            {
                decimal lineId = 0;
                // Incoming lines are grouped by SKU, and only the first line of each group is
                // applied to every stored line of that SKU.
                foreach (var skuKey in orderDto?.ShippingOrderDetailList?.GroupBy(n => n.SKU_ID))
                {
                    var newDetail = skuKey.FirstOrDefault();
                    var oldDetails = details.Where(n => n.SKU_ID == skuKey.Key).ToList();
                    var lineIds = oldDetails?.Select(n => n.LINE_ID).ToList();
                    foreach (var detailUdf in udfs.Where(n => lineIds.Contains(n.LINE_ID)))
                    {
                        // The LINE_ID is saved before Extend and restored after it, so each udf
                        // row stays on its own line whatever the DTO carries.
                        lineId = detailUdf.LINE_ID;
                        SCM.WMS7.DTO.AutoMapper.Extend(detailUdf, newDetail);
                        detailUdf.LINE_ID = lineId;
                    }

                    // Detail udfs are always updated, but lot attributes change only while the
                    // order is still New.
                    if (order.ORDER_STATUS_SC == OrderStatus.New)
                    {
                        foreach (var lot in lots.Where(n => lineIds.Contains(n.LINE_ID)))
                        {
                            lineId = lot.LINE_ID;
                            SCM.WMS7.DTO.AutoMapper.Extend(lot, newDetail);
                            lot.LINE_ID = lineId;
                        }
                    }
                }
            }
            _unitOfWorkWrap.Commit();
        }
    }
}
