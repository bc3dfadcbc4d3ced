/*
 * Supports the receipt (inbound order) service. It converts quantities between units and packs,
 * reads detail lots and detail custom fields, and cancels weighing (pound) records one at a time.
 * It also splits a partly received receipt into a new receipt. Split loads the source order
 * through Init, uses a second ReceiptService to build the new order with Clone, then divides each
 * detail line's quantities between the two orders and commits. The service keeps the current
 * receipt and its cached parts in instance fields, so Init must select the receipt before any
 * other member reads or changes it.
 */
using SCM.WMS7.Service.Common.RelatedData;
using AutoMapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.IocCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.AttributeEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Dapper;
using Quantum.FrameWorkCore.DbContextScopeEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebApi;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Logging;
using SCM.WMS7.Contract.Configration;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库单
    /// </summary>
    public partial class ReceiptService : BaseService, IReceiptService
    {
        /// <summary>
        /// 数量换算
        /// </summary>
        /// <param name="details"></param>
        /// <param name="isToPackQty"></param>
        private void ConvertQty(List<VirtualAdditionQueryDTO> details, bool isToPackQty)
        {
            // When isToPackQty is true, each row's three quantities are divided by PACK_QTY;
            // otherwise they are multiplied by it. For example, ORDER_QTY 24 with PACK_QTY 12
            // becomes 2, and 2 becomes 24 again. The rows in the passed list are changed in place.
            if (isToPackQty)
            {
                foreach (VirtualAdditionQueryDTO item in details)
                {
                    item.ORDER_QTY = item.ORDER_QTY / item.PACK_QTY;
                    item.DISTRIBUTE_QTY = item.DISTRIBUTE_QTY / item.PACK_QTY;
                    item.DISTRIBUTED_QTY = item.DISTRIBUTED_QTY / item.PACK_QTY;
                }
            }
            else
            {
                foreach (VirtualAdditionQueryDTO item in details)
                {
                    item.ORDER_QTY = item.ORDER_QTY * item.PACK_QTY;
                    item.DISTRIBUTE_QTY = item.DISTRIBUTE_QTY * item.PACK_QTY;
                    item.DISTRIBUTED_QTY = item.DISTRIBUTED_QTY * item.PACK_QTY;
                }
            }
        }

        /// <summary>
        /// 查询明细批次
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<ReceiptDetailLotQueryDTO> SearchReceiptDetailLot(SearchParameters seachParameters)
        {
            // The query model key "PC" and the empty extra filter are passed unchanged to the
            // generic query helper, which maps receipt_detail_lot rows to
            // ReceiptDetailLotQueryDTO.
            return _baseDataEx.GetQueryModeList<receipt_detail_lot, ReceiptDetailLotQueryDTO>(seachParameters, string.Empty, null, "PC");
        }

        /// <summary>
        /// 获取明细自定义
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        public List<receipt_detail_udf> GetDetailUdfs(string receiptId)
        {
            // Reads straight from the repository and does not use the service's cached detail
            // custom fields, so it does not need Init first.
            return _repo.GetByQuery<receipt_detail_udf>(n => n.RECEIPT_ID == receiptId);
        }

        /// <summary>
        /// 取消过磅
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<SyncResult> CancelPound(List<string> ids)
        {
            // Each id gets its own result, so one bad id does not stop the others.
            List<SyncResult> results = new List<SyncResult>();
            // All requested pound records are loaded in one query and then matched per id in
            // memory.
            List<receipt_pound_detail> poundDetails = _repo.GetByQuery<receipt_pound_detail>(q => ids.Contains(q.POUND_ID));
            foreach (string id in ids)
            {
                try
                {
                    receipt_pound_detail poundDetail = poundDetails.FirstOrDefault(n => n.POUND_ID == id);
                    if (poundDetail == null)
                    {
                        // An id with no matching pound record is reported as a failed result for
                        // that id through the catch below.
                        throw new BusinessException(C.R("AssetsManager_000018") + ":" + id);
                    }
                    // Only a record still in New status may be cancelled. Any other status fails
                    // that id.
                    if (poundDetail.POUND_STATUS != CommonStatus.New.ToString())
                    {
                        throw new BusinessException(C.R("Billing_000046") + "," + C.R("Inbound_000181") + ":" + id);
                    }
                    // Deleting and committing inside the loop means each successful id is saved on
                    // its own, even if later ids fail.
                    _repo.Delete(poundDetail);
                    _unitofWork.Commit();
                    results.Add(new SyncResult() { IS_OK = "Y", DATA_ID = id });
                }
                catch (Exception ex)
                {
                    // Any exception, including the business checks above, becomes an IS_OK "N"
                    // entry that carries the message.
                    results.Add(new SyncResult() { IS_OK = "N", DATA_ID = id, ERROR_MSG = ex.Message });
                }
            }
            return results;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="receiptId"></param>
        public void Init(string receiptId)
        {
            // If the same receipt is already loaded, it is not read again and its cached parts are
            // kept.
            if (_order != null && _order.RECEIPT_ID == receiptId) return;
            Init(Get(receiptId));
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="receipt"></param>
        public void Init(receipt receipt)
        {
            // A null receipt is accepted and leaves both the id and the order as null.
            _receiptId = receipt?.RECEIPT_ID;
            _order = receipt;
            // Cached parts of the previous receipt are cleared so they are not mixed with the new
            // one.
            Reset();
        }

        /// <summary>
        /// 重置
        /// </summary>
        private void Reset()
        {
            // Clears every cached part of the current receipt. The order itself (_order) and its
            // id are left as they are.
            _udf = null;
            _details = null;
            _detailLots = null;
            _detailUdfs = null;
            _receiptEquipmentDetails = null;
            _receiptDetails = null;
            _receiptDetailHistories = null;
            _receiptDetailHistoryQueryExtendInfo = null;
        }

        /// <summary>
        /// 订单拆分
        /// </summary>
        /// <param name="receiptId"></param>
        public string Split(string receiptId)
        {
            // The source receipt must exist and pass CheckOrderStatus for PartReceived before
            // anything is copied.
            Init(receiptId);
            CheckExist();
            CheckOrderStatus(ReceiptStatus.PartReceived);

            // A second service instance is needed because Clone switches its instance to the new
            // order, while this instance must keep working on the source order.
            ReceiptService cloneService = new ReceiptService(_unity.Resolve<BaseDataServiceEx>(), _unity);
            cloneService.Init(_order);
            // The clone service starts with the source lines. Clone copies each of them into new
            // lines with the same LINE_ID, because CloneLineId is set, and the loops below match
            // the two orders' lines by that id.
            cloneService.Details = Details;
            CloneOptions cloneOptions = new CloneOptions()
            {
                IsAllowDupliate = true,
                CloneExtendOrderId = true,
                CloneExtendOrderId2 = true,
                CloneLineId = true
            };
            // After this call, cloneService._order and its Details refer to the new receipt, and
            // the new records are only staged in the unit of work.
            cloneService.Clone(cloneOptions, receiptId);//保证是一次新的新建订单的操作
            // The id is worked out again from the stored receipts and set on the new order just
            // before the first commit.
            cloneService._order.RECEIPT_ID = CreateSpiltOrderId(receiptId);
            // This commit saves the new receipt with full copies of all lines. The code below then
            // trims the lines on each side.
            _unitofWork.Commit();

            List<receipt_detail> deleteDetail = new List<receipt_detail>();
            List<receipt_detail> deleteCloneDetail = new List<receipt_detail>();
            List<receipt_detail> saveDetail = new List<receipt_detail>();
            List<receipt_detail> saveCloneDetail = new List<receipt_detail>();
            // Setting SYS-10155 for the owner picks the branch. When it is missing or "N", the
            // second loop also resets ORIGINAL_QTY on the new order's lines.
            owner_work_setting WorkSetting = CacheMethod.GetSetting("SYS-10155", _order.OWNER_ID, _unity);
            if (WorkSetting != null && WorkSetting.VALUE != "N")
            {
                foreach (receipt_detail item in Details)
                {
                    // A line with nothing received moves wholly to the new order, so it is deleted
                    // from the source.
                    if (item.RECEIVED_QTY == 0)
                    {
                        deleteDetail.Add(item);
                    }
                    else if (item.RECEIVED_QTY >= item.EXPECTED_QTY)
                    {
                        // A fully received line stays wholly on the source, so its copy is removed
                        // from the new order.
                        deleteCloneDetail.Add(cloneService.Details.FirstOrDefault(n => n.LINE_ID == item.LINE_ID));
                    }
                    else
                    {
                        // For a partly received line the remainder moves to the new order. For
                        // example, expected 10 and received 6 leaves 6 on the source, now marked
                        // Received, and gives the copy an expected quantity of 4.
                        decimal? diffQty = item.EXPECTED_QTY - item.RECEIVED_QTY;
                        item.EXPECTED_QTY = item.RECEIVED_QTY;
                        // This runs after EXPECTED_QTY has been lowered, so ORIGINAL_QTY takes the
                        // received quantity.
                        item.ORIGINAL_QTY = item.EXPECTED_QTY;
                        item.RECEIPT_STATUS_SC = ReceiptStatus.Received;
                        receipt_detail cloneDetail = cloneService.Details.First(n => n.LINE_ID == item.LINE_ID);
                        // In this branch the copy's ORIGINAL_QTY keeps the value cloned from the
                        // source line.
                        cloneDetail.EXPECTED_QTY = diffQty;
                        saveDetail.Add(item);
                        saveCloneDetail.Add(cloneDetail);
                    }
                }
            }
            else
            {
                foreach (receipt_detail item in Details)
                {
                    if (item.RECEIVED_QTY == 0)
                    {
                        deleteDetail.Add(item);
                    }
                    else if (item.RECEIVED_QTY >= item.EXPECTED_QTY)
                    {
                        deleteCloneDetail.Add(cloneService.Details.FirstOrDefault(n => n.LINE_ID == item.LINE_ID));
                    }
                    else
                    {
                        decimal? diffQty = item.EXPECTED_QTY - item.RECEIVED_QTY;
                        item.EXPECTED_QTY = item.RECEIVED_QTY;
                        item.ORIGINAL_QTY = item.EXPECTED_QTY;
                        item.RECEIPT_STATUS_SC = ReceiptStatus.Received;
                        receipt_detail cloneDetail = cloneService.Details.First(n => n.LINE_ID == item.LINE_ID);
                        cloneDetail.EXPECTED_QTY = diffQty;
                        // In this branch the copy's ORIGINAL_QTY follows its new expected
                        // quantity, so in the example above it becomes 4.
                        cloneDetail.ORIGINAL_QTY = cloneDetail.EXPECTED_QTY;
                        saveDetail.Add(item);
                        saveCloneDetail.Add(cloneDetail);
                    }
                }
            }

            // Lines are removed from both in-memory lists, so the total and dimension calculations
            // below only see the lines that remain. They are then deleted from the data context
            // together.
            if (deleteDetail.Count > 0 || deleteCloneDetail.Count > 0)
            {
                List<receipt_detail> deleteList = new List<receipt_detail>(deleteDetail.Count + deleteCloneDetail.Count);
                deleteList.AddRange(deleteDetail);
                deleteList.AddRange(deleteCloneDetail);
                foreach (var item in deleteDetail)
                {
                    Details.Remove(item);
                }
                foreach (var item in deleteCloneDetail)
                {
                    cloneService.Details.Remove(item);
                }
                _unitofWork.DataContext.receipt_detail.RemoveRange(deleteList);
            }
            // The putaway status is checked before the order is forced to Received.
            UpdateOrderPTStatus();
            // The source order is closed as Received no matter how its lines were divided.
            UpdateOrderStatus(ReceiptStatus.Received);

            if (saveDetail.Count > 0)
            {
                // Only the lines whose quantities changed get their dimensions and amounts
                // calculated again, on each side.
                CalcDetailDimension(saveDetail);
                CalcDetailAmount(saveDetail);
            }
            if (saveCloneDetail.Count > 0)
            {
                cloneService.CalcDetailDimension(saveCloneDetail);
                cloneService.CalcDetailAmount(saveCloneDetail);
            }
            // Both orders' totals are calculated again from their remaining lines before the
            // second commit saves the division.
            CalcOrderTotalQty(true);
            cloneService.CalcOrderTotalQty(true);
            _unitofWork.Commit();
            // The operation log entry is written for the new receipt.
            cloneService.SaveOperation("Inbound_000182", true, "{1}");//操作日志

            // The caller receives the id of the new receipt.
            return cloneService._order.RECEIPT_ID;
        }

        /// <summary>
        /// 更新订单状态
        /// </summary>
        /// <param name="status"></param>
        private void UpdateOrderStatus(int status)
        {
            // Besides setting the order status, the process step whose EXECUTE_RPSTEP_SC equals
            // the status is closed. Its start time is kept if one is already set.
            _order.RECEIPT_STATUS_SC = status;
            receipt_process_list receiptProcesses = AllProcess.FirstOrDefault(n => n.EXECUTE_RPSTEP_SC == status);
            if (!receiptProcesses.EXECUTE_B_DATE.HasValue)
            {
                receiptProcesses.EXECUTE_B_DATE = DateTime.Now;
            }
            receiptProcesses.EXECUTE_E_DATE = DateTime.Now;
            receiptProcesses.PROCESS_STATUS = ProcessStatus.Complete;
            receipt_process receiptProcess = GetProcess();
            // The operation flow on the process header is worked out again from all process steps
            // after this step has been completed.
            receiptProcess.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(_order.RECEIPT_ID, receiptProcess.RECEIPT_OPERATION_FLOW, AllProcess, "IN", false);
        }

        /// <summary>
        /// 更新订单上架状态
        /// </summary>
        private void UpdateOrderPTStatus()
        {
            // Nothing happens unless putaway is in Processing.
            if (_order.PT_STATUS_SC == PutawayStatus.Processing)
            {
                //如果上架数量明细有一条还是新建/处理中，订单不能修改为上架完成
                if (_repo.GetByQuery<putaway_detail>(n => n.RECEIPT_ID == _order.RECEIPT_ID).Any(n => n.PT_STATUS_SC == PutawayStatus.New || n.PT_STATUS_SC == PutawayStatus.Processing))
                {
                    return;
                }
                _order.PT_STATUS_SC = PutawayStatus.Complete;
                receipt_process_list receiptProcessPutaway = AllProcess.FirstOrDefault(n => n.EXECUTE_RPSTEP_SC == ReceiptStep.Putaway);
                // If the receiving process has no putaway step, the order is still marked
                // complete, but no step is closed.
                if (receiptProcessPutaway == null) return;
                if (!receiptProcessPutaway.EXECUTE_B_DATE.HasValue)
                {
                    receiptProcessPutaway.EXECUTE_B_DATE = DateTime.Now;
                }
                receiptProcessPutaway.EXECUTE_E_DATE = DateTime.Now;
                receiptProcessPutaway.PROCESS_STATUS = ProcessStatus.Complete;
            }
        }

        /// <summary>
        /// 克隆核心
        /// </summary>
        /// <param name="options"></param>
        private void Clone(CloneOptions options, string oldOrderId)
        {
            // CheckDuplicate receives the options, and this call passes IsAllowDupliate set to
            // true.
            CheckExist();
            CheckDuplicate(options);
            // A new settings cache is created and registered for the owner with SYS-10001 before
            // any mapping happens.
            _sysSetting = new CacheSysSetting(_unity);
            _sysSetting.Register(_order.OWNER_ID, new string[] { "SYS-10001" });

            ReceiptEditDTO receiptDto = new ReceiptEditDTO();
            // The order, transport, trade partner and custom fields are mapped one after another
            // into a single DTO. The new order and its related records are all built from this
            // DTO.
            receiptDto = WmsAutoMapper.Mapper.Map(_order, receiptDto);
            receiptDto = WmsAutoMapper.Mapper.Map(GetTransport(), receiptDto);
            receiptDto = WmsAutoMapper.Mapper.Map(GetTradePartner(), receiptDto);

            #region 拆分单用初代框架的自定义赋值方式

            receiptDto = WmsAutoMapper.Mapper.Map(Udf, receiptDto);

            #endregion 拆分单用初代框架的自定义赋值方式

            owner_rp_setting ownerRpSetting = GetOwnerRpSetting(receiptDto);

            // The DTO's receipt id is replaced before the related records are mapped from it, so
            // they all carry the new id.
            receiptDto.RECEIPT_ID = CreateSpiltOrderId(oldOrderId);

            // The owner's receiving process steps are read in SEQ_NO order, and that order becomes
            // the step order of the new receipt.
            var ownerRpSettingDetails = _repo.GetQueryableByQuery<owner_rp_setting_list>(d => d.ORPS_GUID == ownerRpSetting.ORPS_GUID, false).OrderBy(o => o.SEQ_NO).ToList();
            CheckOwnerRpSetting(ownerRpSetting, ownerRpSettingDetails);

            receipt newOrder = new receipt();
            WmsAutoMapper.Mapper.Map(receiptDto, newOrder);

            // The new order starts as a new manual receipt. Flags, totals, inbound id, receipt
            // date and expense charge date are cleared, and the external ids are kept only when
            // the options ask for them.
            newOrder.RECEIPT_STATUS_SC = ReceiptStatus.New;
            newOrder.PT_STATUS_SC = PutawayStatus.New;
            newOrder.RECEIPT_FROM_SC = "FromManual";

            newOrder.IS_ACTIVE = "Y";
            newOrder.IS_ATTACHMENT = "N";
            newOrder.IS_BILLING = "N";
            newOrder.IS_EDI_SYNC_FLG = "N";
            newOrder.IS_GENERATE_QC = "N";
            newOrder.TOTAL_AMOUNT = 0;
            newOrder.TOTAL_EXPECTED_QTY = 0;
            newOrder.TOTAL_GROSS_WGT = 0;
            newOrder.TOTAL_NET_WGT = 0;
            newOrder.TOTAL_PUTAWAY_QTY = 0;
            newOrder.TOTAL_RECEIVED_QTY = 0;
            newOrder.TOTAL_REJECTED_QTY = 0;
            newOrder.TOTAL_VOLUME = 0;
            if (!options.CloneExtendOrderId)
            {
                newOrder.EXTERNAL_RECEIPT_ID = string.Empty;
            }
            if (!options.CloneExtendOrderId2)
            {
                newOrder.EXTERNAL_RECEIPT_ID2 = string.Empty;
            }
            newOrder.INBOUND_ID = string.Empty;
            newOrder.RECEIPT_DATE = null;
            newOrder.EXPENSE_CHARGE_DATE = null;

            _baseDataEx.AutoFillModelData(newOrder, true);//创建用户

            receipt_arrival newOrderArrival = new receipt_arrival();
            newOrderArrival = WmsAutoMapper.Mapper.Map(GetArrival(), newOrderArrival);
            // The arrival record is copied from the source arrival and then given the new receipt
            // id.
            newOrderArrival.RECEIPT_ID = newOrder.RECEIPT_ID;
            _baseDataEx.AutoFillModelData(newOrderArrival, true);//创建用户

            receipt_transport newOrderTransport = new receipt_transport();
            newOrderTransport = WmsAutoMapper.Mapper.Map(receiptDto, newOrderTransport);
            _baseDataEx.AutoFillModelData(newOrderTransport, true);//创建用户

            receipt_trade_partner newOrderTradePartner = new receipt_trade_partner();
            newOrderTradePartner = WmsAutoMapper.Mapper.Map(receiptDto, newOrderTradePartner);
            _baseDataEx.AutoFillModelData(newOrderTradePartner, true);//创建用户

            receipt_udf newOrderUdf = new receipt_udf();
            newOrderUdf = WmsAutoMapper.Mapper.Map(receiptDto, newOrderUdf);
            _baseDataEx.AutoFillModelData(newOrderUdf, true);//创建用户

            // The process switches for the new order come from the owner's receiving process
            // setting, not from the source order.
            receipt_process newProcess = new receipt_process()
            {
                WH_ID = newOrder.WH_ID,
                RECEIPT_ID = newOrder.RECEIPT_ID,
                IS_RECEIPT_ARRIVAL = ownerRpSetting.IS_ARRIVAL,
                IS_RECEIPT_PREQC = ownerRpSetting.IS_PREQC,
                IS_RECEIPT_PALLETIZED = ownerRpSetting.IS_PALLETIZED,
                IS_RECEIPT_QC = ownerRpSetting.IS_QC,
                IS_RECEIPT_PTQC = ownerRpSetting.IS_PTQC,
                IS_RECEIPT_PUTAWAY = ownerRpSetting.IS_PUTAWAY,
                RECEIPT_OPERATION_FLOW = ownerRpSetting.RECEIPT_OPERATION_FLOW,
                ORPS_GUID = ownerRpSetting.ORPS_GUID
            };
            _baseDataEx.AutoFillModelData(newProcess);

            List<receipt_process_list> newProcessDetails = new List<receipt_process_list>();
            var dictinoary = CommonMethod.GetSysCodeDictonary("ExecuteRpStep", _unity, null);
            foreach (var item in ownerRpSettingDetails)
            {
                receipt_process_list processList = new receipt_process_list()
                {
                    WH_ID = newOrder.WH_ID,
                    GUID = CommonMethod.GenerateGUID(),
                    RECEIPT_ID = newOrder.RECEIPT_ID,
                    SEQ_NO = item.SEQ_NO,
                    EXECUTE_RPSTEP_SC = item.EXECUTE_STEP_SC,
                    EXECUTE_RPSTEP_DESCR = item.EXECUTE_STEP_DESCR,
                    PROCESS_STATUS = ProcessStatus.New,
                };

                // The step that matches ReceiptStatus.New is marked complete with the current
                // time, because the new order already counts as created.
                if (item.EXECUTE_STEP_SC.Equals(ReceiptStatus.New))
                {
                    processList.PROCESS_STATUS = ProcessStatus.Complete;
                    processList.EXECUTE_B_DATE = DateTime.Now;
                    processList.EXECUTE_E_DATE = DateTime.Now;
                }
                // When the ExecuteRpStep code dictionary has the step code, its text replaces the
                // description taken from the owner setting.
                if (dictinoary.ContainsKey(processList.EXECUTE_RPSTEP_SC.ToString()))
                {
                    processList.EXECUTE_RPSTEP_DESCR = dictinoary[processList.EXECUTE_RPSTEP_SC.ToString()];
                }
                _baseDataEx.AutoFillModelData(processList);
                newProcessDetails.Add(processList);
            }
            // The operation flow is worked out again from the new steps, with the source receipt
            // id passed in.
            newProcess.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(_order.RECEIPT_ID, newProcess.RECEIPT_OPERATION_FLOW, newProcessDetails, "IN", true);

            List<receipt_detail> newDetails = new List<receipt_detail>();
            List<receipt_detail_lot> newDetailLots = new List<receipt_detail_lot>();
            List<receipt_detail_udf> newDetailUdfs = new List<receipt_detail_udf>();
            List<lpn> newLpns = new List<lpn>();
            // Details still returns the source order's lines at this point, so the copies must be
            // made before Init switches orders.
            foreach (var item in Details)
            {
                CloneDetail(options, newOrder, item, newDetails, newDetailLots, newDetailUdfs, newLpns);
            }

            // Init runs Reset, so the caches are filled with the new records only after it. Later
            // reads of Details, Udf and lots on this instance then return the new order's data.
            Init(newOrder);
            #region 拆分单用初代框架的自定义赋值方式

            _details = newDetails;
            _udf = newOrderUdf;
            _detailLots = newDetailLots;
            _detailUdfs = newDetailUdfs;

            #endregion 拆分单用初代框架的自定义赋值方式

            // The header records are inserted one by one and the lists are added in bulk. LPN
            // copies are added only when there are any.
            _repo.Insert(newOrder);
            _repo.Insert(newOrderArrival);
            _repo.Insert(newOrderTransport);
            _repo.Insert(newOrderTradePartner);
            _repo.Insert(newOrderUdf);
            _repo.Insert(newProcess);

            _unitofWork.DataContext.receipt_process_list.AddRange(newProcessDetails);
            _unitofWork.DataContext.receipt_detail.AddRange(newDetails);
            _unitofWork.DataContext.receipt_detail_lot.AddRange(newDetailLots);
            _unitofWork.DataContext.receipt_detail_udf.AddRange(newDetailUdfs);
            if (newLpns.Count > 0)
            {
                _unitofWork.DataContext.lpns.AddRange(newLpns);
            }

            var udfService = _unity.Resolve<UdfMethod>();//保存自定义数据
            #region 拆分单用初代框架的自定义赋值方式

            // Custom data is written from the mapped DTO into the same data context. Clone does
            // not commit; the caller saves everything.
            udfService.SaveUdfData(newOrder, receiptDto, _unitofWork.DataContext);

            #endregion 拆分单用初代框架的自定义赋值方式
        }

        /// <summary>
        /// The id of a new split receipt, numbered as OutboundInfoService.CalcNewOrderId numbers
        /// split shipping orders: "base-01" when no split exists yet, otherwise the highest stored
        /// "base-NN" plus 1 (two digits up to 09).
        /// </summary>
        private string CreateSpiltOrderId(string orderId)
        {
            // Only the text before the first "-" is used as the base, so "R100-02" gives the base
            // "R100".
            string ordernum = orderId.Split('-')[0];
            string partOrder = "-01";
            // The existing split ids are sorted as strings and the largest is taken. With ids
            // "R100", "R100-01" and "R100-03", the largest is "R100-03".
            receipt max = _repo.GetByQuery<receipt>(x => x.RECEIPT_ID == ordernum || x.RECEIPT_ID.StartsWith(ordernum + "-"), true)?.OrderByDescending(d => d.RECEIPT_ID)?.FirstOrDefault();
            // If the largest id is the base itself with no "-", the result stays base plus "-01".
            if (max != null && max.RECEIPT_ID.Contains("-"))
            {
                int num = Convert.ToInt32(max.RECEIPT_ID.Split('-')[1]);
                ordernum = max.RECEIPT_ID.Split('-')[0];
                // Numbers below 9 get a leading zero, so 3 gives "-04" and 9 gives "-10".
                partOrder = num < 9 ? $"-0{num + 1}" : $"-{num + 1}";
            }
            return ordernum + partOrder;
        }
    }
}
