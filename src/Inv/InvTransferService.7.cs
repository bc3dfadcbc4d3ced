/*
 * Manages inventory transfer orders: it loads or creates the current order, splits requested
 * transfer lines across matching inventory records, allocates order details into pick rows with
 * location-strategy checks and inventory updates, saves orders received from an external order
 * number, revokes billing invoices, and adds detail lines. The instance state `_order` is assigned
 * by the DTO overload of SetData, so that call must come before AddAllocateDetails, and before
 * AddDetails when any line lacks a TRANSFER_ID. AddAllocateDetails also reads Details, which the
 * checks here require to be non-empty. Work is staged on the shared `_unitofWork` and persisted by
 * its Commit calls; some methods also open their own database transaction around it.
 */
namespace SCM.WMS7.Service.Inv
{
    using Quantum.Framework;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.EcmaScript;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.JsonEx;
    using Quantum.FrameWorkCore.Log;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.IService;
    using SCM.WMS7.Service.Pick;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using WMS7;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Other;
    using Microsoft.EntityFrameworkCore.Storage;
    using SCM.WMS7.Service.OperationLog;

    public partial class InvTransferService : BaseService, IInvTransferService
    {


        /// <summary>
        /// Takes the warehouse-scoped "PickTask" lock, retrying once, and releases it in the
        /// finally block right away, so the method holds no lock once it returns, whether Lock
        /// succeeded or threw.
        /// </summary>
        private void CheckWavePickTaskDoing()
        {
            var lockManager = Quantum.FrameWorkCore.Log.FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PickTask", null, null, Quantum.FrameWorkCore.Log.FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            try
            {
                lockManager.SetWhId((CommonMethod.GetWhGid(_unity)));
                lockManager.SetExpireTime(10);
                lockManager.SetRelatedCondition(true);

                lockManager.Lock();

            }
            finally
            {
                // The null-conditional keeps the finally block from throwing its own exception,
                // which would hide one raised by Lock.
                lockManager?.Dispose();
            }
        }

        /// <summary>
        /// Throws when Details is null or holds no rows; otherwise returns without changing
        /// anything.
        /// </summary>
        private void CheckTransferDetail()
        {
          
            if (Details == null || Details.Count == 0)
            {
                throw new BusinessException(C.R("Inv_000215"));
            }
         
        }

        /// <summary>
        /// The query runs here, and only the requested page of transfer headers is loaded.
        /// </summary>
        public List<inv_transfer> Search(SearchParameters searchParam)
        {
            return _repo.GetByPage<inv_transfer>(searchParam).ToList();
        }

        /// <summary>
        /// Only the exact value "Y" passes; null, "N" or any other value throws, and the transfer
        /// ID is put into the message.
        /// </summary>
        private void CheckSyncBillingTransfer(inv_transfer transfer)
        {
          

            if ("Y" != transfer.IS_BILLING)
            {
                throw new BusinessException(string.Format(C.R("Inv_000220"), transfer.TRANSFER_ID));
            }

         
        }

        /// <summary>
        /// Same guard on Details as CheckTransferDetail: a null or empty list throws before any
        /// work is done.
        /// </summary>
        private void CheckDetails()
        {
        
            if (Details == null || Details.Count == 0)
            {
                throw new BusinessException(C.R("Inv_000215"));
            }

        
        }

        /// <summary>
        /// Chooses the current order from three cases. With an ID and autoCreateTransferID "N", it
        /// creates an order that keeps the caller's ID. With an ID and any other flag value, it
        /// loads the stored order. With no ID, it creates an order with a generated ID, but only
        /// when isCreate is true. With no ID and isCreate false, nothing changes and `_order` keeps
        /// its previous value.
        /// </summary>
        public void SetData(InvTransferEditDTO transferDto, bool isCreate = false, string autoCreateTransferID = "Y")
        {
            if (!string.IsNullOrEmpty(transferDto.TRANSFER_ID))
            {
                if (autoCreateTransferID == "N")
                {
                    _order = Create(transferDto, autoCreateTransferID);
                    SetData(_order);
                }
                else
                {
                    _order = _repo.GetByID<inv_transfer>(transferDto.TRANSFER_ID);
                    SetData(_order);

                    // Copies the stored order back into the caller's DTO, so the caller sees the
                    // saved values rather than the ones it sent.
                    WmsAutoMapper.Mapper.Map<inv_transfer, InvTransferEditDTO>(_order, transferDto);
                }

            }
            else
            {
                if (isCreate)
                {
                    _order = Create(transferDto, "Y");
                    SetData(_order);
                }
            }

        }

