/*
 * Builds, saves and allocates inventory transfer orders, and reverses their billing.
 * SaveInvTransferOrderInTrans saves a header and its details in one database transaction and
 * reports failure in its result instead of throwing. RevokerBillingInvoice commits or rolls back
 * each transfer on its own. The stateful path runs through the shared _order and the Details
 * collection: SetData loads or creates _order, BuildDetails splits requested quantities across
 * matching inventory rows, AddDetails saves rows against _order, and AddAllocateDetails turns
 * Details into pick rows and moves the order to Allocated. SetData has to run before AddDetails
 * when a row lacks a TRANSFER_ID, and before AddAllocateDetails.
 */
using Newtonsoft.Json;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using QuantumExportClasses;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using FunctionStatusProxyService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.OperationLog;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.JournalService;


namespace SCM.WMS7.Service.Inv
{
    public partial class InvTransferService : BaseService, IInvTransferService
    {
        /// <summary>
        /// Acquires the "PickTask" lock for the current warehouse. Because locker is a using
        /// declaration, it is disposed when this method returns, right after Lock.
        /// </summary>
        private void CheckWavePickTaskDoing()
        {
            using var locker = QuantumLockManagerProxy.GetQuantumLockManager("PickTask");
            //设置wh_id
            locker.SetWhId(CommonMethod.GetWhGid(_unity));
            // 设置锁超时时间
            locker.SetExpireTime(10);

            // 设置条件关联性
            locker.SetRelatedCondition(true);

            locker.Lock();//加锁
        }

        /// <summary>
        /// Guard that throws Inv_000215 when the Details collection is null or empty.
        /// </summary>
        private void CheckTransferDetail()
        {
            if(Details == null || Details.Count == 0)
            {
                throw new BusinessException(C.R("Inv_000215"));
            }
        }
        /// <summary>
        /// Saves a transfer from an OMS order idempotently. If the OMS transfer ID already maps to
        /// a WMS order, that ID is returned as success without saving again. Otherwise the header
        /// and details are written in one transaction, and any failure inside it is caught and
        /// reported as EXEC_RESULT "N" with the exception message.
        /// </summary>
        public WebApiResult SaveInvTransferOrderInTrans(InvTransferEditDTO invTransferEditDTO)
        {
            // Starts as a failure. Only the early-return path and the end of the try set "Y".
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
                    // Checked inside the transaction, so an empty order is rolled back and
                    // reported through ERROR_MSG like any other failure.
                    if (invTransferEditDTO.InvTransferDetails == null || !invTransferEditDTO.InvTransferDetails.Any())
                    {
                        throw new BusinessException(string.Format(C.R("Inv_000216"), invTransferEditDTO.OMS_TRANSFER_ID));
                    }
                    // SaveInvTransfer reports failure by returning a non-empty string, which is
                    // wrapped into Inv_000217 together with the OMS ID.
                    string pkey = invInfoService.SaveInvTransfer(invTransferEditDTO, _unity, _unitofWork);
                    if (!string.IsNullOrEmpty(pkey))
                    {
                        throw new BusinessException(string.Format(C.R("Inv_000217"), invTransferEditDTO.OMS_TRANSFER_ID, pkey));
                    }
                    // Copies the header's TRANSFER_ID onto every detail so the rows are saved
                    // against this order.
                    invTransferEditDTO.InvTransferDetails.ForEach(p =>
                    {
                        p.TRANSFER_ID = invTransferEditDTO.TRANSFER_ID;
                    });
                    List<SyncResult> detailSyncResults = invInfoService.SaveInvTransferInfoDetail("", invTransferEditDTO.InvTransferDetails, _unity, null, "N", _unitofWork, "Y");
                    if (detailSyncResults.Any())
                    {
                        // A single failed detail aborts the whole order, and the first failure's
                        // ERROR_MSG is quoted.
                        if (detailSyncResults.FirstOrDefault(f => f.IS_OK == "N") != null)
                        {
                            throw new BusinessException(string.Format(C.R("Inv_000218"), invTransferEditDTO.OMS_TRANSFER_ID, detailSyncResults.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG));
                        }
                    }
                    // The unit of work is flushed before the transaction commit so that its
                    // changes fall inside tran1.
                    _unitofWork.Commit(true);
                    tran1.Commit();
                    result.EXEC_RESULT = "Y";
                    result.ID = invTransferEditDTO.TRANSFER_ID;
                }
                catch (Exception ex)
                {
                    // Both the unit of work and the transaction are unwound here; the caller sees
                    // only the message in ERROR_MSG.
                    _unitofWork.Reset();
                    tran1.Rollback();
                    result.ERROR_MSG = ex.Message;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the rows selected by searchParam, materialised with ToList.
        /// </summary>
        public List<inv_transfer> Search(SearchParameters searchParam)
        {
            var query = _repo.GetByPage<inv_transfer>(searchParam,"");
            return query.ToList();
        }
        /// <summary>
        /// Cancels billing for each transfer found by ID, each in its own transaction, so one
        /// failure does not undo the others. One SyncResult is appended per found transfer, in
        /// query order. IDs that match no row produce no entry, and only failed entries carry the
        /// transfer in DATA.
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
                // Opened per transfer and disposed in finally, whether it committed or rolled
                // back.
                var dbTransaction = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    // Only transfers whose IS_BILLING is "Y" can be revoked; the others fail with
                    // Inv_000220.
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

                    // Called only after the commit, so the notification follows a persisted
                    // deletion.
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

        //校验是否已经同步费用了
        private void CheckSyncBillingTransfer(inv_transfer transfer)
        {
            // "Y" is compared on the left, so a null IS_BILLING also counts as not billed and
            // throws.
            if ("Y" != transfer.IS_BILLING)
            {
                throw new BusinessException(string.Format(C.R("Inv_000220"), transfer.TRANSFER_ID));
            }
        }

        /// <summary>
        /// Same guard as CheckTransferDetail: it throws Inv_000215 when Details is null or empty.
        /// AddAllocateDetails calls it first.
        /// </summary>
        private void CheckDetails()
        {
            if(Details == null || Details.Count == 0)
            {
                throw new BusinessException(C.R("Inv_000215"));
            }
        }

        /// <summary>
        /// Points _order at a transfer depending on the DTO. With a TRANSFER_ID and
        /// autoCreateTransferID "N", a new order is created under that given ID. With a TRANSFER_ID
        /// and any other flag, the existing order is loaded and its values are mapped onto
        /// transferDto. With no TRANSFER_ID, an order with a generated ID is created only when
        /// isCreate is true; otherwise nothing changes.
        /// </summary>
        public void SetData(InvTransferEditDTO transferDto, bool isCreate = false, string autoCreateTransferID = "Y")
        {
            if (!transferDto.TRANSFER_ID.IsNullOrEmpty())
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
                    var orderDto = WmsAutoMapper.Mapper.Map<inv_transfer, InvTransferEditDTO>(_order, transferDto);
                }

            }
            else
            {
                if (isCreate)
                {
                    _order = Create(transferDto);
                    SetData(_order);
                }
            }
        }
        /// <summary>
        /// Keeps a reference to the caller's dictionary rather than a copy, so later changes the
        /// caller makes to it are seen here.
        /// </summary>
        public void SetDetailQty(Dictionary<inv_transfer_detail, decimal> detailDic)
        {
            this._detailDic = detailDic;
        }

