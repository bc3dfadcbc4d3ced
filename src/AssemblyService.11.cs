/*
 * Confirms assembly put-away for a batch of assembly lines, creates or reuses assembly orders for
 * an OMS order, and pushes assembly progress to OMS. BatchAssemblyPutawayConfirm keeps its request
 * in _putawayDto and runs check and load helpers in a fixed order; they share state through fields
 * such as _assemblyDetails, _orders, _processData and _processPutawayDetails. It then writes
 * put-away rows, detail and order status, and inventory postings inside one database transaction,
 * order by order. WriteOmsMessage rereads the current order's lines and BOM lines and saves an
 * event log row carrying positional parameters; IsFromOms decides whether that push happens at
 * all.
 */
using AutoMapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.DataContracts;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Tools.EFEx.PSort;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.ReportDispatch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateLot;
using SCM.WMS7.Service.Common.Processor.RetrieveAllocate;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.VAS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class AssemblyService : BaseVasService, IAssemblyService, IHasGenerateLot
    {
        #region 入口函数
        
        /// <summary>
        /// 批量组装上架确认
        /// </summary>
        /// <param name="putawayDto"></param>
        /// <returns></returns>
        public WebApiResult BatchAssemblyPutawayConfirm(AssemblyPutawayDetailQueryDTO putawayDto)
        {
            // Kept in a field because later helpers read it instead of taking a parameter;
            // BuildPutawayDetails takes the target TO_LOC from it.
            _putawayDto = putawayDto;
            try
            {
                // The location check runs before anything is loaded, and the order lookup runs
                // after the details are loaded, since the status filter below needs both lists.
                CheckLoc();
                GetAssemblyDetail();
                CheckDetails();
                GetAssemblyOrder();

                // Only orders in one of these three statuses stay, and details of any other order
                // are dropped. For example, with details on orders A1 and A2 where A2 is not in
                // these statuses, only A1's details go on.
                var canPutawayStatus = new List<int> { AssemblyOrderStatus.PartAssemlby, AssemblyOrderStatus.Assemlby, AssemblyOrderStatus.PartPutaway };
                _orders = _orders.Where(s => canPutawayStatus.Contains(s.ASSEMBLY_STATUS)).ToList();
                var ids = _orders.Select(s => s.ASSEMBLY_ID).ToList();
                _assemblyDetails = _assemblyDetails.Where(s => ids.Contains(s.ASSEMBLY_ID)).ToList();

                // CheckDetails runs a second time so its checks also apply to the list narrowed by
                // order status.
                CheckDetails();

                // This sequence depends on order: BuildPutawayDetails iterates _processData, so
                // BuildPorcessDetails has to run before it.
                GetExistPutawayDetails();
                CheckPutawayQty();
                BuildPorcessDetails();
                BuildPutawayDetails();
                
                // Thrown before the transaction opens; the outer catch turns it into an "N" result
                // with this message.
                if (!_processPutawayDetails.Any())
                    throw new BusinessException("无需要处理的数据");

                using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // Distinct order ids, so each order is processed once no matter how many
                        // of its lines are put away.
                        var processIds = _processPutawayDetails.Select(s => s.ASSEMBLY_ID).Distinct().ToList();

                        var orderList = _orders.Where(s => processIds.Contains(s.ASSEMBLY_ID)).ToList();
                        foreach (var order in orderList)
                        {
                            var tempProcessPutawayDetail = _processPutawayDetails.Where(s => s.ASSEMBLY_ID == order.ASSEMBLY_ID).ToList();
                                
                            // Runs once for each order before that order's lines are handled; the
                            // status update and the log entry below act on that order.
                            Init(order);
                            _unitofWork.DataContext.assembly_putaway_detail.AddRange(tempProcessPutawayDetail);
                            // PutawayDetails gathers lines across every order in the batch, while
                            // the AddRange above only queues them on the data context.
                            PutawayDetails.AddRange(tempProcessPutawayDetail);
                            foreach (var ptdmodel in tempProcessPutawayDetail)
                            {
                                // Matches on ASSEMBLY_DETAIL_NUM alone. First throws if no key
                                // matches, and a match exists for each line because every put-away
                                // line was built from a _processData key.
                                var detail = _processData.Keys.First(s => s.ASSEMBLY_DETAIL_NUM == ptdmodel.ASSEMBLY_DETAIL_NUM);
                                UpdateDetailStatus(detail, ptdmodel.PUTAWAY_QTY.GetValueOrDefault());

                                //inventory
                                var tpd = WmsAutoMapper.Mapper.Map<putaway_task_detail>(ptdmodel);
                                // The mapped task row's quantity and target lot are overwritten
                                // with the put-away line's values, so the inventory calls post
                                // PUTAWAY_QTY into LOT/KEY_LOT.
                                tpd.PUTAWAY_QTY = ptdmodel.PUTAWAY_QTY;
                                tpd.TO_LOT = ptdmodel.LOT;
                                tpd.TO_KEY_LOT = ptdmodel.KEY_LOT;
                                
                                // Three postings per line in this order: a "Y" call typed
                                // PutawayTask, the put-away transaction record with a zero amount,
                                // then an "N" call typed Putaway, both stored-procedure calls
                                // using the same quantity.
                                _invTransRecord.ExecuteSpInventory(_unitofWork, tpd, "putaway_task_detail", "Y", InvOperationType.PutawayTask, CommonMethod.GetDecValue(ptdmodel.PUTAWAY_QTY));
                                _invTransRecord.InsertPutawayInvTrans(_unity, _unitofWork, tpd, decimal.Zero);
                                _invTransRecord.ExecuteSpInventory(_unitofWork, tpd, "putaway_task_detail", "N", InvOperationType.Putaway, CommonMethod.GetDecValue(ptdmodel.PUTAWAY_QTY));
                            }
                            // The order status is set only after all of this order's lines have
                            // been posted.
                            UpdateOrderStatus(AssemblyOrderStatus.Putaway, true);

                            //operationlog
                            _operationLogProcessor.UdfLog(new UdfOperationInfo
                            {
                                BussnessId = _assemblyOrder.ASSEMBLY_ID,
                                OperationModule = OperationModule.ASSEMBLY,
                                OperationLog = "#VAS_000089#",
                            });
                        }

                        // Both commits are needed: the unit of work saves the pending rows inside
                        // the open transaction, and the transaction commit makes them durable.
                        _unitofWork.Commit();
                        trans.Commit();

                        return new WebApiResult { EXEC_RESULT = "Y", ERROR_MSG = "VAS_000090".R() };
                    }
                    catch (Exception ex)
                    {
                        // Rollback discards every order in the batch, not just the one that
                        // failed. The exception is rethrown with its message only.
                        trans.Rollback();
                        throw new BusinessException(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure ends here, validation errors included, so the method reports
                // errors as an "N" result and never throws to the caller.
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = ex.Message };
            }
        }
        #endregion
        #region 私有函数
        
        /// <summary>
        /// 过滤已关闭组装工单的明细
        /// </summary>
        /// <param name="assemblyDetailList"></param>
        /// <returns></returns>
        private List<assembly_detail> FilterCloseOrder(List<assembly_detail> assemblyDetailList)
        {
            // A null or empty input comes back unchanged, without a query.
            if (assemblyDetailList == null || !assemblyDetailList.Any())
            {
                return assemblyDetailList;
            }

            var orderIds = assemblyDetailList.Select(p => p.ASSEMBLY_ID).Distinct().ToList();
            // One query covers all distinct order ids and returns only those whose order is
            // Closed.
            var orderIdList = _repo.GetQueryableByQuery<assembly_order>(p =>
                    orderIds.Contains(p.ASSEMBLY_ID) && p.ASSEMBLY_STATUS == AssemblyOrderStatus.Closed)
                .Select(p => p.ASSEMBLY_ID).ToList();

            if (orderIdList == null || !orderIdList.Any())
            {
                return assemblyDetailList;
            }

            // For example, details on A1 and A2 with A2 closed leave only the A1 details.
            assemblyDetailList = assemblyDetailList.Where(p => !orderIdList.Contains(p.ASSEMBLY_ID)).ToList();

            return assemblyDetailList;
        }

        /// <summary>
        /// Throws when the lines of one LPN belong to more than one assembly order. The message
        /// joins the ids, e.g. "[A1,A2]". A null or empty list passes.
        /// </summary>
        private void CheckLpnInMutliOrder(List<assembly_detail> assemblyDetailList,string lpnId)
        {
            if (assemblyDetailList == null || !assemblyDetailList.Any())
            {
                return;
            }

            var assemblyIds = assemblyDetailList.Select(p => p.ASSEMBLY_ID).Distinct().ToList();
            if (assemblyIds.Count > 1)
            {
                throw new BusinessException(("托盘" + lpnId + "存在多个订单中[" + string.Join(",", assemblyIds) + "],请检查!").R());
            }
        }

        /// <summary>
        /// 设置组装批号
        /// </summary>
        /// <param name="generateLot"></param>
        public void SetGenerateLot(IGenerateLot generateLot)
        {
            // Stored for later use by this service's lot generation.
            _generateLot = generateLot;
        }

        /// <summary>
        /// 处理制令单
        /// </summary>
        private void ProcessManufacturePlan()
        {
            // Nothing happens when there is no plan or its status code is 40.
            if (ManufacturePlan == null || ManufacturePlan.MANUFACTURE_PLAN_STATUS_SC == 40)
            {
                return;
            }

            // The end date is set on the plan service before Completed is called, so it is in
            // place when that call runs; the linked requirement is completed after the plan.
            _planService.MANUFACTURE_END_DATE = DateTime.Now;
            _planService.Completed(ManufacturePlan.MANUFACTURE_PLAN_ID);
            _requirementService.Completed(ManufacturePlan.MANUFACTURE_REQUIRED_ID);
        }
        
        /// <summary>
        /// 推送组装进度
        /// </summary>
        private void SendFinishDetailMessageToOms()
        {
            // Only orders that IsFromOms accepts are pushed.
            if (!IsFromOms())
            {
                return;
            }
            
            // WriteOmsMessage is handed to ScopedTask.Run rather than called inline. It ignores
            // the task's container and builds its own child container.
            ScopedTask.Run(taskUnity =>
            {
                WriteOmsMessage();
            });
        }

        private void WriteOmsMessage()
        {
            // A child container with its own repository; the using declaration disposes it when
            // the method returns. _assemblyOrder and _wh must already be set.
            using var scope = SCM.WMS7.Service.Tools.UnityTool.GetCreateChildContainer(ref _wh);
            var repo = scope.Resolve<CrudRepositoryBase>();
            // Fresh rows for the current order are read here, outside the try, so failures in
            // these reads are not caught by the logging catch below.
            var assemblyDetailList = repo.GetByQuery<assembly_detail>(p => p.ASSEMBLY_ID == _assemblyOrder.ASSEMBLY_ID);
            var assemblyBomDetailList = repo.GetByQuery<assembly_bom_detail>(p => p.ASSEMBLY_ID == _assemblyOrder.ASSEMBLY_ID);
            
            try
            {
                // Status is 20 unless total assembled BOM quantity reaches total BOM quantity,
                // then 30. Example: BOM quantities 10 and 5 with assembled 10 and 5 give 15 >= 15,
                // so 30; assembled 10 and 4 give 14, so 20. With no BOM lines both sums are 0, so
                // 30.
                int stauts = 20;
                if (assemblyBomDetailList.Sum(p => p.ASSEMBLED_QTY)>= assemblyBomDetailList.Sum(n=>n.ASSEMBLY_BOM_QTY))
                {
                    stauts = 30;
                }

                var omsAssemblyOrDisassemblyOrderDetailArgs = new List<OmsAssemblyOrDisassemblyOrderDetailArgs>()
                {
                    new OmsAssemblyOrDisassemblyOrderDetailArgs
                    {
                        // One summary entry for the whole order. A null OMS_LINE_ID throws here
                        // and ends in the logging catch, and WorkCompleteQty is the total
                        // ASSEMBLY_QTY over all lines.
                        LineId = _assemblyOrder.OMS_LINE_ID.Value,
                        OwnerId = _assemblyOrder.OWNER_ID,
                        SkuId = _assemblyOrder.SKU_ID,
                        WorkCompleteQty = assemblyDetailList.Sum(p=>p.ASSEMBLY_QTY).Value
                    }
                };
                
                var omsAssemblyDetailArgs = new List<OmsAssemblyDetailArgs>();
                // Each assembly line is copied field by field into one OMS detail entry.
                if (assemblyDetailList != null && assemblyDetailList.Any())
                {
                    foreach (var aod in assemblyDetailList)
                    {
                        var omsDetail = new OmsAssemblyDetailArgs
                        {
                            WorkOrderId = _assemblyOrder.OMS_ORDER_ID,
                            LineId = _assemblyOrder.OMS_LINE_ID.Value,
                            WmsId =aod.ASSEMBLY_ID,
                            WmsLineId =aod.LINE_ID,
                            WhId = aod.WH_ID,
                            PtStatusSc = aod.PT_STATUS_SC,
                            OwnerId = aod.OWNER_ID,
                            SkuId = aod.SKU_ID,
                            SkuName = aod.SKU_NAME,
                            AssemblyQty = aod.ASSEMBLY_QTY,
                            Loc = aod.LOC,
                            LpnId = aod.LPN_ID,
                            CaseId = aod.CASE_ID,
                            Lot = aod.LOT,
                            KeyLot = aod.KEY_LOT,
                            LotAttr01 = aod.LOT_ATTR01,
                            LotAttr02 = aod.LOT_ATTR02,
                            LotAttr03 = aod.LOT_ATTR03,
                            LotAttr04 = aod.LOT_ATTR04,
                            LotAttr05 = aod.LOT_ATTR05,
                            LotAttr06 = aod.LOT_ATTR06,
                            LotAttr07 = aod.LOT_ATTR07,
                            LotAttr08 = aod.LOT_ATTR08,
                            LotAttr09 = aod.LOT_ATTR09,
                            LotAttr10 = aod.LOT_ATTR10,
                            LotAttr11 = aod.LOT_ATTR11,
                            LotAttr12 = aod.LOT_ATTR12,
                            LotAttr13 = aod.LOT_ATTR13,
                            LotAttr14 = aod.LOT_ATTR14,
                            LotAttr15 = aod.LOT_ATTR15,
                            LotAttr16 = aod.LOT_ATTR16,
                            LotAttr17 = aod.LOT_ATTR17,
                            LotAttr18 = aod.LOT_ATTR18,
                            LotAttr19 = aod.LOT_ATTR19,
                            LotAttr20 = aod.LOT_ATTR20,
                            LotAttr21 = aod.LOT_ATTR21,
                            LotAttr22 = aod.LOT_ATTR22,
                            LotAttr23 = aod.LOT_ATTR23,
                            LotAttr24 = aod.LOT_ATTR24,
                            LotAttr25 = aod.LOT_ATTR25,
                            LotAttr26 = aod.LOT_ATTR26,
                            LotAttr27 = aod.LOT_ATTR27,
                            LotAttr28 = aod.LOT_ATTR28,
                            LotAttr29 = aod.LOT_ATTR29,
                            LotAttr30 = aod.LOT_ATTR30,
                            FactoryCode = aod.FACTORY_CODE,
                            StorageLocation = aod.STORAGE_LOCATION,
                            SkuProperty = aod.SKU_PROPERTY,
                            ReceiptLineId = aod.RECEIPT_LINE_ID,
                            ReceiptId = aod.RECEIPT_ID,
                            ExternalLot = aod.EXTERNAL_LOT,
                            ProduceDate = aod.PRODUCE_DATE,
                            ExpireDate = aod.EXPIRE_DATE,
                            PackId = aod.PACK_ID,
                            VendorId = aod.VENDOR_ID,
                            ReceiptDate = aod.RECEIPT_DATE,
                            AssemblyDudf1 = aod.ASSEMBLY_DUDF1,
                            AssemblyDudf2 = aod.ASSEMBLY_DUDF2,
                            AssemblyDudf3 = aod.ASSEMBLY_DUDF3,
                            AssemblyDudf4 = aod.ASSEMBLY_DUDF4,
                            AssemblyDudf5 = aod.ASSEMBLY_DUDF5,
                            AssemblyDudf6 = aod.ASSEMBLY_DUDF6,
                            AssemblyDudf7 = aod.ASSEMBLY_DUDF7,
                            AssemblyDudf8 = aod.ASSEMBLY_DUDF8,
                            AssemblyDudf9 = aod.ASSEMBLY_DUDF9,
                            AssemblyDudf10 = aod.ASSEMBLY_DUDF10,
                            AssemblyDremark = aod.ASSEMBLY_DREMARK,
                            CreatedDate = aod.CREATED_DATE,
                            CreatedBy = aod.CREATED_BY,
                            UpdatedDate = aod.UPDATED_DATE,
                            UpdatedBy = aod.UPDATED_BY,
                            SkuOwnerId =aod.SKU_OWNER_ID
                        };

                        omsAssemblyDetailArgs.Add(omsDetail); 
                    }
                }

                // The parameter list is positional, so the order of these Adds fixes each value's
                // slot in the serialized array: a type tag, the computed status, the OMS order id,
                // the assembly status, the user id, then three JSON lists. The last list is always
                // empty.
                var eventParams = new List<string>();
                eventParams.Add("ASSEMBLY_ORDER");
                eventParams.Add(stauts.ToString());
                eventParams.Add(_assemblyOrder.OMS_ORDER_ID);
                eventParams.Add(AssemblyOrderStatus.Assemlby.ToString());
                eventParams.Add(_user.UserID);
                eventParams.Add(JsonConvert.JsonSerializer(omsAssemblyOrDisassemblyOrderDetailArgs));
                eventParams.Add(JsonConvert.JsonSerializer(omsAssemblyDetailArgs));
                eventParams.Add(JsonConvert.JsonSerializer(new List<OmsDisassemblyDetailArgs>()));

                // The event is stored with the warehouse and the OMS order id as business id,
                // rather than sent directly.
                MessageTool.SaveEventLog("VAS_000092".R(),
                    "VAS_000093".R(), JsonConvert.JsonSerializer(eventParams),
                    _user, UserContext.GetUserSessionID(), whGid: _wh.WH_GID, bussnessId: _assemblyOrder.OMS_ORDER_ID, wh: _wh);
            }
            catch (Exception e)
            {
                // Failures are only logged with the order and OMS ids; nothing is rethrown, so the
                // push never fails the caller.
                LogEx.LogError(string.Format("VAS_000094".R(), _assemblyOrder.ASSEMBLY_ID, _assemblyOrder.OMS_ORDER_ID, e.Message, e.InnerException));
            }
        }

        /// <summary>
        /// 检测当前订单是否来自OMS
        /// </summary>
        /// <returns></returns>
        private bool IsFromOms()
        {
            // True only when the source is OmsPc or WEBOMS (case-sensitive compare) and an OMS
            // order id is present.
            if (!string.IsNullOrWhiteSpace(_assemblyOrder.ORDER_FROM_SC))
            {
                if (_assemblyOrder.ORDER_FROM_SC.Equals(VasFrom.OmsPc.ToString()) ||
                    _assemblyOrder.ORDER_FROM_SC.Equals(VasFrom.WEBOMS.ToString()))
                {
                    return !string.IsNullOrEmpty(_assemblyOrder.OMS_ORDER_ID);
                }
            }

            return false;
        }
        #endregion

        /// <summary>
        /// OMS组装工单创建
        /// </summary>
        /// <param name="assemblyOrderList"></param>
        /// <param name="param"></param>
        public List<string> BatchCreateAssemblyOrder(List<AssemblyOrderEditDTO> assemblyOrderList, AssemblyOrderParameter param)
        {
            var omsAssemblyOrderIds = new List<string>();
            // The OMS order id comes from the first item, and existing orders are loaded once for
            // that id. Items carrying a different OMS_ORDER_ID therefore never match an existing
            // order and are always added.
            var omsOrderId = assemblyOrderList.First().OMS_ORDER_ID;
            var trans = _unitofWork.DataContext.Database.BeginTransaction();
            var oldAssemblyOrders = _repo.GetByQuery<assembly_order>(n => n.OMS_ORDER_ID == omsOrderId);

            try
            {
                foreach (var item in assemblyOrderList)
                {
                    // An existing order is reused when both the OMS order id and the line id
                    // (converted to decimal) match. The returned ids follow input order.
                    var assemblyOrder =
                        oldAssemblyOrders.FirstOrDefault(n =>
                            n.OMS_ORDER_ID == item.OMS_ORDER_ID && n.OMS_LINE_ID == Convert.ToDecimal(item.OMS_LINE_ID));

                    if (assemblyOrder == null)
                    {
                        omsAssemblyOrderIds.Add(AddAssemblyOrder(item, param));
                    }
                    else
                    {
                        omsAssemblyOrderIds.Add(assemblyOrder.ASSEMBLY_ID);
                        LogEx.LogInfo(string.Format("VAS_000095".R(), item.OMS_ORDER_ID, item.OMS_LINE_ID, assemblyOrder.ASSEMBLY_ID));
                    }
                }
                // New orders are saved only after every item succeeds, so one failing item rolls
                // back the whole batch.
                _unitofWork.Commit();
                trans.Commit();
                return omsAssemblyOrderIds;
            }
            catch (Exception e)
            {
                trans.Rollback();
                // The transaction is rolled back and the error rethrown with a formatted message.
                // The finally block disposes the transaction on both paths.
                throw new BusinessException(string.Format("VAS_000096".R(), e.Message));
            }
            finally
            {
                trans.Dispose();
            }
        }

        /// <summary>
        /// 构建上架明细: one put-away line for each assembly line of _processData with the quantity
        /// BuildPorcessDetails gave it, from the line's stock to the target TO_LOC, laid out as the
        /// single put-away lays it out; the lines are confirmed at once (Complete).
        /// </summary>
        private void BuildPutawayDetails()
        {
            // Rebuilt from scratch on each call, so only _processData's current contents become
            // put-away lines.
            _processPutawayDetails = new List<assembly_putaway_detail>();
            foreach (var pair in _processData)
            {
                var sourceDetail = pair.Key;
                var putawayDetail = new assembly_putaway_detail
                {
                    WH_ID = sourceDetail.WH_ID,
                    ASSEMBLY_PICK_ID = _genService.GenNextNumStr("ASSEMBLY_PICK_DETAIL", null),
                    ASSEMBLY_ID = sourceDetail.ASSEMBLY_ID,
                    ASSEMBLY_DETAIL_NUM = sourceDetail.ASSEMBLY_DETAIL_NUM,
                    LINE_ID = sourceDetail.LINE_ID,
                    PT_STATUS_SC = PutawayStatus.Complete.ToString(),
                    OWNER_ID = sourceDetail.OWNER_ID,
                    SKU_OWNER_ID = sourceDetail.SKU_OWNER_ID,
                    SKU_ID = sourceDetail.SKU_ID,
                    SKU_NAME = sourceDetail.SKU_NAME,
                    PUTAWAY_QTY = pair.Value,
                    LOC = sourceDetail.LOC,
                    LPN_ID = sourceDetail.LPN_ID,
                    CASE_ID = sourceDetail.CASE_ID,
                    LOT = sourceDetail.LOT,
                    KEY_LOT = sourceDetail.KEY_LOT,
                    TO_LOC = _putawayDto.TO_LOC,
                    TO_CASE_ID = sourceDetail.CASE_ID,
                    TO_LPN_ID = sourceDetail.LPN_ID,
                };
                CommonMethod.ConvertNULL(putawayDetail, true);
                this.AutoFillModelData(putawayDetail);
                _processPutawayDetails.Add(putawayDetail);
            }
        }
    }
}
