/*
 * Splits an outbound shipping order into a new order that holds its unshipped remainder, and
 * closes a shipping order together with its pick, stock-up and process rows. Splitting runs in a
 * fixed order. The header is copied and reset under a new suffixed id, then the unshipped detail
 * lines are copied with reduced quantities and re-summed totals, then the process steps are cloned
 * to the new id. Save then adds all the rows to the unit-of-work context. Closing edits the loaded
 * entities in place and writes event-log snapshots on background tasks, plus OMS status messages
 * for orders from OMS. Neither path calls SaveChanges itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Outbound;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Utility.ModelUtility;
using Quantum.Utility.CoreUtility;
using SCM.Message.DTO.WMSDTO;
using Microsoft.EntityFrameworkCore;


namespace SCM.WMS7.Service.Implement
{
    public partial class SplitAndCloseOfShippingOrder : BaseService
    {

        /// <summary>
        /// The data context is used directly for adding the split order's rows and for wave_detail
        /// lookups, while the CRUD repositories serve the queries by order id.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        private CrudRepository<shipping_order> _shippingOrderCrud;
        private CrudRepository<shipping_process_list> _shippingProcessListCrud;
        private CrudRepository<shipping_pick_detail> _shippingPickDetailCrud;
        private CrudRepository<shipping_stockup_detail> _shippingStockupDetailCrud;
        private OutboundFunction _function;
        /// <summary>
        /// Used by AssembleDetailInfo for the owner setting lookup; Close takes its own context
        /// argument instead.
        /// </summary>
        private IWmsWorkContext _unity;

        public SplitAndCloseOfShippingOrder(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitofWork,
            CrudRepository<shipping_order> shippingOrderCrud,
            CrudRepository<shipping_process_list> shippingProcessListCrud,
            CrudRepository<shipping_pick_detail> shippingPickDetailCrud,
            CrudRepository<shipping_stockup_detail> shippingStockupDetailCrud,
            OutboundFunction function)
        {
            _unity = unity;
            _unitofWork = unitofWork;
            _shippingOrderCrud = shippingOrderCrud;
            _shippingProcessListCrud = shippingProcessListCrud;
            _shippingPickDetailCrud = shippingPickDetailCrud;
            _shippingStockupDetailCrud = shippingStockupDetailCrud;
            _function = function;
        }

        /// <summary>
        /// Marks the order, its details, pick details and stock-up details as Closed, and completes
        /// the Closed process step. It then logs snapshots. It issues no save, so the changes only
        /// persist if the caller saves the same context.
        /// </summary>
        private void Close(shipping_order shippingOrdermodel, IWmsWorkContext unity, DTO_LOGIN_USER_INFO user, string userssid)
        {
            // Captured before the status is overwritten, because the snapshot below includes
            // detail lines only when the order had already reached Shipped.
            int orginOrderStatus = shippingOrdermodel.ORDER_STATUS_SC;
            shippingOrdermodel.ORDER_STATUS_SC = CommonStatus.Closed;
            foreach (var item in shippingOrdermodel.shipping_order_detail)
            {
                item.ORDER_STATUS_SC = CommonStatus.Closed;
            }

            foreach (var item in _shippingPickDetailCrud.GetByQuery(q =>
                q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList())
            {
                item.ORDER_STATUS_SC = CommonStatus.Closed;
            }

            foreach (var item in _shippingStockupDetailCrud.GetByQuery(q =>
                q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList())
            {
                item.STOCKUP_STATUS_SC = CommonStatus.Closed;
            }

            // Only the first process row whose step is Closed is completed; if none exists, the
            // order is still closed without a process update.
            shipping_process_list processList = _shippingProcessListCrud.GetByQuery(d =>
                                                                                 d.ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID
                                                                                 && d.EXECUTE_OPSTEP_SC == CommonStatus.Closed).FirstOrDefault();
            if (processList != null)
            {
                processList.PROCESS_STATUS = ProcessStatus.Complete;
                processList.EXECUTE_B_DATE = DateTime.Now;
                processList.EXECUTE_E_DATE = DateTime.Now;
            }
            shippingOrdermodel.CLOSED_DATE = DateTime.Now;
            // The DTO is built after the status change, so the logged snapshot and the OMS payload
            // both carry the Closed status and the new CLOSED_DATE.
            var shippingDto = shippingOrdermodel.MapData<shipping_order, ShippingOrderEditDTO>(new ShippingOrderEditDTO());
            shipping_transport transPort = shippingOrdermodel.shipping_transport;
            shipping_trade_partner tradePartner = shippingOrdermodel.shipping_trade_partner;
            shipping_udf orderudf = shippingOrdermodel.shipping_udf;
            if (transPort != null)
                WmsAutoMapper.Mapper.Map(transPort, shippingDto);
            if (tradePartner != null)
                WmsAutoMapper.Mapper.Map(tradePartner, shippingDto);
            if (orderudf != null)
                WmsAutoMapper.Mapper.Map(orderudf, shippingDto);
            // Example: an order that was Shipped or later when Close began gets its detail lines
            // in the snapshot; an order still below Shipped is logged header-only.
            if (orginOrderStatus >= OrderStatus.Shipped)
            {
                shippingDto.ShippingOrderDetailList = AutoMapperTool.Map<List<shipping_order_detail>,
            List<ShippingOrderDetailEditDTO>>(shippingOrdermodel.shipping_order_detail.ToList());
            }
            // The task is started and not awaited, so Close returns before the log entry is
            // written; it works only on the already-mapped DTO.
            new ScopedTask(() =>
            {
                // 记录出库单关闭的执行快照
                MessageTool.SaveEventLog("WMS", C.R("出库单关闭"),
                    Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(shippingDto, false), user, userssid, null, null, null, null,
                    null, false, false);
            }).Start();

            // 如果该订单来源是OMS，则需要更新OMS订单的状态
            if (shippingDto.ORDER_FROM_SC == "FromOms" && !string.IsNullOrEmpty(shippingDto.OUTBOUND_ID))
            {
                // The status group and the sync flag are read here on the caller's context, not
                // inside the background task.
                var group = _function.GetShippingOrderOMSStatusGroup(unity, shippingDto.SHIPPING_ORDER_ID);
                var isApiSyncTransData = CommonMethod.IsApiSyncTransData(unity, shippingDto.OWNER_ID);
                var msgDataObj = new ShippingOrderMessageDTO();
                // The entity is mapped before the background task starts, so the task does not
                // read the tracked order while the caller goes on using the context.
                AutoMapperTool.Map(shippingOrdermodel, msgDataObj);
                if (transPort != null)
                    AutoMapperTool.Map(transPort, msgDataObj);
                if (tradePartner != null)
                    AutoMapperTool.Map(tradePartner, msgDataObj);
                if (orderudf != null)
                    AutoMapperTool.Map(orderudf, msgDataObj);
                new ScopedTask(() =>
                {
                    // The positional string list is serialized as the payload of the OMS status
                    // event; its OUTBOUND_ID and order id come from the snapshot DTO.
                    var jsonObj = new List<string> { "SHIPPING", "30", shippingDto.OUTBOUND_ID, shippingDto.ORDER_STATUS_SC.ToString(), "O", user.UserID, "", "", isApiSyncTransData.ToString(), shippingDto.SHIPPING_ORDER_ID };
                    // 记录出库单关闭后，记录OMS订单状态的执行快照
                    MessageTool.SaveEventLog("OMS", C.R("OMS订单状态更新"),
                        JsonConvert.JsonSerializer(jsonObj, false), user, userssid, null, null, group, shippingDto.OUTBOUND_ID, null, true, false);

                    // These fields are set on the pre-mapped copy inside the task, so the tracked
                    // entity is never touched from the background thread.
                    msgDataObj.OPERATION_TYPE = "O";
                    msgDataObj.OMS_ORDER_STATUS = "30";
                    msgDataObj.USER_ID = user.UserID;

                    MessageTool.SaveEventLog("OMS", C.R("WMS发货订单DATA"),
                        JsonConvert.JsonSerializer(msgDataObj, false), user, userssid, null, null, group, shippingDto.OUTBOUND_ID, null, false, false);
                }).Start();
            }
        }

        /// <summary>
        /// Builds and stages a new order for the unshipped remainder and returns its new id.
        /// AssembleHeardInfo must run first: it replaces the id and zeroes the totals that
        /// AssembleDetailInfo then re-sums. The process rows also take that new id.
        /// </summary>
        private string Spilt(shipping_order shippingOrder)
        {
            // Runs only when the source order is flagged as not in a wave yet still carries a wave
            // id, to settle which of the two is right.
            if (shippingOrder.IS_WAVE == "N"
                && !string.IsNullOrWhiteSpace(shippingOrder.WAVE_ID))
                CheckWaveDetail(shippingOrder);

            ShippingOrderEditDTO shippingOrderDTO = new ShippingOrderEditDTO
            { SHIPPING_ORDER_ID = shippingOrder.SHIPPING_ORDER_ID };
            AssembleHeardInfo(shippingOrder, shippingOrderDTO);
            AssembleDetailInfo(shippingOrder, shippingOrderDTO);

            ShippingProcessEditDTO processDTO = null;
            List<ShippingProcessListEditDTO> processListDTOs = null;
            AssembleProcess(shippingOrderDTO.SHIPPING_ORDER_ID, shippingOrder, ref processDTO, ref processListDTOs);

            Save(shippingOrderDTO, processDTO, processListDTOs);
            return shippingOrderDTO.SHIPPING_ORDER_ID;
        }

        private void CheckWaveDetail(shipping_order order)
        {
            // If a wave_detail row links this order to its wave, the flag is corrected to Y.
            // Otherwise the stale wave id and wave action id are cleared from the source order.
            if (_unitofWork.DataContext.wave_detail.Where(q => q.WAVE_ID == order.WAVE_ID
            && q.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).AsNoTracking().Any())
            {
                order.IS_WAVE = "Y";
                return;
            }
            order.IS_WAVE = "N";
            order.WAVE_ACTION_ID = null;
            order.WAVE_ID = null;
        }

        /// <summary>
        /// Only adds entities to the context. The header DTO is mapped separately into the order,
        /// transport, trade partner and udf rows, and the detail list is mapped three times into
        /// detail, lot and detail-udf rows.
        /// </summary>
        private void Save(ShippingOrderEditDTO shippingOrderDTO, ShippingProcessEditDTO processDTO, List<ShippingProcessListEditDTO> processListDTOs)
        {
            var shippingOrder = AutoMapperTool.Map<ShippingOrderEditDTO, shipping_order>(shippingOrderDTO);
            _unitofWork.DataContext.shipping_order.Add(shippingOrder);
            var transportEditModel = AutoMapperTool.Map<ShippingOrderEditDTO, shipping_transport>(shippingOrderDTO);
            _unitofWork.DataContext.shipping_transport.Add(transportEditModel);
            var tradePartnerEditModel = AutoMapperTool.Map<ShippingOrderEditDTO, shipping_trade_partner>(shippingOrderDTO);
            _unitofWork.DataContext.shipping_trade_partner.Add(tradePartnerEditModel);
            var udfEditModel = AutoMapperTool.Map<ShippingOrderEditDTO, shipping_udf>(shippingOrderDTO);
            _unitofWork.DataContext.shipping_udf.Add(udfEditModel);
            if (processDTO != null)
            {
                var processEditModel = AutoMapperTool.Map<ShippingProcessEditDTO, shipping_process>(processDTO);
                _unitofWork.DataContext.shipping_process.Add(processEditModel);
            }
            // Process rows are added only when the source order had any, since AssembleProcess
            // leaves the list null otherwise.
            if (processListDTOs != null && processListDTOs.Any())
            {
                var processListEditModel = AutoMapperTool.Map<List<ShippingProcessListEditDTO>, List<shipping_process_list>>(processListDTOs);
                _unitofWork.DataContext.shipping_process_list.AddRange(processListEditModel);
            }

            var shippingDetailEditModel = AutoMapperTool.Map<List<ShippingOrderDetailEditDTO>, List<shipping_order_detail>>(shippingOrderDTO.ShippingOrderDetailList);
            _unitofWork.DataContext.shipping_order_detail.AddRange(shippingDetailEditModel);

            var shippingdetaillot = AutoMapperTool.Map<List<ShippingOrderDetailEditDTO>, List<shipping_detail_lot>>(shippingOrderDTO.ShippingOrderDetailList);
            _unitofWork.DataContext.shipping_detail_lot.AddRange(shippingdetaillot);

            var shippingdetaildudf = AutoMapperTool.Map<List<ShippingOrderDetailEditDTO>, List<shipping_detail_udf>>(shippingOrderDTO.ShippingOrderDetailList);
            _unitofWork.DataContext.shipping_detail_udf.AddRange(shippingdetaildudf);

            // The wave row depends on the IS_WAVE value of the entity mapped from the split DTO,
            // not the source order's flag.
            if (shippingOrder.IS_WAVE == "Y")
                _unitofWork.DataContext.wave_detail.Add(CreateWaveDetail(shippingOrder));
        }

        /// <summary>
        /// Gives the order the next line number in its wave. Example: if the wave's stored rows
        /// have LINE_IDs 1, 2 and 5, the new row gets 6.
        /// </summary>
        private wave_detail CreateWaveDetail(shipping_order order)
        {
            int newLineNo = 1; //波次区分区递增单号数量

            // Read with AsNoTracking, so only rows already in the database count toward the
            // maximum.
            List<wave_detail> waveDetails = _unitofWork.DataContext.wave_detail
                .Where(q => q.WAVE_ID == order.WAVE_ID).AsNoTracking().ToList();
            var waveDetail = new wave_detail
            {
                WAVE_ID = order.WAVE_ID,
                SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID,
                LINE_ID = waveDetails.Max(m => m.LINE_ID) + newLineNo
            };

            return waveDetail;
        }

        /// <summary>
        /// Clones the source order's process steps and process header onto newOrderId. A ref
        /// parameter stays null when the source has no matching data.
        /// </summary>
        private void AssembleProcess(string newOrderId, shipping_order shippingOrder, ref ShippingProcessEditDTO processDTO, ref List<ShippingProcessListEditDTO> processListDTOs)
        {
            if (shippingOrder.shipping_process_list?.Any() == true)
            {
                processListDTOs = new List<ShippingProcessListEditDTO>();
                AutoMapperTool.Map(shippingOrder.shipping_process_list, processListDTOs);
                processListDTOs.ForEach(x =>
                {
                    int _seqNoNew = 10;
                    // Each cloned step gets a fresh 32-hex-digit GUID so it does not collide with
                    // the source row.
                    x.GUID = Guid.NewGuid().ToString("N");
                    x.ORDER_ID = newOrderId;
                    x.PROCESS_STATUS = x.SEQ_NO == _seqNoNew ? ProcessStatus.Complete : ProcessStatus.New;
                    //设置需要执行的分割批次的操作
                    if (x.EXECUTE_OPSTEP_SC == OrderStatus.New)
                    {
                        x.PROCESS_STATUS = ProcessStatus.Complete;
                        x.EXECUTE_B_DATE = DateTime.Now;
                        x.EXECUTE_E_DATE = DateTime.Now;
                    }
                    else
                    {
                        x.PROCESS_STATUS = ProcessStatus.New;
                        x.EXECUTE_B_DATE = null;
                        x.EXECUTE_E_DATE = null;
                    }

                    AutoFillModelData(x);
                });
            }

            if (shippingOrder.shipping_process != null)
            {
                processDTO = new ShippingProcessEditDTO();
                AutoMapperTool.Map(shippingOrder.shipping_process, processDTO);
                processDTO.ORDER_ID = newOrderId;
                // The operation flow is recomputed from the cloned steps (statuses just reset), so
                // the header matches the new order's progress.
                processDTO.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(newOrderId, processDTO.ORDER_OPERATION_FLOW,
                    AutoMapperTool.Map<List<ShippingProcessListEditDTO>,
                    List<shipping_process_list>>(processListDTOs), "OT", true);
                AutoFillModelData(processDTO);
            }
        }
        /// <summary>
        /// Copies only lines below Shipped and turns each into a fresh line for the remaining
        /// quantity. It resets per-line progress and adds the line's values into the header totals
        /// that AssembleHeardInfo zeroed.
        /// </summary>
        private void AssembleDetailInfo(shipping_order shippingOrder, ShippingOrderEditDTO shippingOrderDTO)
        {
            var newShippingOrderDetailList = shippingOrder.shipping_order_detail?.Where(q => q.ORDER_STATUS_SC < OrderStatus.Shipped);
            // A split with nothing left to ship is rejected with a business exception before
            // anything is staged.
            if (!(newShippingOrderDetailList?.Any() == true)) throw new BusinessException("出库订单没有未发货明细");
            AutoMapperTool.Map(newShippingOrderDetailList, shippingOrderDTO.ShippingOrderDetailList);

            // The owner setting decides below whether weight and volume totals are summed into the
            // header.
            var ownerSettingModel = CacheMethod.GetSetting("SYS-10016", shippingOrderDTO.OWNER_ID, _unity);
            List<ShippingOrderDetailEditDTO> newShippingOrderDetailEditDTOs = new List<ShippingOrderDetailEditDTO>();
            foreach (var orderDetailDTO in shippingOrderDTO.ShippingOrderDetailList)
            {
                ShippingOrderDetailEditDTO detailDTO = new ShippingOrderDetailEditDTO();
                AutoMapperTool.Map(orderDetailDTO, detailDTO);
                detailDTO.ORDER_STATUS_SC = OrderStatus.New.ToString();
                detailDTO.STOCKUP_STATUS_SC = CommonStatus.New.ToString();
                detailDTO.PREALLOCATED_QTY = 0;
                detailDTO.PICKED_QTY = 0;
                detailDTO.REVIEWED_QTY = 0;
                detailDTO.ALLOCATED_QTY = 0;
                detailDTO.STOCKUP_QTY = 0;
                detailDTO.REP_QTY = 0;
                detailDTO.REP_CONFIRM_QTY = 0;
                // Example: ordered 10, shipped 4 gives a new ORDER_QTY of 6; ORIGINAL_QTY also
                // becomes 6, and with a GROSS_WGT of 2.5 the line's TOTAL_GROSS_WGT is 15.
                detailDTO.ORDER_QTY = detailDTO.ORDER_QTY - CommonMethod.GetDecValue(detailDTO.SHIPPED_QTY);
                detailDTO.ORIGINAL_QTY = detailDTO.ORDER_QTY;
                detailDTO.SHIPPED_QTY = 0;
                detailDTO.TOTAL_GROSS_WGT = CommonMethod.GetDecMultiply(detailDTO.GROSS_WGT, detailDTO.ORDER_QTY);
                detailDTO.TOTAL_NET_WGT = CommonMethod.GetDecMultiply(detailDTO.NET_WGT, detailDTO.ORDER_QTY);
                detailDTO.TOTAL_VOLUME = CommonMethod.GetDecMultiply(detailDTO.VOLUME, detailDTO.ORDER_QTY);
                shippingOrderDTO.TOTAL_ORIGINAL_QTY = CommonMethod.GetDecPlus(shippingOrderDTO.TOTAL_ORIGINAL_QTY, detailDTO.ORIGINAL_QTY);
                shippingOrderDTO.TOTAL_ORDER_QTY = CommonMethod.GetDecPlus(shippingOrderDTO.TOTAL_ORDER_QTY, detailDTO.ORDER_QTY);
                shippingOrderDTO.TOTAL_CASE_QTY = CommonMethod.GetDecPlus(shippingOrderDTO.TOTAL_CASE_QTY, detailDTO.CASE_QTY);
                shippingOrderDTO.TOTAL_AMOUNT = CommonMethod.GetDecPlus(shippingOrderDTO.TOTAL_AMOUNT, detailDTO.TOTAL_AMOUNT);
                if ("Y".Equals(ownerSettingModel?.VALUE))
                {
                    shippingOrderDTO.TOTAL_GROSS_WGT = CommonMethod.GetDecPlus(shippingOrderDTO.TOTAL_GROSS_WGT, detailDTO.TOTAL_GROSS_WGT);
                    shippingOrderDTO.TOTAL_NET_WGT = CommonMethod.GetDecPlus(shippingOrderDTO.TOTAL_NET_WGT, detailDTO.TOTAL_NET_WGT);
                    shippingOrderDTO.TOTAL_VOLUME = CommonMethod.GetDecPlus(shippingOrderDTO.TOTAL_VOLUME, detailDTO.TOTAL_VOLUME);
                }
                // The filtered sequence is lazy and is re-evaluated for each lookup. The lot and
                // udf values come from the source line with the same LINE_ID.
                var detailLot = newShippingOrderDetailList.FirstOrDefault(x => x.LINE_ID == detailDTO.LINE_ID)?.shipping_detail_lot;
                if (detailLot != null) AutoMapperTool.Map(detailLot, detailDTO);
                var detailUdf = newShippingOrderDetailList.FirstOrDefault(x => x.LINE_ID == detailDTO.LINE_ID)?.shipping_detail_udf;
                if (detailUdf != null) AutoMapperTool.Map(detailUdf, detailDTO);
                detailDTO.SHIPPING_ORDER_ID = shippingOrderDTO.SHIPPING_ORDER_ID;
                AutoFillModelData(detailDTO);
                newShippingOrderDetailEditDTOs.Add(detailDTO);
            }

            shippingOrderDTO.ShippingOrderDetailList = newShippingOrderDetailEditDTOs;
            // Counts distinct SKUs, so two remaining lines for one SKU give a SKU_COUNT of 1.
            shippingOrderDTO.SKU_COUNT = newShippingOrderDetailEditDTOs.Select(n => n.SKU_ID).Distinct().Count();
        }

        /// <summary>
        /// The next split-order id for an id of the form "base" or "base-NN", numbered as
        /// OutboundInfoService.CalcNewOrderId numbers them: the highest stored "base-NN" plus 1,
        /// two digits below 10; "base-01" when no split exists yet.
        /// </summary>
        private string CreateSpiltOrderId(string orderId)
        {
            // Everything after the first dash is dropped. For example, "SO100-03" gives the base
            // "SO100" and a search over "SO100" and every "SO100-…" id.
            var ordernum = orderId.Split('-')[0];
            var partOrder = "-01";
            var max = _shippingOrderCrud.GetByQuery(x => x.SHIPPING_ORDER_ID == ordernum || x.SHIPPING_ORDER_ID.StartsWith(ordernum + "-"), true)?.OrderByDescending(d => d.SHIPPING_ORDER_ID)?.FirstOrDefault();
            if (max != null && max.SHIPPING_ORDER_ID.Contains("-"))
            {
                // Example: a highest id of "SO100-03" yields "SO100-04", and "SO100-09" yields
                // "SO100-10". A suffix that is not numeric makes Convert.ToInt32 throw.
                var num = Convert.ToInt32(max.SHIPPING_ORDER_ID.Split('-')[1]) + 1;
                partOrder = num < 10 ? $"-0{num}" : $"-{num}";
            }
            return ordernum + partOrder;
        }

        /// <summary>
        /// Copies the source header and its trade partner, transport and udf parts, and gives the
        /// copy the next split id. It then resets status, wave, printing and billing fields so the
        /// split order starts as new and unallocated.
        /// </summary>
        private void AssembleHeardInfo(shipping_order shippingOrder, ShippingOrderEditDTO shippingOrderDTO)
        {
            AutoMapperTool.Map(shippingOrder, shippingOrderDTO);
            AutoMapperTool.Map(shippingOrder.shipping_trade_partner, shippingOrderDTO);
            AutoMapperTool.Map(shippingOrder.shipping_transport, shippingOrderDTO);
            AutoMapperTool.Map(shippingOrder.shipping_udf, shippingOrderDTO);

            // The DTO still holds the source id at this point; it is replaced here, so all later
            // steps in Spilt use the new id.
            shippingOrderDTO.SHIPPING_ORDER_ID = CreateSpiltOrderId(shippingOrderDTO.SHIPPING_ORDER_ID);

            shippingOrderDTO.ORDER_FROM_SC = "FromManual"; //分割的订单来源是手动 
            shippingOrderDTO.ORDER_STATUS_SC = CommonStatus.New.ToString();
            shippingOrderDTO.PREALLOCATED_STATUS_SC = CommonStatus.New.ToString();
            shippingOrderDTO.STOCKUP_STATUS_SC = CommonStatus.New.ToString();
            shippingOrderDTO.SHIPPING_STATUS_SC = CommonStatus.New.ToString();
            shippingOrderDTO.WAVE_ACTION_ID = string.Empty;
            shippingOrderDTO.WAVE_ID = string.Empty;
            shippingOrderDTO.WAYBILL_NO = string.Empty;
            shippingOrderDTO.SO_ID = string.Empty;
            shippingOrderDTO.LOC_CONVERGE = string.Empty;
            // The totals are zeroed so that AssembleDetailInfo can sum them from the remaining
            // lines alone.
            shippingOrderDTO.TOTAL_ALLOCATED_QTY = 0;
            shippingOrderDTO.TOTAL_AMOUNT = 0;
            shippingOrderDTO.TOTAL_CASE_QTY = 0;
            shippingOrderDTO.TOTAL_GROSS_WGT = 0;
            shippingOrderDTO.TOTAL_INVOICE_AMOUNT = 0;
            shippingOrderDTO.TOTAL_NET_WGT = 0;
            shippingOrderDTO.TOTAL_ORDER_QTY = 0;
            shippingOrderDTO.TOTAL_ORIGINAL_QTY = 0;
            shippingOrderDTO.TOTAL_PICKED_QTY = 0;
            shippingOrderDTO.TOTAL_PREALLOCATED_QTY = 0;
            shippingOrderDTO.TOTAL_REVIEWED_QTY = 0;
            shippingOrderDTO.TOTAL_SHIPPED_QTY = 0;
            shippingOrderDTO.TOTAL_STOCKUP_QTY = 0;
            shippingOrderDTO.TOTAL_REP_QTY = 0;
            shippingOrderDTO.TOTAL_REP_CONFIRM_QTY = 0;
            shippingOrderDTO.TOTAL_VOLUME = 0;

            // The split order starts outside any wave, with every print, sync, billing and cancel
            // flag reset.
            shippingOrderDTO.IS_WAVE = "N";
            shippingOrderDTO.IS_CANCEL = "N";
            shippingOrderDTO.IS_BILLING = "N";
            shippingOrderDTO.IS_EDI_SYNC = "N";
            shippingOrderDTO.IS_EDI_SYNC_T = "N";
            shippingOrderDTO.IS_INVOICE_PRINT = "N";
            shippingOrderDTO.IS_PRINT = "N";
            shippingOrderDTO.IS_RECEIPT_PRINT = "N";

            shippingOrderDTO.ACTUAL_SHIP_DATE = null;
            shippingOrderDTO.EXPENSE_CHARGE_DATE = null;
            shippingOrderDTO.CLOSED_DATE = null;
            shippingOrderDTO.CREATED_DATE = null;
            shippingOrderDTO.REQUEST_ARRIVAL_DATE = null;
            // 分割订单后, 那么订单日期和感觉日期是分割前的日期(产品确认后)
            shippingOrderDTO.ORDER_DATE = shippingOrder.ORDER_DATE;
            shippingOrderDTO.REQUEST_SHIP_DATE = shippingOrder.REQUEST_SHIP_DATE;
            AutoFillModelData(shippingOrderDTO);
            shippingOrderDTO.SetDefaultValueForNoCopy();
        }
    }
}