        /// <summary>
        /// Stores the caller's dictionary reference, so later changes the caller makes to it are
        /// visible here.
        /// </summary>
        public void SetDetailQty(Dictionary<inv_transfer_detail, decimal> detailDic)
        {
            _detailDic = detailDic;
        }

        /// <summary>
        /// Expands each requested line into one or more detail lines, each drawn from a single
        /// inventory record. An empty or null input returns an empty list. The numbering counter
        /// runs across all requested lines, so numbers keep rising from one line to the next.
        /// </summary>
        public List<InvTransferDetailEditDTO> BuildDetails(List<InvTransferDetailEditDTO> details, bool isAllTransfer, string autoCreateID = "Y")
        {
            var s = LogEx.GetTransactionId();
            if (details == null || !details.Any())
            {
                return new List<InvTransferDetailEditDTO>();
            }
         
            decimal lineID = 1;
            List<InvTransferDetailEditDTO> detailDtos = new List<InvTransferDetailEditDTO>();

            foreach (var inv in details)
            {
               

                // The timestamp is taken per requested line, so each logged duration is the time
                // elapsed since this line's processing began.
                var dtnow = DateTime.Now;
                if (!isAllTransfer)
                {
                    if (inv.TRANSFER_QTY == null || inv.TRANSFER_QTY <= 0)
                    {
                        throw new Exception(C.R("Inv_000221"));
                    }
                }
                
                //查询inventory
                SearchParameters search = new SearchParameters();
                // Builds the inventory filter from the values set on the requested line.
                CommonMethod.GetSqlWhereByModel<InvTransferDetailEditDTO, vinventory>(search, inv, "", false, true, false, true, null, false);
                // A line that yields no filter conditions is skipped without error and adds no
                // detail lines.
                if (search.QueryModel.Items.Any())
                {
                    // Inventory rows with no available quantity are excluded, and the rest are
                    // ordered by INV_QTY ascending, so the smallest records are used first.
                    search.QueryModel.Items.Add(new ConditionItem("AVAILABLE_QTY", QueryMethod.GreaterThan, 0));
                    var invInfoDto = _unitofWork.DataContext.vinventory.Where(search.QueryModel).OrderBy(q => q.INV_QTY).ToList();
                    LogEx.LogInfo(string.Format("RFTransfer,BuildDetails-查询vinventory:耗时:{0}", (DateTime.Now - dtnow).TotalMilliseconds));
                    var invInfos = AutoMapperTool.Map<List<vinventory>, List<InvQueryDTO>>(invInfoDto);
                    LogEx.LogInfo(string.Format("RFTransfer,BuildDetails-Map转换:耗时:{0}", (DateTime.Now - dtnow).TotalMilliseconds));
                    // The requested quantity is checked against the total of USABLE_QTY, not the
                    // AVAILABLE_QTY used in the filter.
                    var allUsableQty = invInfos.Sum(q => q.USABLE_QTY);
                    if (isAllTransfer)
                    {
                        // In all-transfer mode the total usable quantity is written back into the
                        // caller's DTO.
                        inv.TRANSFER_QTY = allUsableQty;
                    }

                    // A null quantity counts as zero; the loop below then stops on its first pass,
                    // and the line adds no details.
                    var transQty = inv.TRANSFER_QTY ?? 0;
                    // Example: a request for 12 against records with usable quantities 4 and 5
                    // (total 9) throws, and the filter, rows and mapped data are logged first.
                    if (allUsableQty < transQty)
                    {
                        LogEx.LogInfo("查询条件" + search.QueryModel.JsonSerializer());
                        LogEx.LogInfo("查询结果" + invInfoDto.JsonSerializer());
                        LogEx.LogInfo("转换数据" + invInfos.JsonSerializer());
                        throw new Exception(" " + C.R("Inv_000156") +
                                            " (" + allUsableQty + ") " + C.R("Inv_000157") + " ");
                    }
                    
                    // Example: a request for 10 against records with usable 4, 0, 3 and 8, in that
                    // order, yields details for 4 and 3, skips the zero record, and takes 3 of the
                    // 8.
                    foreach (var item in invInfos)
                    {                                                                           
                        if (transQty == 0)
                        {
                            break;
                        }
                        if (item.USABLE_QTY <= 0)
                        {
                            continue;
                        }
                        // The line number is written to the requested line, which is mapped into
                        // the detail afterwards.
                        inv.LINE_ID = lineID++;
                        // Source (FROM_) fields come from the inventory record, and so do the
                        // destination defaults, so by default the stock stays where it is.
                        var detail = CommonMethod.MapData(item, new InvTransferDetailEditDTO(), savetype: "FROM_");
                        LogEx.LogInfo(string.Format("RFTransfer,BuildDetails-MapData转换:耗时:{0}", (DateTime.Now - dtnow).TotalMilliseconds));
                        detail = CommonMethod.MapData(item, detail, savetype: "TO_");
                        detail.TO_LOC = item.LOC;
                        detail.TO_LPN_ID = item.LPN_ID;
                        detail.TO_CASE_ID = item.CASE_ID;
                        // The requested line's own values are mapped last, after the destination
                        // values taken from the inventory record.
                        detail = CommonMethod.MapData(inv, detail, savetype: "TO_", IsforceSavetype: true);
                        LogEx.LogInfo(string.Format("RFTransfer,BuildDetails-MapData转换-to:耗时:{0}", (DateTime.Now - dtnow).TotalMilliseconds));
                        // The amount used is the smaller of the remaining request and the record's
                        // usable quantity, and the remainder becomes zero once the request is
                        // covered.
                        var useqty = transQty >= item.USABLE_QTY ? item.USABLE_QTY : transQty;
                        transQty = transQty >= item.USABLE_QTY ? transQty - item.USABLE_QTY : 0;
                        detail.TRANSFER_QTY = useqty;
                      
                        // Each detail line inherits the requested line's transfer status.
                        detail.TRANSFER_STATUS_SC = inv.TRANSFER_STATUS_SC;
                        detailDtos.Add(detail);
                        if (transQty == 0)
                        {
                            break;
                        }

                    }
                }
            }
            return detailDtos;
        }

