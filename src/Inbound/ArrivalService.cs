/*
 * Confirms the arrival of goods on inbound receipts. It sets arrived quantities on receipt lines,
 * derives line and receipt statuses from them, and records who confirmed the arrival and when. It
 * also advances the receipt's per-step process rows. A receipt is chosen with Init or SetOrder,
 * and the Details, AllOrderProcess and RecepitArrivalData properties then lazily load that
 * receipt's lines, process rows and arrival record by its ID. Execute is the core path:
 * BatchExecute runs it for many receipts in one transaction, while ArrivalByEquipment and
 * PartArrival first add quantities to lines and switch the instance into a repeat-arrival mode.
 * Because all per-receipt state lives in fields, a receipt must be set before any of these calls.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Oss;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WoodSpecial;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Inbound
{
    public partial class ArrivalService : IArrivalService
    {
        private SCM.WMS7.Service.BaseDataServiceEx _baseDataEx;
        private Quantum.Framework.IWmsWorkContext _unity;
        CrudRepositoryBase _repo;
        UnitOfWork<scmwmsContext> _unitofWork;
        UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;
        WHConfigQueryDTO _whModel;
        SCM.WMS7.Service.Common.CacheOwnerInfo _cacheOwnerInfo;
        /// <summary>
        /// The receipt every method works on; the Order getter fills it with an empty receipt if
        /// nothing was set, and CheckReceiptExist then no longer throws.
        /// </summary>
        receipt _order;
        Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// Cached receipt lines; null means Details queries again on its next read. Later steps
        /// change these entities in place and then save them.
        /// </summary>
        List<receipt_detail> _details;
        InboundFunction _inboundfunction;
        InboundCommonMethod _incommonmethod;
        List<receipt_process_list> _processList;
        receipt_arrival _recepitArrivalData;
        BaseService baseService;
        ISkuPackService skuPackService;
        /// <summary>
        /// Optional extra predicate that Details applies when it loads lines. Reset does not clear
        /// it, so it stays in force for later receipts on the same instance.
        /// </summary>
        Expression<Func<receipt_detail, bool>> detailFilter;

        /// <summary>The context's repository, unit of work and the inbound helpers the methods below use (no one else sets these fields).</summary>
        public ArrivalService(Quantum.Framework.IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _inboundfunction = unity.Resolve<InboundFunction>();
            _incommonmethod = unity.Resolve<InboundCommonMethod>();
            baseService = unity.Resolve<BaseService>();
            skuPackService = unity.Resolve<ISkuPackService>();
        }

        /// <summary>
        /// Read from the user context on first use, then kept for the life of this instance.
        /// </summary>
        protected Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser
        {
            get
            {
                if (_user == null) { _user = UserContext.GetLoginUser(); }
                return _user;
            }
        }
       
        /// <summary>
        /// Unlike loginUser, this is read from the user context on every access.
        /// </summary>
        protected string UserSessionID
        {
            get { return UserContext.GetUserSessionID(); }
        }

        /// <summary>
        /// Reading this before Init or SetOrder stores a new empty receipt in _order.
        /// </summary>
        public receipt Order
        {
            get
            {
                if (_order == null)
                {
                    _order = new receipt();
                }
                return _order;
            }
        }

        /// <summary>
        /// Replaces the wrap resolved in the constructor. Commits in Execute, SetArrivalInfo and
        /// PartArrival, and the equipment-row insert, then go through the caller's wrap.
        /// </summary>
        public void SetUnitofWorkWrap(UnitOfWorkWrap<scmwmsContext> unitofWorkWrap)
        {
            _unitofWorkWrap = unitofWorkWrap;
        }

        /// <summary>
        /// Reset runs first so that lines, process rows or an arrival record cached for a previous
        /// receipt are never reused for this one.
        /// </summary>
        public void Init(string receiptid)
        {
            Reset();
            _order = _repo.GetByID<receipt>(receiptid);
        }

        /// <summary>
        /// Takes an already loaded receipt. This clears the caches but not detailFilter or the two
        /// mode flags.
        /// </summary>
        public void SetOrder(receipt order)
        {
            _order = order;
            Reset();
        }

        private void Reset()
        {
            _details = null;
            _processList = null;
            _recepitArrivalData = null;
        }

        /// <summary>
        /// Bypasses the query and detailFilter in Details. Because Init and SetOrder clear
        /// _details, this must be called after them.
        /// </summary>
        public void SetDetails(List<receipt_detail> details)
        {
            _details = details;
        }

        public void SetDetailFilter(Expression<Func<receipt_detail, bool>> detailFilter)
        {
            this.detailFilter = detailFilter;
        }

        /// <summary>
        /// Loads the current receipt's lines, excluding closed and cancelled ones, and applies
        /// detailFilter if set. The same list instance is returned until the next Reset.
        /// </summary>
        public List<receipt_detail> Details
        {
            get
            {
                if (_details == null)
                {
                    int[] status = new[] { CommonStatus.Closed, CommonStatus.Cancelled };
                    var query = _repo.GetQueryableByQuery<receipt_detail>(q =>
                        q.RECEIPT_ID == _order.RECEIPT_ID &&
                        !status.Contains(q.RECEIPT_STATUS_SC));
                    if (detailFilter != null)
                    {
                        query = query.Where(detailFilter);
                    }
                    _details = query.ToList();
                }
                return _details;
            }
        }

        /// <summary>
        /// Loaded on first read. While no arrival record exists, each read queries again, because
        /// the field stays null.
        /// </summary>
        public receipt_arrival RecepitArrivalData
        {
            get
            {
                if (_recepitArrivalData is null)
                {
                    _recepitArrivalData = _repo.Get<receipt_arrival>(q => q.RECEIPT_ID == _order.RECEIPT_ID);
                }
                return _recepitArrivalData;
            }
        }

        /// <summary>
        /// Process rows (one per receipt step) for the current receipt, cached until the next
        /// Reset.
        /// </summary>
        public List<receipt_process_list> AllOrderProcess
        {
            get
            {
                if (_processList is null)
                {
                    _processList = _repo.GetByQuery<receipt_process_list>(q => q.RECEIPT_ID == _order.RECEIPT_ID);
                }
                return _processList;
            }
        }

        /// <summary>
        /// The step constant used to find this service's own process row in AllOrderProcess.
        /// </summary>
        protected int Step => ReceiptStep.Arrival;
        protected string Description => C.R("ARRIVAL");

        /// <summary>
        /// Only receipts whose status is still below Arrival are processed; other IDs in datas are
        /// skipped without error. Everything commits once at the end, so a failure on any receipt
        /// rolls back all of them.
        /// </summary>
        public void BatchExecute(List<ReceiptEditDTO> datas)
        {
            using (var dbTran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var Ids = datas.Select(s => s.RECEIPT_ID).ToList();
                    var receiptList = _repo.GetByQuery<receipt>(q => Ids.Contains(q.RECEIPT_ID) && q.RECEIPT_STATUS_SC < SCM.WMS7.DTO.Enum.ReceiptStatus.Arrival);
                    foreach (var item in receiptList)
                    {
                        // SetOrder clears the previous receipt's caches before Execute reloads
                        // them.
                        SetOrder(item);
                        Execute();
                        // The match always exists, because each receipt in the list came from an
                        // ID in datas.
                        UpdateOtherArrivalInfo(datas.First(f => f.RECEIPT_ID == item.RECEIPT_ID));
                    }
                    dbTran.Commit();
                }
                catch (Exception ex)
                {
                    // A failure during rollback is only logged, so the original exception is the
                    // one rethrown.
                    try
                    {
                        dbTran.Rollback();
                    }
                    catch (Exception transEx)
                    {
                        LogEx.LogDebug(transEx.Message);
                    }
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Applies the caller's edited arrival fields onto the arrival record. After Execute this
        /// usually takes the update branch, because SetArrivalInfo has already created the record.
        /// </summary>
        private void UpdateOtherArrivalInfo(ReceiptEditDTO data)
        {
            if (RecepitArrivalData == null)
            {
                _recepitArrivalData = new receipt_arrival();
                _recepitArrivalData.Extend(data);
                _recepitArrivalData.AutoFillModelData(_unity);
                _repo.Insert(_recepitArrivalData);
            }
            else
            {
                _recepitArrivalData.Extend(data);
                _recepitArrivalData.AutoFillModelData(_unity);
                _repo.Update(_recepitArrivalData);
            }
            // Commits through _unitofWork, not through the wrap that Execute uses.
            _unitofWork.Commit();
        }

        /// <summary>
        /// The order of steps matters: quantities are set first, line statuses are derived from
        /// them, and UpdateReceipt then rolls those statuses up to the receipt.
        /// </summary>
        public void Execute()
        {
            CheckReceiptExist();
            CheckReceiptStatus();
            bool IsArrivalComplete = AllOrderProcess.Any(a => a.PROCESS_STATUS == ProcessStatus.Complete && a.EXECUTE_RPSTEP_SC == Step);
            // In repeat-arrival mode, a receipt whose arrival step is already complete is left
            // untouched. This is why ArrivalByEquipment and PartArrival call SetDetailStatus and
            // SetArrivalInfo again after Execute.
            if (IsMoreTimesArrival && IsArrivalComplete)
            {
                return;
            }
            SetDetailArriveQty();
            SetDetailStatus();
            SetArrivalInfo();
            UpdateReceipt();
            _unitofWorkWrap.Commit();
        }

        /// <summary>
        /// Lines already Received or PartReceived keep their status. For example, expected 10 and
        /// arrived 4 gives PartArrival, and arrived 10 gives Arrival. With nothing arrived, or more
        /// arrived than expected, the status is unchanged but the line is still saved.
        /// </summary>
        private void SetDetailStatus()
        {
            int[] finishedStatus = new[] { ReceiptStatus.Received, ReceiptStatus.PartReceived };
            foreach (var item in Details)
            {
                if (!finishedStatus.Contains(item.RECEIPT_STATUS_SC))
                {
                    if (item.EXPECTED_QTY > (item.ARRIVED_QTY ?? 0) && (item.ARRIVED_QTY ?? 0) > 0)
                    {
                        item.RECEIPT_STATUS_SC = ReceiptStatus.PartArrival;
                    }
                    if (item.EXPECTED_QTY == (item.ARRIVED_QTY ?? 0) && (item.ARRIVED_QTY ?? 0) > 0)
                    {
                        item.RECEIPT_STATUS_SC = ReceiptStatus.Arrival;
                    }
                    item.AutoFillModelData(_unity);
                    _repo.Update(item);
                }
            }
        }

        /// <summary>
        /// In the default mode every line is treated as fully arrived. ArrivalByEquipment and
        /// PartArrival turn this off because they have already set real quantities.
        /// </summary>
        private void SetDetailArriveQty()
        {
            if (IsSetDefaultDetailArriveQty)
            {
                Details.ForEach(f => f.ARRIVED_QTY = f.EXPECTED_QTY);
            }
        }

        /// <summary>
        /// Stamps the confirming user and the current time on the arrival record, inserting the
        /// record if the receipt has none yet.
        /// </summary>
        private void SetArrivalInfo()
        {
            if (RecepitArrivalData == null)
            {
                _recepitArrivalData = new receipt_arrival();
                _recepitArrivalData.RECEIPT_ID = _order.RECEIPT_ID;
                _recepitArrivalData.ARRIVAL_CONFIRM_DATE = DateTime.Now;
                _recepitArrivalData.ARRIVAL_CONFIRM_BY = loginUser.UserID;
                _recepitArrivalData.ACTUAL_ARRIVAL_DATE = DateTime.Now;
                _recepitArrivalData.AutoFillModelData(_unity);
                _repo.Insert(_recepitArrivalData);
            }
            else
            {
                _recepitArrivalData.ARRIVAL_CONFIRM_DATE = DateTime.Now;
                _recepitArrivalData.ARRIVAL_CONFIRM_BY = loginUser.UserID;
                _recepitArrivalData.ACTUAL_ARRIVAL_DATE = DateTime.Now;
                _recepitArrivalData.AutoFillModelData(_unity);
                _repo.Update(_recepitArrivalData);
            }

            // Commits through the wrap, which also saves anything queued earlier on it, such as
            // equipment rows.
            _unitofWorkWrap.Commit();
        }
        /// <summary>
        /// Both flags start in the default mode and are only changed by SetMoreTimesArrival,
        /// ArrivalByEquipment and PartArrival. Reset does not clear them, so they carry over to
        /// later receipts on the same instance.
        /// </summary>
        private bool IsMoreTimesArrival = false;
        private bool IsSetDefaultDetailArriveQty = true;
        public void SetMoreTimesArrival()
        {
            IsMoreTimesArrival = true;
        }
        private void CheckReceiptStatus()
        {
            // Closed or cancelled receipts are rejected in every mode.
            if (_order.RECEIPT_STATUS_SC == CommonStatus.Closed || _order.RECEIPT_STATUS_SC == CommonStatus.Cancelled)
            {
                throw new BusinessException(C.R("ORDER_CANCELED_OR_CLOSED"), "IN000008");
            }
            // In repeat-arrival mode the step-order check done by InboundFunction is skipped.
            if (IsMoreTimesArrival)
            {
                return;
            }
            try
            {
                _inboundfunction.CheckReceiptStatus(_unity, _order.RECEIPT_ID, Step, false, AllOrderProcess);
            }
            catch (Exception ex)
            {
                // Rewraps any failure as a BusinessException that keeps the original message.
                throw new BusinessException(ex.Message);
            }
        }

        /// <summary>
        /// Rolls the line statuses up into the receipt, marks this step's process row, recomputes
        /// the operation flow and logs the operation. It saves through the repository but does not
        /// commit.
        /// </summary>
        public void UpdateReceipt()
        {
            var receipt_process = _repo.Get<receipt_process>(n => n.RECEIPT_ID == _order.RECEIPT_ID);
            var orderProcess = AllOrderProcess;
            _order.RECEIPT_STATUS_SC = GetReceiptStatus(Details, _order.RECEIPT_STATUS_SC);
            _order.ACTUAL_ARRIVAL_DATE = DateTime.Now;
            // With no arrived total recorded, the receipt is taken as fully arrived, so the
            // expected total is copied.
            if (_order.TOTAL_ARRIVED_QTY.GetValueOrDefault() == 0)
            {
                _order.TOTAL_ARRIVED_QTY = _order.TOTAL_EXPECTED_QTY;
            }
            UpdateCurrentProcess(orderProcess.FirstOrDefault(d => d.EXECUTE_RPSTEP_SC == Step), _order);
            receipt_process.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(_order.RECEIPT_ID, receipt_process.RECEIPT_OPERATION_FLOW, orderProcess, "IN");
            _repo.Update(receipt_process);

            _order.AutoFillModelData(_unity);
            UpdateOperation("InboundInfoService_000113");
            _repo.Update(_order);
        }

        /// <summary>
        /// Ignores closed and cancelled lines. No remaining lines gives New, and one distinct
        /// status is used as it is. With several statuses, the highest decides: any received status
        /// gives PartReceived, arrival statuses give Arrival, anything else gives PartPalletized.
        /// </summary>
        private int GetReceiptStatus(ICollection<receipt_detail> details, int oldstatus)
        {
            int status = 0;
            List<int> statusList = details.Where(w => !new[] { CommonStatus.Cancelled, (int)CommonStatus.Closed }.Contains(w.RECEIPT_STATUS_SC)).Select(s => s.RECEIPT_STATUS_SC).Distinct().ToList<int>();
            if (statusList.Count == 0)
            {
                status = ReceiptStatus.New;
            }
            else if (statusList.Count == 1)
            {
                status = statusList.First();
            }
            else
            {
                int maxstatus = statusList.Max();
                if (maxstatus == ReceiptStatus.Received || maxstatus == ReceiptStatus.PartReceived)
                {
                    status = ReceiptStatus.PartReceived;
                }
                else if (maxstatus == ReceiptStatus.Arrival || maxstatus == ReceiptStatus.PartArrival)
                {
                    status = ReceiptStatus.Arrival;
                }
                else
                {
                    status = ReceiptStatus.PartPalletized;
                }
            }

            // The receipt itself is never left at PartArrival; for example, when all lines are
            // PartArrival, the receipt becomes Arrival.
            status = status == ReceiptStatus.PartArrival ? ReceiptStatus.Arrival : status;
            return status;
        }
        public void UpdateOperation(string operate)
        {
            // Writes an operation log entry for the current receipt through _unitofWork.
            _incommonmethod.ReceiptOperationNew(_order.RECEIPT_ID, string.Empty, "InboundInfoService_000333", "", operate, _unity, _unitofWork);
        }

        /// <summary>
        /// Sets a step's process status from the receipt's progress, then fixes its start and end
        /// times. For Palletize with 100 expected, palletized line totals of 0, 40 and 100 give
        /// New, Processing and Complete.
        /// </summary>
        public void UpdateCurrentProcess(receipt_process_list process, receipt receipt)
        {
            switch (process.EXECUTE_RPSTEP_SC)
            {
                case ReceiptStep.Arrival:
                    process.PROCESS_STATUS = ProcessStatus.Complete;
                    break;
                case ReceiptStep.Palletize:
                    // The palletized amount is summed over the cached Details, so lines excluded
                    // there do not count.
                    if (Details.Sum(s => s.PALLETIZED_QTY ?? 0) > 0 && Details.Sum(s => s.PALLETIZED_QTY ?? 0) < receipt.TOTAL_EXPECTED_QTY)
                    {
                        process.PROCESS_STATUS = ProcessStatus.Processing;
                    }
                    else if (Details.Sum(s => s.PALLETIZED_QTY ?? 0) <= 0)
                    {
                        process.PROCESS_STATUS = ProcessStatus.New;
                    }
                    else
                    {
                        process.PROCESS_STATUS = ProcessStatus.Complete;
                    }
                    break;
                case ReceiptStep.Receive:
                    // Receive works the same way on TOTAL_RECEIVED_QTY: nothing received gives
                    // New, less than expected gives Processing, otherwise Complete.
                    if (receipt.TOTAL_RECEIVED_QTY <= 0)
                    {
                        process.PROCESS_STATUS = ProcessStatus.New;
                    }
                    else if (receipt.TOTAL_RECEIVED_QTY > 0 && receipt.TOTAL_RECEIVED_QTY < receipt.TOTAL_EXPECTED_QTY)
                    {
                        process.PROCESS_STATUS = ProcessStatus.Processing;
                    }
                    else
                    {
                        process.PROCESS_STATUS = ProcessStatus.Complete;
                    }
                    break;
                case ReceiptStep.Execute:
                    process.PROCESS_STATUS = receipt.PT_STATUS_SC;
                    break;
                case ReceiptStep.WarehouseTask:
                    process.PROCESS_STATUS = receipt.PT_STATUS_SC;
                    break;
                default: break;
            }

            // New clears both times. Processing keeps an existing start time and clears the end.
            // Complete keeps the start time and sets the end to now.
            switch (process.PROCESS_STATUS)
            {
                case ProcessStatus.New:
                    process.EXECUTE_E_DATE = null;
                    process.EXECUTE_B_DATE = null;
                    break;
                case ProcessStatus.Processing:
                    process.EXECUTE_E_DATE = null;
                    process.EXECUTE_B_DATE = process.EXECUTE_B_DATE ?? DateTime.Now;
                    break;
                case ProcessStatus.Complete:
                    process.EXECUTE_B_DATE = process.EXECUTE_B_DATE ?? DateTime.Now;
                    process.EXECUTE_E_DATE = DateTime.Now;
                    break;
                default: break;
            }
            process.AutoFillModelData(_unity);
            _repo.Update(process);
        }

        /// <summary>
        /// All checks and the pack split run before any line changes, so a quantity that no pack
        /// can hold throws while the lines are still untouched. Execute may return early in repeat
        /// mode, so the line statuses and arrival record are refreshed explicitly afterwards.
        /// </summary>
        public void ArrivalByEquipment(EquipmentArrivalSkuDTO skuInfo)
        {
            CheckReceiptExist();
            CheckSkuIsInReceipt(skuInfo);
            CheckArrivalQtyMoreZero(skuInfo);
            CheckArrivalQtyMoreExpectedQty(skuInfo);
            var receiptEquipmentDetails = GenerateReceiptEquipmentDetails(skuInfo);
            GenerateReceiptDetails(skuInfo);
            _unitofWorkWrap.Insert(receiptEquipmentDetails);
            // A null arrived total counts as zero before this arrival is added.
            _order.TOTAL_ARRIVED_QTY = _order.TOTAL_ARRIVED_QTY.GetValueOrDefault() + skuInfo.ArrivalQty;
            _order.ARRIVAL_MODE = ArrivalMode.EquipmentArrival.OrdinalCode();
            IsMoreTimesArrival = true;
            IsSetDefaultDetailArriveQty = false;
            Execute();
            SetDetailStatus();
            SetArrivalInfo();
        }

        /// <summary>
        /// Fills open lines of the SKU in Details order. For example, with lines expected 10
        /// arrived 6 and expected 5 arrived 0, an arrival of 7 brings the first to 10 and the
        /// second to 3. CheckArrivalQtyMoreExpectedQty ensures the quantity fits.
        /// </summary>
        private void GenerateReceiptDetails(EquipmentArrivalSkuDTO skuInfo)
        {
            var receiptDetails = Details.Where(x =>
                x.SKU_ID == skuInfo.SkuId &&
                (x.EXPECTED_QTY ?? 0) > (x.ARRIVED_QTY ?? 0)).ToList();
            var restNum = skuInfo.ArrivalQty;
            foreach (var receiptDetail in receiptDetails)
            {
                if (restNum <= 0)
                {
                    break;
                }
                var unArrivalNum = receiptDetail.EXPECTED_QTY.Value - (receiptDetail.ARRIVED_QTY ?? 0);
                if (restNum <= unArrivalNum)
                {
                    receiptDetail.ARRIVED_QTY = (receiptDetail.ARRIVED_QTY ?? 0) + restNum;
                    restNum = 0;
                }
                else
                {
                    receiptDetail.ARRIVED_QTY = receiptDetail.EXPECTED_QTY;
                    restNum -= unArrivalNum;
                }
            }
        }

        /// <summary>
        /// Splits the arrival into one row per pack level, taking the largest whole packs first.
        /// For example, 30 units with a level of PACK_QTY 12 and level "1" of PACK_QTY 1 gives 24
        /// and then 6. Any amount left over throws.
        /// </summary>
        private List<receipt_equipment_detail> GenerateReceiptEquipmentDetails(
            EquipmentArrivalSkuDTO skuInfo)
        {
            var receiptEquipmentDetails = new List<receipt_equipment_detail>();
            // Line IDs continue after the highest one found, looking in the wrap first and then in
            // the repository, so new rows never reuse an existing number.
            var maxLineId = _unitofWorkWrap.GetByQuery<receipt_equipment_detail>(x => x.RECEIPT_ID == _order.RECEIPT_ID)
                                .OrderByDescending(x => x.LINE_ID)?.FirstOrDefault()?.LINE_ID
                            ?? 0;
            if (maxLineId == 0)
            {
                maxLineId = _repo.GetQueryableByQuery<receipt_equipment_detail>(x => x.RECEIPT_ID == _order.RECEIPT_ID)
                               .OrderByDescending(x => x.LINE_ID)?.FirstOrDefault()?.LINE_ID
                            ?? 0;
            }
            // Template holding the fields every row shares; each row is mapped into a separate
            // copy of it.
            var example = new receipt_equipment_detail
            {
                RECEIPT_ID = _order.RECEIPT_ID,
                SKU_ID = skuInfo.SkuId,
                SKU_NAME = skuInfo.SkuName,
                PACK_ID = skuInfo.PackId,
                ARRIVAL_MODE = ArrivalMode.EquipmentArrival.OrdinalCode()
            };
            baseService.AutoFillModelData(example);
            skuPackService.Init(skuInfo.PackId);
            var restArrivalNum = skuInfo.ArrivalQty;
            // Levels are ordered as strings, highest first.
            foreach (var packLevel in skuInfo.PackLevels.OrderByDescending(x => x))
            {
                var packQty = skuPackService.GetPack(packLevel)?.PACK_QTY ?? 0;
                if (packQty <= 0)
                {
                    continue;
                }
                // Level "1" takes everything still left; other levels take only whole packs, so 30
                // over a PACK_QTY of 12 gives 2.
                var qty = packLevel == "1" ? restArrivalNum : Math.Floor(restArrivalNum / packQty);
                if (qty == 0)
                {
                    continue;
                }
                var arrivalNum = qty * packQty;
                var equipmentDetail = AutoMapperTool.Map(example);
                equipmentDetail.LINE_ID = ++maxLineId;
                equipmentDetail.ARRIVED_QTY = arrivalNum;
                equipmentDetail.UOM_ID = skuPackService.GetPack(packLevel).UOM_ID;
                equipmentDetail.PACK_QTY = packQty;
                receiptEquipmentDetails.Add(equipmentDetail);
                restArrivalNum -= arrivalNum;
                if (restArrivalNum <= 0)
                {
                    break;
                }
            }
            if (restArrivalNum > 0)
            {
                throw new BusinessException(string.Format(C.R("ArrivalService_Check1"), skuInfo.SkuId));
            }
            return receiptEquipmentDetails;
        }

        private void CheckReceiptExist()
        {
            if (_order == null)
            {
                throw new BusinessException(C.R("RECEIPT_NOT_EXIST"));
            }
        }

        /// <summary>
        /// Queries the database directly, so lines that are closed or cancelled (and hidden from
        /// Details) still count as the SKU being on the receipt.
        /// </summary>
        private void CheckSkuIsInReceipt(EquipmentArrivalSkuDTO skuInfo)
        {
            if (!_repo.GetQueryableByQuery<receipt_detail>(x =>
                x.RECEIPT_ID == _order.RECEIPT_ID && x.SKU_ID == skuInfo.SkuId).Any())
            {
                throw new BusinessException(string.Format(C.R("ArrivalService_Check2"), skuInfo.SkuId));
            }
        }

        /// <summary>
        /// The arrival may not exceed what the receipt still expects of the SKU (expected less
        /// arrived, over its lines).
        /// </summary>
        private void CheckArrivalQtyMoreExpectedQty(EquipmentArrivalSkuDTO skuInfo)
        {
            // Each line contributes no less than zero, so an over-arrived line does not lower the
            // total. For example, expected 10 arrived 12 plus expected 5 arrived 0 gives 5.
            var openQty = Details.Where(x => x.SKU_ID == skuInfo.SkuId).Sum(x => Math.Max((x.EXPECTED_QTY ?? 0) - (x.ARRIVED_QTY ?? 0), 0));
            if (skuInfo.ArrivalQty > openQty)
            {
                throw new BusinessException(string.Format(C.R("ArrivalService_Check4"), skuInfo.SkuId));
            }
        }

        /// <summary>
        /// Zero and negative quantities are both rejected.
        /// </summary>
        private void CheckArrivalQtyMoreZero(EquipmentArrivalSkuDTO skuInfo)
        {
            if (skuInfo.ArrivalQty <= 0)
            {
                throw new BusinessException(string.Format(C.R("ArrivalService_Check3"), skuInfo.SkuId));
            }
        }

        /// <summary>
        /// Adds the given arrived quantities to the matching lines by LINE_ID, then runs the
        /// arrival flow in repeat mode. A line that is not in Details, or one whose arrival would
        /// pass its expected quantity, throws before anything is saved.
        /// </summary>
        public void PartArrival(List<ReceiptDetailEditDTO> details)
        {
            CheckReceiptExist();
            foreach (var detail in details)
            {
                var currentReceiptDetail = Details.FirstOrDefault(n => n.LINE_ID == detail.LINE_ID);
                if (currentReceiptDetail == null)
                {
                    throw new BusinessException($"{C.R("LINE_ID")}{detail.LINE_ID},不在{_order.RECEIPT_ID}中");
                }
                // For example, expected 10 with 3 already arrived rejects an addition of 8,
                // because 11 exceeds 10.
                var overExpectedQty = currentReceiptDetail.EXPECTED_QTY < (currentReceiptDetail.ARRIVED_QTY ?? 0) + detail.ARRIVED_QTY;
                if (overExpectedQty)
                {
                    throw new BusinessException($"{C.R("LINE_ID")}{detail.LINE_ID},{C.R("ARRIVED_QTY")}不能超过{C.R("EXPECTED_QTY")}");
                }
                currentReceiptDetail.ARRIVED_QTY = (currentReceiptDetail.ARRIVED_QTY ?? 0) + detail.ARRIVED_QTY;
            }
            // The receipt total grows by the sum of all submitted quantities.
            _order.TOTAL_ARRIVED_QTY = _order.TOTAL_ARRIVED_QTY.GetValueOrDefault() + details.Sum(n => n.ARRIVED_QTY);
            IsMoreTimesArrival = true;
            IsSetDefaultDetailArriveQty = false;
            // The first arrival on a receipt completes this step's process row and moves the
            // receipt to Arrival before Execute runs its checks.
            if (_order.RECEIPT_STATUS_SC < ReceiptStep.Arrival)
            {
                UpdateCurrentProcess(AllOrderProcess.FirstOrDefault(n => n.EXECUTE_RPSTEP_SC == Step), _order);
                _order.RECEIPT_STATUS_SC = ReceiptStatus.Arrival;
            }
            // Execute may return early once the step is complete, so the status, arrival record
            // and receipt roll-up are repeated explicitly and then committed through the wrap.
            Execute();
            SetDetailStatus();
            SetArrivalInfo();
            UpdateReceipt();
            _unitofWorkWrap.Commit();
        }
    }
}