        /// <summary>
        /// Saves a new header and re-reads it by ID. With autoCreateTransferID "Y", the warehouse's
        /// next INV_TRANSFER number replaces any ID already on the DTO; with "N", the DTO's own ID
        /// is used.
        /// </summary>
        private inv_transfer Create(InvTransferEditDTO transferDto, string autoCreateTransferID = "Y")
        {
            var invInfoService = _unity.Resolve<InvInfoService>();
            if (autoCreateTransferID == "Y")
            {
                transferDto.TRANSFER_ID = NextNumGenService.GetInstance().GenNextNumStr("INV_TRANSFER", _wh);
            }

            var pKey = invInfoService.SaveInvTransfer(transferDto, _unity, _unitofWork);

            // A non-empty return from SaveInvTransfer is an error text, and it is thrown as-is.
            if (!pKey.IsNullOrEmpty())
            {
                throw new Exception(pKey);
            }

            var result = _repo.GetByID<inv_transfer>(transferDto.TRANSFER_ID);

            return result;
        }

        /// <summary>
        /// Expands each requested detail into one row per matching inventory record, taking
        /// quantity from records in ascending INV_QTY order until the request is met. With
        /// isAllTransfer, the request becomes the full usable quantity and zero requests are
        /// allowed; otherwise each TRANSFER_QTY must be positive. Details whose fields produce no
        /// query condition are skipped, so an empty filter never runs against all inventory.
        /// </summary>
        public List<InvTransferDetailEditDTO> BuildDetails(List<InvTransferDetailEditDTO> details, bool isAllTransfer, string autoCreateID = "Y")
        {
            LogEx.GetTransactionId(); //给当前线程分配UUID
            if (details == null || !details.Any()) return new List<InvTransferDetailEditDTO>();
            int lineId = 1;
            var list = new List<InvTransferDetailEditDTO>();
            foreach (var detail in details)
            {                
                var startTimer = DateTime.Now;
                if (!isAllTransfer)
                {
                    // A null TRANSFER_QTY counts as 0 and is rejected.
                    if(detail.TRANSFER_QTY.GetValueOrDefault() <= 0)
                        throw new Exception(C.R("Inv_000221"));
                }
                var search = new SearchParameters();
                search.GetSqlWhereByModel<InvTransferDetailEditDTO, vinventory>(detail);
                // No conditions means the detail contributed no filter fields, and it then yields
                // no rows at all.
                if (search.QueryModel.Items.Any())
                {
                    // Restricts candidates to records that still have stock available.
                    search.QueryModel.Items.Add(new ConditionItem("AVAILABLE_QTY", QueryMethod.GreaterThan, 0));
                    var invList = _unitofWork.DataContext.vinventory
                        .Where(search.QueryModel)
                        .OrderBy(q => q.INV_QTY)
                        .ToList();

                    LogEx.LogInfo($"RFTransfer,BuildDetails-查询vinventory:耗时:{(DateTime.Now - startTimer).TotalMilliseconds}");

                    var invDtos = AutoMapperTool.Map<List<vinventory>, List<InvQueryDTO>>(invList);

                    LogEx.LogInfo($"RFTransfer,BuildDetails-Map转换:耗时:{(DateTime.Now - startTimer).TotalMilliseconds}");

                    // Total usable quantity across all matching records. It is checked against the
                    // request below before any row is built.
                    var allQty = invDtos.Sum(q => q.USABLE_QTY);
                    if (isAllTransfer)
                    {
                        //全部移库，取全部可用数量
                        detail.TRANSFER_QTY = allQty;
                    }
                    var surplusQty = detail.TRANSFER_QTY.GetValueOrDefault();
                    // Not enough stock fails the whole call, after logging the filter, the raw
                    // rows and the mapped rows for diagnosis.
                    if (allQty < surplusQty)
                    {
                        LogEx.LogInfo("查询条件" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(search.QueryModel, false));
                        LogEx.LogInfo("查询结果" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(invList, false));
                        LogEx.LogInfo("转换数据" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(invDtos, false));
                        throw new Exception(" " + C.R("Inv_000156") + " (" + allQty.ToString() + ") " + C.R("Inv_000157") + " ");
                    }
                    foreach (var inv in invDtos)
                    {
                        detail.LINE_ID = lineId++;
                        // Each new row takes the inventory record's fields under the FROM_ prefix,
                        // and then again under TO_.
                        var newDetail = inv.MapData<InvQueryDTO, InvTransferDetailEditDTO>(new InvTransferDetailEditDTO(), prefix: "FROM_");

                        LogEx.LogInfo($"RFTransfer,BuildDetails-MapData转换:耗时:{(DateTime.Now - startTimer).TotalMilliseconds}");

                        //移入信息手动Map
                        newDetail = inv.MapData<InvQueryDTO, InvTransferDetailEditDTO>(newDetail, prefix: "TO_");
                        // The destination starts as the record's current location, LPN and case.
                        // The input detail is then mapped onto the row with the TO_ prefix.
                        newDetail.TO_LOC = inv.LOC;
                        newDetail.TO_LPN_ID = inv.LPN_ID;
                        newDetail.TO_CASE_ID = inv.CASE_ID;
                        //高级物流信息
                        newDetail = detail.MapData<InvTransferDetailEditDTO, InvTransferDetailEditDTO>(newDetail, prefix: "TO_");

                        LogEx.LogInfo($"RFTransfer,BuildDetails-MapData转换-to:耗时:{(DateTime.Now - startTimer).TotalMilliseconds}");

                        // Takes the smaller of what is still needed and what this record can give.
                        // Example: a request of 10 over records with USABLE_QTY 4 then 8 gives
                        // rows of 4 and 6, leaving surplus 0.
                        var tmpQty = surplusQty >= inv.USABLE_QTY ? inv.USABLE_QTY : surplusQty;
                        surplusQty = surplusQty >= inv.USABLE_QTY ? surplusQty - inv.USABLE_QTY : 0;
                        newDetail.TRANSFER_QTY = tmpQty;
                                                
                        newDetail.TRANSFER_STATUS_SC = detail.TRANSFER_STATUS_SC;

                        list.Add(newDetail);

                        // Stops once the request is met, so later records are left untouched.
                        if (surplusQty == 0) break;
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Saves detail rows through InvInfoService, filling a missing TRANSFER_ID from _order,
        /// which SetData must already have set in that case. With IsAllowedPart "Y", all results,
        /// failed ones included, are returned without throwing; otherwise the first failure's
        /// ERROR_MSG is thrown.
        /// </summary>
        public List<SyncResult> AddDetails(List<InvTransferDetailEditDTO> details, string autoCreateID = "Y", string IsAllowedPart = "N")
        {
            List<SyncResult> results = new List<SyncResult>();
            if (details == null || !details.Any())
                throw new Exception(C.R("Inv_000222"));
            var service = _unity.Resolve<InvInfoService>();
            details.ForEach(f => { f.TRANSFER_ID = string.IsNullOrEmpty(f.TRANSFER_ID) ? _order.TRANSFER_ID : f.TRANSFER_ID; });

            // Forwards this service's _IsClearFrom setting to the resolved InvInfoService before
            // saving.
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

        /// <summary>
        /// Turns each detail into one New pick row for its full TRANSFER_QTY, validates the
        /// destination location against the strategy data, marks the detail Allocated and posts a
        /// TransferAllocate inventory movement. After the loop, the picks are inserted and
        /// committed, the order is moved to Allocated with the reviewer and time stamped, and the
        /// action is logged and committed again.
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
                // A move is rejected with Inv_000223 when its source and destination location, LPN
                // and case are all equal and CheckFromAndToValue also holds across the FROM_ and
                // TO_ fields.
                if(detail.FROM_LOC == detail.TO_LOC && detail.FROM_LPN_ID == detail.TO_LPN_ID && detail.FROM_CASE_ID == detail.TO_CASE_ID
                    && this.CheckFromAndToValue(detail, detail, prefixA: "FROM_", prefixB: "TO_"))
                    throw new BusinessException(C.R("Inv_000223"));
                //移动信息转移
                var pick = detail.MapData<inv_transfer_detail, inv_transfer_pick_detail>(new inv_transfer_pick_detail(),
                    withKey:false,withBaseInfo:true);
                //手动检测到入库位置是否 等于 出库位置
                // 手动分配
                pick.TRANSFER_STATUS_SC = SCM.WMS7.DTO.Enum.CommonStatus.New;
                // The source side of the pick comes from the FROM_ fields and the destination from
                // the TO_ fields; the destination lot fields are left blank.
                pick.LOT = detail.FROM_LOT;
                pick.KEY_LOT = detail.FROM_KEY_LOT;
                pick.LOC = detail.FROM_LOC;
                pick.TO_LOC = detail.TO_LOC;
                pick.LPN_ID = detail.FROM_LPN_ID;
                pick.TO_LPN_ID = detail.TO_LPN_ID;
                pick.CASE_ID = detail.FROM_CASE_ID;
                pick.TO_CASE_ID = detail.TO_CASE_ID;
                pick.GUID = Guid.NewGuid().ToString("N");
                pick.TRANSFER_QTY = detail.TRANSFER_QTY;
                pick.TO_KEY_LOT = "";
                pick.TO_LOT = "";
                pick.CheckQty();
                pick.ConvertNULL(true);
                // The location validation that follows receives this pick's destination data
                // together with canUseStrategies.
                pick.AutoFillModelData(_unity);
                //检测策略
                locService.LocValidateCheck(
                    pick.TO_LOC,
                    LocStrategyOperationType.Input,
                    LocStrategyBusinessType.TRANSFER,
                    canUseData: new LocStrategyData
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
                // Adding each validated pick lets the next detail's check count it. Two details
                // bound for the same TO_LOC are validated with the first one's quantity already
                // included.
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
                // The whole transfer quantity is allocated at once; this loop does no partial
                // allocation.
                detail.TRANSFER_ALLOCATED_QTY = pick.TRANSFER_QTY;
                detail.TRANSFER_STATUS_SC = InvTransferStatus.Allocated;
                // Posts the allocation of this pick's quantity against inventory with the
                // TransferAllocate operation.
                inTrans.ExecuteSpInventory(_unitofWork, pick, "inv_transfer_pick_detail", "N",
                    InvOperationType.TransferAllocate, pick.TRANSFER_QTY.GetDecValue());
            }

            // AddRange is skipped when no pick was built.
            if (picks.Any())
            {
                _unitofWork.DataContext.inv_transfer_pick_detail.AddRange(picks);
            }

            // Flushes the picks and detail changes before the order status update.
            _unitofWork.Commit(true);
            UpdateOrderStatus(InvTransferStatus.Allocated, false, true);
            // The reviewer and review time are set after UpdateOrderStatus, and the final Commit
            // saves them.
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
    }
}