        /// <summary>
        /// Turns every detail into a New pick row, checks each destination against the location
        /// strategy, marks the detail Allocated, and runs the inventory allocation procedure for
        /// it. The order then moves to Allocated and the reviewer is recorded.
        /// </summary>
        public void AddAllocateDetails()
        {
            CheckDetails();
            var inTrans = _unity.Resolve<InvTransRecord>();
            var locService = _unity.Resolve<ILocationService>();
            // Destination data for this order's existing New picks is passed to each location
            // check. Picks built in this loop are added to it as they are built.
            var canUseStrategies = _repo.GetByQuery<inv_transfer_pick_detail>(q => q.TRANSFER_ID == _order.TRANSFER_ID && q.TRANSFER_STATUS_SC == InvTransferStatus.New, true, true)
                .Select(s => new LocStrategyData
                {
                    Qty = s.TRANSFER_QTY,
                    LpnId = s.TO_LPN_ID,
                    CaseId = s.TO_CASE_ID,
                    SkuId = s.SKU_ID,
                    OwnerId = s.OWNER_ID,
                    Loc = s.TO_LOC,
                    KeyLot = s.KEY_LOT,
                    OrderId = s.TRANSFER_ID
                }).ToList();
            var picks = new List<inv_transfer_pick_detail>();
            foreach (var detail in Details)
            {
                // A detail whose location, LPN and case are the same on both sides, and which the
                // FROM_/TO_ field comparison also matches, would move nothing, so the whole
                // allocation is stopped.
                if(detail.FROM_LOC == detail.TO_LOC && detail.FROM_LPN_ID == detail.TO_LPN_ID && detail.FROM_CASE_ID == detail.TO_CASE_ID
                    && this.CheckFromAndToValue(detail, detail, fromprefixstr: "FROM_", tofromprefixstr: "TO_"))
                    throw new BusinessException(C.R("Inv_000223"));
                //移动信息转移
                var pick = detail.MapData<inv_transfer_detail, inv_transfer_pick_detail>(new inv_transfer_pick_detail());
                //手动检测到入库位置是否 等于 出库位置
                // 手动分配
                pick.TRANSFER_STATUS_SC = SCM.WMS7.DTO.Enum.CommonStatus.New;
                pick.LOT = detail.FROM_LOT;
                pick.KEY_LOT = detail.FROM_KEY_LOT;
                pick.LOC = detail.FROM_LOC;
                pick.TO_LOC = detail.TO_LOC;
                pick.LPN_ID = detail.FROM_LPN_ID;
                pick.TO_LPN_ID = detail.TO_LPN_ID;
                pick.CASE_ID = detail.FROM_CASE_ID;
                pick.TO_CASE_ID = detail.TO_CASE_ID;
                // The "N" format gives 32 hex digits with no hyphens.
                pick.GUID = Guid.NewGuid().ToString("N");
                pick.TRANSFER_QTY = detail.TRANSFER_QTY;
                // The destination lot fields are set to empty strings instead of being carried
                // over from the detail.
                pick.TO_KEY_LOT = "";
                pick.TO_LOT = "";
                pick.CheckQty();
                pick.ConvertNULL(true);
                pick.AutoFillModelData(_unity);
                //检测策略
                locService.LocValidateCheck(
                    pick.TO_LOC,
                    LocStrategyOperationType.Input,
                    LocStrategyBusinessType.TRANSFER,
                    locStrategyData: new LocStrategyData
                    {
                        Qty = pick.TRANSFER_QTY,
                        LpnId = pick.TO_LPN_ID,
                        CaseId = pick.TO_CASE_ID,
                        SkuId = pick.SKU_ID,
                        OwnerId = pick.OWNER_ID,
                        Loc = pick.TO_LOC,
                        KeyLot = pick.KEY_LOT,
                        OrderId = pick.TRANSFER_ID
                    }, canUseStrategies);
                picks.Add(pick);
                // The pick is added to the strategy data only after its own check, so it is never
                // checked against itself, and a pick that fails the check is never added.
                canUseStrategies.Add(new LocStrategyData
                {
                    Qty = pick.TRANSFER_QTY,
                    LpnId = pick.TO_LPN_ID,
                    CaseId = pick.TO_CASE_ID,
                    SkuId = pick.SKU_ID,
                    OwnerId = pick.OWNER_ID,
                    Loc = pick.TO_LOC,
                    KeyLot = pick.KEY_LOT,
                    OrderId = pick.TRANSFER_ID
                });
                // The allocated quantity is the full detail quantity, because each detail becomes
                // exactly one pick.
                detail.TRANSFER_ALLOCATED_QTY = pick.TRANSFER_QTY;
                detail.TRANSFER_STATUS_SC = InvTransferStatus.Allocated;
                // The allocation procedure runs for each pick before the pick rows are added to
                // the context.
                inTrans.ExecuteSpInventory(_unitofWork, pick, "inv_transfer_pick_detail", "N",
                    InvOperationType.TransferAllocate, pick.TRANSFER_QTY.GetDecValue());
            }

            if (picks.Any())
            {
                _unitofWork.DataContext.inv_transfer_pick_detail.AddRange(picks);
            }

            // The first commit saves the picks and the detail changes before the order status
            // update. The second commit saves the reviewer fields and the log entry.
            _unitofWork.Commit(true);
            UpdateOrderStatus(InvTransferStatus.Allocated, false, true);
            _order.REVIEWED_BY = loginUser.UserID;
            _order.REVIEWED_DATE = DateTime.Now;
            _repo.Update(_order);

            _operationLogProcessor.Log(new OperationInfo
            {
                BussnessId = _order.TRANSFER_ID,
                OperationModule = OperationModule.TRANSFER,
                Operation = Operation.Allocation
            });

            _unitofWork.Commit(true);
        }

        /// <summary>
        /// With "Y", a new ID is taken from the INV_TRANSFER sequence for this warehouse and
        /// replaces any ID on the DTO; otherwise the caller's ID is kept. A non-empty string
        /// returned by SaveInvTransfer is an error and is thrown as the message. The saved order is
        /// then read back by its ID.
        /// </summary>
        private inv_transfer Create(InvTransferEditDTO transferDto, string autoCreateTransferID = "Y")
        {
            var invInfoService = _unity.Resolve<InvInfoService>();
            if (autoCreateTransferID == "Y")
            {
                transferDto.TRANSFER_ID = NextNumGenService.GetInstance().GenNextNumStr("INV_TRANSFER", _wh);
            }

            var pKey = invInfoService.SaveInvTransfer(transferDto, _unity, _unitofWork);

            if (!pKey.IsNullOrEmpty())
            {
                throw new Exception(pKey);
            }

            var result = _repo.GetByID<inv_transfer>(transferDto.TRANSFER_ID);

            return result;
        }

        /// <summary>
        /// If the external order number already maps to a WMS order, that ID is returned as success
        /// and nothing is saved, so repeated calls do not create duplicates. Failures inside the
        /// transaction are returned in ERROR_MSG with EXEC_RESULT "N" rather than thrown.
        /// </summary>
        public WebApiResult SaveInvTransferOrderInTrans(InvTransferEditDTO invTransferEditDTO)
        {
            WebApiResult result = new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = string.Empty };
            var omsOrderID = _unity.Resolve<BaseInfoService>().GetWmsOrderIDByOmsOrderID("INV_TRANSFER", invTransferEditDTO.OMS_TRANSFER_ID, _wh);
            if (!string.IsNullOrEmpty(omsOrderID))
            {
                result.ID = omsOrderID;
                result.EXEC_RESULT = "Y";
                return result;
            }

            InvInfoService invInfoService = _unity.Resolve<InvInfoService>();
            using (IDbContextTransaction tran1 = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    if (invTransferEditDTO.InvTransferDetails == null || !invTransferEditDTO.InvTransferDetails.Any())
                    {
                        throw new BusinessException(string.Format(C.R("Inv_000216"), invTransferEditDTO.OMS_TRANSFER_ID));
                    }
                    string pkey = invInfoService.SaveInvTransfer(invTransferEditDTO, _unity, _unitofWork);
                    if (!string.IsNullOrEmpty(pkey))
                    {
                        throw new BusinessException(string.Format(C.R("Inv_000217"), invTransferEditDTO.OMS_TRANSFER_ID, pkey));
                    }
                    // The header save comes first, and every detail then takes the TRANSFER_ID now
                    // held by the DTO.
                    invTransferEditDTO.InvTransferDetails.ForEach(p =>
                    {
                        p.TRANSFER_ID = invTransferEditDTO.TRANSFER_ID;
                    });
                    List<SyncResult> detailSyncResults = invInfoService.SaveInvTransferInfoDetail("", invTransferEditDTO.InvTransferDetails, _unity, null, "N", _unitofWork, "Y");
                    if (detailSyncResults.Any())
                    {
                        // The first failed detail result aborts the whole order, and its message
                        // is put into the error text.
                        if (detailSyncResults.FirstOrDefault(f => f.IS_OK == "N") != null)
                        {
                            throw new BusinessException(string.Format(C.R("Inv_000218"), invTransferEditDTO.OMS_TRANSFER_ID, detailSyncResults.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG));
                        }
                    }
                    // The unit of work is committed before the outer transaction, so its changes
                    // are written inside that transaction.
                    _unitofWork.Commit(true);
                    tran1.Commit();
                    result.EXEC_RESULT = "Y";
                    result.ID = invTransferEditDTO.TRANSFER_ID;
                }
                catch (Exception ex)
                {
                    // Resetting the unit of work discards changes that were staged but not yet
                    // saved, so they are not carried into later work on the same context.
                    _unitofWork.Reset();
                    tran1.Rollback();
                    result.ERROR_MSG = ex.Message;
                }
            }

            return result;
        }

        /// <summary>
        /// Each transfer runs in its own database transaction, so a failure rolls back only that
        /// transfer and the rest still proceed. Results come only from transfers that were found,
        /// so an ID with no matching order gets no entry.
        /// </summary>
        public List<SyncResult> RevokerBillingInvoice(List<string> transferIds)
        {
            List<SyncResult> result = new List<SyncResult>();
            var transfers = _repo.GetByQuery<inv_transfer>(n => transferIds.Contains(n.TRANSFER_ID));
            var billingService = _unity.Resolve<BillingService>();
            var payableService = _unity.Resolve<IPayableService>();
            var receivableService = _unity.Resolve<IReceivableService>();
            foreach (var transfer in transfers)
            {
                var dbTransaction = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    // A transfer that is not currently billed throws here, before any invoice is
                    // deleted.
                    CheckSyncBillingTransfer(transfer); //检测订单状态
                    billingService.DeleteBillingInvoice(transfer.TRANSFER_ID, BillBusinessType.Transfer);
                    transfer.IS_BILLING = "N";

                    _operationLogProcessor.Log(new OperationInfo
                    {
                        BussnessId = transfer.TRANSFER_ID,
                        OperationModule = OperationModule.TRANSFER,
                        Operation = Operation.CancelInvoice
                    });

                    _unitofWork.Commit(true);
                    dbTransaction.Commit();

                    result.Add(new SyncResult { IS_OK = "Y" });

                    // The notification is sent only after the transfer's changes are committed.
                    billingService.SendMessageForDeleteBillingInvoice();
                }
                catch (Exception e)
                {
                    dbTransaction.Rollback();
                    result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = e.Message, DATA = transfer });
                }
                finally
                {
                    dbTransaction.Dispose();
                }

            }

            return result;
        }

        /// <summary>
        /// Saves detail lines for the current or named orders. With IsAllowedPart "Y", all results
        /// are returned, failures included; otherwise the first failure is thrown as an exception
        /// after the save call has already run.
        /// </summary>
        public List<SyncResult> AddDetails(List<InvTransferDetailEditDTO> details, string autoCreateID = "Y", string IsAllowedPart = "N")
        {
            List<SyncResult> results = new List<SyncResult>();
            if (details == null || !details.Any())
                throw new Exception(C.R("Inv_000222"));
            var service = _unity.Resolve<InvInfoService>();
            // Only lines with a blank TRANSFER_ID take the current order's ID; lines that name an
            // order keep it.
            details.ForEach(f => { f.TRANSFER_ID = string.IsNullOrEmpty(f.TRANSFER_ID) ? _order.TRANSFER_ID : f.TRANSFER_ID; });

            // The clear-from setting is passed to the detail service before saving, so the save
            // uses it.
            service._IsClearFrom = _IsClearFrom;
            var startData = DateTime.Now;
            results = service.SaveInvTransferInfoDetail("", details, _unity, null, "N", _unitofWork, autoCreateID);

            LogEx.LogInfo(  $"RFTransfer,AddDetails-SaveInvTransferInfo:耗时:{(DateTime.Now - startData).TotalMilliseconds}");

            if(IsAllowedPart == "Y") return  results;


            if (results.Any(a => a.IS_OK == "N"))
            {
                throw new Exception(results.First(f => f.IS_OK == "N").ERROR_MSG);
            }

            return results;
        }
    }
}
