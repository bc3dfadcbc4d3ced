/*
 * Records palletizing quantities for inbound receipts. It either edits one existing
 * receipt_detail_lpn row or creates such rows in bulk from request items, moving quantities onto
 * receipt detail lines and updating receipt and process status, with each public call inside one
 * database transaction. The single-row path works on one receipt held in _order, which Init sets;
 * that receipt's details, lots, UDFs and process rows load lazily and are cleared whenever the
 * receipt changes, so Init must run before any lazy property or SaveOperation is used.
 * UpdatePalletizedInfo runs validation, Init, the row update, then status and logging in that
 * order, because the status step reads the detail quantities that the update has just changed in
 * the cached Details list. BatchSaveReceiptDetailLpn does not use that per-receipt state; it loads
 * every referenced receipt, detail, rule and LPN up front and then works through the items grouped
 * by receipt.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Publish;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class PalletizedService
    {
       
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// Receipt that Init has selected. The lazy properties, SaveOperation and UpdateOrderStatus
        /// all read its RECEIPT_ID, so they need Init to have run with a receipt that exists.
        /// </summary>
        private receipt _order;
        /// <summary>
        /// These caches stay null until their property is first read, and Reset sets them back to
        /// null when Init switches receipts.
        /// </summary>
        private List<receipt_process_list> _allProcess;
        private List<receipt_detail> _details;
        private List<receipt_detail_lot> _detailLots;
        private List<receipt_detail_udf> _detailUdfs;
        private receipt_udf _udf;

        private Common.Cache.CacheSysSetting _sysSetting;
        private Inbound.InboundFunction _inboundFunctiion;

        private List<ReceiptDetailEditDTO> _receiptDetails;
        private List<receipt_detail_history> _receiptDetailHistories;
        private CacheOwnerInfo _cacheOwner;
        private Inbound.InboundCommonMethod _incommonmethod;
        /// <summary>
        /// Warehouse configuration loaded once per instance. It is passed to the number generator,
        /// and its WH_DATABASE_TYPE picks the IOutboundSql implementation used in the batch path.
        /// </summary>
        private RoleManage.DTO.WHConfigQueryDTO _whModel;

        /// <summary>
        /// Resolves every collaborator from the same work context, so the repository and the unit
        /// of work share that context's data context and the transaction started on it.
        /// </summary>
        public PalletizedService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _sysSetting = new Common.Cache.CacheSysSetting(unity);
            _inboundFunctiion = unity.Resolve<Inbound.InboundFunction>();
            _cacheOwner = unity.Resolve<CacheOwnerInfo>();
            _incommonmethod = unity.Resolve<Inbound.InboundCommonMethod>();
            _whModel = CommonMethod.GetWh(unity);
        }

        /// <summary>
        /// 自动填充字段
        /// </summary>
        private void AutoFillModelData<T>(T data)
        {
            // Delegates to CommonMethod with this instance's work context, which lets generic
            // callers such as the batch path fill lpn, receipt_detail_lpn and process rows the
            // same way.
            CommonMethod.AutoFillModelData(data, _unity);
        }

        /// <summary>
        /// 记录当前收货单的操作日志
        /// </summary>
        private void SaveOperation(string operationName)
        {
            // Logs against _order, so it only works after Init. It shares _unitofWork, so the log
            // entry commits or rolls back with the palletizing change.
            _incommonmethod.ReceiptOperation(_order.RECEIPT_ID, string.Empty, operationName, string.Empty, _unity, _unitofWork);
        }
        #region 属性

        /// <summary>
        /// Each property loads on first read for the receipt in _order and returns the same list
        /// afterwards. Changes made to the returned objects are seen by every later reader until
        /// Reset runs.
        /// </summary>
        public receipt_udf Udf
        {
            get
            {
                if (_udf == null)
                {
                    _udf = GetUdf(_order.RECEIPT_ID);
                }
                return _udf;
            }
        }
        
        public List<receipt_process_list> AllProcess
        {
            get
            {
                if (_allProcess == null)
                {
                    _allProcess = GetAllProcess();
                }
                return _allProcess;
            }
        }

        /// <summary>
        /// The private setter lets this class replace the cached list, while outside callers can
        /// only read it.
        /// </summary>
        public List<receipt_detail> Details
        {
            get
            {
                if (_details == null)
                {
                    _details = GetDetails(_order.RECEIPT_ID);
                }
                return _details;
            }
            private set
            {
                _details = value;
            }
        }


        public List<receipt_detail_lot> DetailLots
        {
            get
            {
                if (_detailLots == null)
                {
                    _detailLots = GetDetailLots(_order.RECEIPT_ID);
                }
                return _detailLots;
            }
        }

        public List<receipt_detail_udf> DetailUdfs
        {
            get
            {
                if (_detailUdfs == null)
                {
                    _detailUdfs = GetDetailUdfs(_order.RECEIPT_ID);
                }
                return _detailUdfs;
            }
        }

        #endregion 属性

        #region 数据访问层

        private receipt Get(string receiptId)
        {
            return _repo.GetByID<receipt>(receiptId);
        }

        private receipt_udf GetUdf(string receiptId)
        {
            return _repo.Get<receipt_udf>(n => n.RECEIPT_ID == receiptId);
        }

        private List<receipt_detail> GetDetails(string receiptId)
        {
            return _repo.GetByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptId);
        }

        private List<receipt_detail_lot> GetDetailLots(string receiptId)
        {
            return _repo.GetByQuery<receipt_detail_lot>(n => n.RECEIPT_ID == receiptId);
        }

        private List<receipt_detail_udf> GetDetailUdfs(string receiptId)
        {
            return _repo.GetByQuery<receipt_detail_udf>(n => n.RECEIPT_ID == receiptId);
        }


        #endregion

        #region 初始化

        public void Init(string receiptId)
        {
            // Reloading is skipped for the receipt that is already loaded, so its caches,
            // including any in-memory changes to Details, are kept across calls for the same
            // receipt id.
            if (_order != null && _order.RECEIPT_ID == receiptId)
            {
                return;
            }
            // A missing receipt leaves _order null here rather than failing; CheckOrderExist is
            // what turns that into an error.
            Init(Get(receiptId));
        }
        public void Init(receipt receipt)
        {
            // Setting a new receipt always clears the caches, even if the same receipt object is
            // passed again.
            _order = receipt;
            Reset();
        }

        private void CheckOrderExist()
        {
            if (_order == null)
            {
                throw new BusinessException(C.R("RECEIPT_NOT_EXIST_OR_DELETED"));
            }
        }

        /// <summary>
        /// This clears the receipt-level caches, including the cached process rows, so they are
        /// reloaded for the current receipt.
        /// </summary>
        private void Reset()
        {
            _allProcess = null;
            _udf = null;
            _details = null;
            _detailLots = null;
            _detailUdfs = null;
        }

        #region 单据其他表数据访问

        /// <summary>
        /// 订单流程数据
        /// </summary>
        private receipt_process GetProcess()
        {
            // Reads the single receipt_process header row of the current receipt;
            // UpdateOrderStatus recomputes its operation flow from the step rows.
            return _repo.Get<receipt_process>(n => n.RECEIPT_ID == _order.RECEIPT_ID);
        }

        private List<receipt_process_list> GetAllProcess()
        {
            return _repo.GetByQuery<receipt_process_list>(n => n.RECEIPT_ID == _order.RECEIPT_ID);
        }

        #endregion

        #endregion

        /// <summary>
        /// 收货码盘
        /// </summary>
        public void UpdatePalletizedInfo(ReceiptDetailLpnEditDTO data)
        {
            // The explicit transaction wraps both the repository changes committed by _unitofWork
            // and the operation log, so a failure in any step undoes all of them.
            var transaction = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                // Request fields are checked before Init, so an invalid request fails without
                // loading the receipt.
                CheckSaveData(data);

                Init(data.RECEIPT_ID);
                CheckOrderExist();
                UpdatePalletizedData(data);

                // Palletizing counts as complete only when the receipt has at least one line and
                // every line has palletized at least its expected quantity. For example, lines
                // expecting 10 and 10 with 10 and 6 palletized give false, so the step stays
                // Processing. An empty receipt is never complete.
                UpdateOrderStatus(ReceiptStep.Palletized, Details.Any()&& Details.All(a=>a.EXPECTED_QTY<=a.PALLETIZED_QTY ));
                
                SaveOperation(C.R("UPDATE_PALLETIZED_INFO"));

                _unitofWork.Commit();
                transaction.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    // The unit of work is reset before the transaction rolls back, so pending
                    // repository changes are dropped. A failing rollback is only logged, and the
                    // original exception is rethrown.
                    _unitofWork.Reset();
                    transaction.Rollback();
                }
                catch (Exception rollbackex)
                {
                    LogEx.LogDebug(rollbackex.Message);
                }

                throw ex;
            }
            finally
            {
                transaction.Dispose();
            }
        }

        private void CheckSaveData(ReceiptDetailLpnEditDTO data)
        {
            if (string.IsNullOrEmpty(data.RECEIPT_ID))
            {
                throw new BusinessException(C.R("PalletizedService_Check1"));
            }

            if (string.IsNullOrEmpty(data.LINE_ID))
            {
                throw new BusinessException(C.R("PalletizedService_Check2"));
            }

            // Only an explicit zero is rejected. A null quantity passes, and UpdatePalletizedData
            // then leaves the row and line quantities as they are.
            if (data.PALLETIZED_QTY == 0)
            {
                throw new BusinessException(C.R("PalletizedService_Check3"));
            }
        }

        /// <summary>
        /// 码盘信息
        /// </summary>
        private void CheckPalletizedInfo(receipt_detail_lpn data)
        {
            // A row already marked received can no longer be changed through palletizing.
            if (data.IS_RECEIVED == "Y")
            {
                throw new BusinessException(C.R("PalletizedService_Check4"));
            }
        }

        private void CheckDetailInfo(receipt_detail detail)
        {
            // Closed and cancelled detail lines accept no further palletizing.
            if (detail.RECEIPT_STATUS_SC == DTO.Enum.CommonStatus.Closed || detail.RECEIPT_STATUS_SC == DTO.Enum.CommonStatus.Cancelled)
            {
                throw new BusinessException(C.R("PalletizedService_Check5"));
            }
        }

        private void UpdatePalletizedData(ReceiptDetailLpnEditDTO data)
        {
            // The LPN row is looked up by receipt id and its own LINE_ID, not by the receipt
            // detail line.
            var lpnData = _repo.GetByID<receipt_detail_lpn>(data.RECEIPT_ID, data.LINE_ID);

            // A request without a receipt line takes the stored one before the request is mapped
            // onto the row at the end, so the link to the detail line is kept.
            if (data.RECEIPT_LINE_ID == 0)
            {
                data.RECEIPT_LINE_ID = lpnData.RECEIPT_LINE_ID;
            }

            CheckPalletizedInfo(lpnData);

            // The detail line comes from the cached Details list, so the quantity change below
            // also updates the object that UpdateOrderStatus and the completion check read
            // afterwards.
            var detailInfo = Details.FirstOrDefault(f => f.LINE_ID == lpnData.RECEIPT_LINE_ID);

            CheckDetailInfo(detailInfo);

            // Quantities change only when a positive quantity differs from the stored one.
            // Otherwise only the other request fields are mapped onto the row.
            if (data.PALLETIZED_QTY != null && data.PALLETIZED_QTY > 0 && data.PALLETIZED_QTY != lpnData.PALLETIZED_QTY)
            {
                if (data.PALLETIZED_QTY > detailInfo.EXPECTED_QTY)
                {
                    throw new BusinessException(C.R("PalletizedService_Check6"));
                }

                // diffQty is the requested quantity minus the row's stored quantity. It is
                // negative when palletizing is reduced.
                decimal diffQty = CommonMethod.GetDecReduce(new decimal?[] { data.PALLETIZED_QTY, lpnData.PALLETIZED_QTY });

                // Only an increase is checked against what the line still has open. For example,
                // expected 100 with 80 palletized leaves 20, so changing a row from 30 to 55 (diff
                // 25) is rejected. A decrease skips this check.
                if (diffQty > 0 && diffQty > CommonMethod.GetDecReduce(new decimal?[] { detailInfo.EXPECTED_QTY, detailInfo.PALLETIZED_QTY }))
                {
                    throw new BusinessException(C.R("PalletizedService_Check7"));
                }

                // Adding the same difference to both the row and its detail line keeps the line
                // total equal to the sum of its rows.
                lpnData.PALLETIZED_QTY += diffQty;
                detailInfo.PALLETIZED_QTY += diffQty;
                // The line status is recomputed from the updated in-memory detail passed in, then
                // the line is saved together with the auto-filled fields.
                detailInfo.RECEIPT_STATUS_SC = _incommonmethod.GetReceiptDetailStatus(detailInfo.RECEIPT_ID, detailInfo.LINE_ID, _unity, detailInfo);
                CommonMethod.AutoFillModelData(detailInfo, _unity);
                _repo.Update(detailInfo);
            }

            // The request is mapped onto the row after the quantity work, so the row's other
            // fields take the request's values.
            DTO.AutoMapper.Extend(lpnData, data);
            CommonMethod.AutoFillModelData(lpnData, _unity);
            _repo.Update(lpnData);
        }

        /// <summary>
        /// 更新订单状态
        /// </summary>
        private void UpdateOrderStatus(int step, bool isComplete)
        {
            // Receipt status is derived from the cached Details, which already include this call's
            // quantity change.
            _order.RECEIPT_STATUS_SC = _incommonmethod.GetReceiptStatus(_order.RECEIPT_ID, _unity, Details);

            var data = AllProcess.FirstOrDefault(n => n.EXECUTE_RPSTEP_SC == step);

            // The begin time is set only on the first palletizing of the step; later edits keep
            // it.
            if (!data.EXECUTE_B_DATE.HasValue)
            {
                data.EXECUTE_B_DATE = DateTime.Now;
            }

            data.PROCESS_STATUS = isComplete ? ProcessStatus.Complete : ProcessStatus.Processing;

            if (data.PROCESS_STATUS == ProcessStatus.Complete)
            {
                // An end time is written only when the step completes. A step that drops back to
                // Processing keeps any end time it already had.
                data.EXECUTE_E_DATE = DateTime.Now;
            }

            var process = GetProcess();
            // The header's operation flow is rebuilt from all cached step rows of this receipt,
            // including the status just set.
            process.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(_order.RECEIPT_ID, process.RECEIPT_OPERATION_FLOW, AllProcess,"IN");
            _repo.Update(process);
        }



        /// <summary>
        /// 批量保存收货单上架表信息
        /// </summary>
        public void BatchSaveReceiptDetailLpn(List<ReceiptDetailLpnEditDTO> lpnlist)
        {
            //登录信息
            var _user = UserContext.GetLoginUser();
            // One transaction covers every receipt in the list, so a failure on any item rolls
            // back the whole batch. On failure the transaction is rolled back, rollback errors are
            // only logged, and the original exception is rethrown.
            var transaction = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                //根据订单号分组
                var receiptids = lpnlist.Select(s => s.RECEIPT_ID).Distinct().ToList();

                //收集库位
                var locids = lpnlist.Select(s => s.LOC).Distinct().RemoveNull().ToList();

                // Only items that carry an LPN id take part in the LPN lookup.
                var lpnIds = lpnlist.Where(w => !CommonMethod.CheckIsNull(w.LPN_ID)).Select(s => s.LPN_ID).ToList();


                //获取订单流程数据
                var processDatas = _repo.GetByQuery<receipt_process_list>(q => receiptids.Contains(q.RECEIPT_ID));
                //获取当前码盘节点
                var nowprocessModel = processDatas.FirstOrDefault(f => f.EXECUTE_RPSTEP_SC == ReceiptStatus.Palletized);
                if (nowprocessModel != null)
                {
                    // Rejects the batch when some step ordered after a receipt's palletizing step
                    // already has a real end time, meaning a later stage has finished. The message
                    // names that step.
                    var next = processDatas.FirstOrDefault(f => f.EXECUTE_E_DATE.HasValue && f.EXECUTE_E_DATE != DateTime.MinValue && processDatas.Any(p => p.RECEIPT_ID == f.RECEIPT_ID && p.EXECUTE_RPSTEP_SC == ReceiptStatus.Palletized && f.SEQ_NO > p.SEQ_NO));
                    if (next != null && next.EXECUTE_E_DATE.HasValue && next.EXECUTE_E_DATE != DateTime.MinValue)
                    {
                        throw new BusinessException(string.Format(C.R("PalletizedService_Check8"), next.EXECUTE_RPSTEP_DESCR));
                    }
                    // Takes the first loaded step row whose SEQ_NO is below the palletizing step
                    // found above, and requires it to have both begun and ended.
                    var prev = processDatas.FirstOrDefault(f => f.SEQ_NO < nowprocessModel.SEQ_NO);
                    if (prev != null && (prev.EXECUTE_B_DATE == null || prev.EXECUTE_E_DATE == null || prev.EXECUTE_E_DATE == DateTime.MinValue))
                    {
                        throw new BusinessException(string.Format(C.R("PalletizedService_Check9"), next?.EXECUTE_RPSTEP_DESCR));
                    }
                }

                //获取库位
                var locs = _repo.GetByQuery<location>(q => locids.Contains(q.LOC));

                // Details are read without change tracking, so changes to these objects are not
                // saved by the unit of work. Each line's quantity and status are written through
                // PalletizedUpdateReceiptDetail below.
                List<receipt_detail> details = _unitofWork.DataContext.receipt_detail.AsNoTracking().Where(q => receiptids.Contains(q.RECEIPT_ID)).ToList();

                var detail_lots = _repo.GetByQuery<receipt_detail_lot>(q => receiptids.Contains(q.RECEIPT_ID));

                //获取主单据信息
                var orders = _repo.GetByQuery<Model.Models.receipt>(q => receiptids.Contains(q.RECEIPT_ID));

                //获取订单状态信息
                var processes = _repo.GetByQuery<receipt_process>(q => receiptids.Contains(q.RECEIPT_ID));

                var lpndatas = _repo.GetByQuery<lpn>(w => lpnIds.Contains(w.LPN_ID));

                var skuids = details.Select(s => s.SKU_ID).Distinct().ToList();
                var ownerids = details.Select(s => s.OWNER_ID).Distinct().ToList();
                var skuownerids = details.Select(s => s.SKU_OWNER_ID).Distinct().ToList();
                var packids = details.Select(s => s.PACK_ID).Distinct().ToList();

                //获取货主
                var ownerlist = _repo.GetByQuery<Model.Models.owner>(q => ownerids.Contains(q.OWNER_ID));

                //获取sku规则信息
                var skurules = _repo.GetByQuery<sku_rule>(q => skuownerids.Contains(q.OWNER_ID) && skuids.Contains(q.SKU_ID));

                //获取码盘规则
                var palletizedRuleIds = skurules.Select(s => s.PALLETIZED_RULE_ID).Distinct().RemoveNull().ToList();
                // Owner-level rule ids are added so the owner fallback below can find its rule in
                // the same query.
                palletizedRuleIds.AddRange(ownerlist.Select(s => s.PALLETIZED_RULE_ID).Distinct());
                var palletizedRuleDatas = _repo.GetByQuery<palletized_rule>(q => palletizedRuleIds.Contains(q.PALLETIZED_RULE_ID));



                //获取当前sku对应的码盘规则
                var palletizedRules = skurules.ToDictionary(k => k.SKU_ID, v =>
                {
                    if (!string.IsNullOrEmpty(v.PALLETIZED_RULE_ID))
                    {
                        return palletizedRuleDatas.FirstOrDefault(f => f.PALLETIZED_RULE_ID == v.PALLETIZED_RULE_ID);
                    }
                    else
                    {
                        // First throws if the SKU rule's owner is not among the owners loaded from
                        // the detail lines.
                        var ownerData = ownerlist.First(f => f.OWNER_ID == v.OWNER_ID);
                        if (!string.IsNullOrEmpty(ownerData.PALLETIZED_RULE_ID))
                        {
                            return palletizedRuleDatas.FirstOrDefault(f => f.PALLETIZED_RULE_ID == ownerData.PALLETIZED_RULE_ID);
                        }
                    }
                    return null;
                });

                var groupdata = lpnlist.GroupBy(g => g.RECEIPT_ID);

                var lpns = new List<lpn>();
                var detail_lpns = new List<receipt_detail_lpn>();

                foreach (var gitem in groupdata)
                {
                    //检查订单节点存在
                    var receiptModel = orders.FirstOrDefault(f => f.RECEIPT_ID == gitem.Key);
                    // Every receipt id in the request must exist; its id is prefixed to the
                    // message.
                    if (receiptModel == null)
                    {
                        throw new BusinessException(gitem.Key + C.R("PalletizedService_Check10"));
                    }

                    var process = processes.FirstOrDefault(f => f.RECEIPT_ID == gitem.Key);
                    // Receipts without a process header skip these checks. With a header,
                    // palletizing must be enabled, and a New receipt whose process includes
                    // arrival is rejected.
                    if (process != null)
                    {
                        if (!process.IS_RECEIPT_PALLETIZED.Equals("Y"))
                        {
                            throw new BusinessException(C.R("PalletizedService_Check11"));
                        }

                        if (receiptModel.RECEIPT_STATUS_SC.Equals(ReceiptStatus.New))
                        {
                            //检查订单节点是否做过到货
                            if (process.IS_RECEIPT_ARRIVAL.Equals("Y"))
                            {
                                throw new BusinessException(C.R("PalletizedService_Check12"));
                            }
                        }
                    }

                    //进行检验工作
                    foreach (var item in gitem)
                    {
                        #region 检验

                        #region 首先检查明细
                        /*
                        * 取得明细记录
                        */
                        var skuDetails = details.Where(q => q.RECEIPT_ID == item.RECEIPT_ID).ToList();
                        // Without a receipt line, quantity can spread over every line of the
                        // item's SKU that still has open quantity, in the order the lines were
                        // loaded. With a line, only that line is used, and only if it is still
                        // open.
                        if ((item.RECEIPT_LINE_ID ?? 0) == 0)
                        {
                            //只传入sku_id类型
                            //仅按传入的sku_id进行计算
                            skuDetails = skuDetails.Where(w =>
                            {
                                if (w.SKU_ID == item.SKU_ID)
                                {
                                    return (w.EXPECTED_QTY - w.PALLETIZED_QTY) > 0;
                                }
                                return false;
                            }).ToList();
                        }
                        else
                        {
                            skuDetails = skuDetails.Where(w => w.LINE_ID == item.RECEIPT_LINE_ID && (w.EXPECTED_QTY - w.PALLETIZED_QTY) > 0).ToList();
                        }

                        if (!skuDetails.Any())
                        {
                            throw new BusinessException(C.R("PalletizedService_Check13"));
                        }

                        // A location is optional, but one that is given must exist.
                        if (!CommonMethod.CheckIsNull(item.LOC) && locs.FirstOrDefault(f => f.LOC == item.LOC) == null)
                        {
                            throw new BusinessException(string.Format(C.R("PalletizedService_Check14"), item.LOC));
                        }

                        //获取第一个明细记录数据
                        var detailOne = skuDetails.First();
                        if (!string.IsNullOrEmpty(item.OWNER_ID) && detailOne.OWNER_ID != item.OWNER_ID)
                        {
                            throw new BusinessException(C.R("PalletizedService_Check15"));
                        }

                        if (!string.IsNullOrEmpty(item.SKU_OWNER_ID) && detailOne.SKU_OWNER_ID != item.SKU_OWNER_ID)
                        {
                            throw new BusinessException(C.R("PalletizedService_Check16"));
                        }

                        if (!string.IsNullOrEmpty(item.SKU_ID) && detailOne.SKU_ID != item.SKU_ID)
                        {
                            throw new BusinessException(C.R("PalletizedService_Check17"));
                        }

                        #endregion
                        #region 执行上架-实际做的工作
                        foreach (var ct in skuDetails)
                        {

                            receipt_detail_lpn lpnCreate = null;
                            var lot = detail_lots.FirstOrDefault(q => q.RECEIPT_ID == item.RECEIPT_ID && q.LINE_ID == ct.LINE_ID);
                            if (lot != null)
                            {
                                // The new row is mapped from the lot, then the detail line, then
                                // the request item, so values from the item are applied last.
                                lpnCreate = CommonMethod.MapData<receipt_detail_lot, receipt_detail_lpn>(lot, new receipt_detail_lpn());
                            }
                            lpnCreate = CommonMethod.MapData<receipt_detail, receipt_detail_lpn>(ct, lpnCreate ?? new receipt_detail_lpn());
                            lpnCreate = CommonMethod.MapData<ReceiptDetailLpnEditDTO, receipt_detail_lpn>(item, lpnCreate);

                            CommonMethod.SetLotAttrDefault(_unity, lpnCreate, "IN", lpnCreate.SKU_OWNER_ID, lpnCreate.OWNER_ID, lpnCreate.SKU_ID);

                            // Later candidate lines get a null id here, which sends them to the
                            // sequence below.
                            lpnCreate.LINE_ID = ct == detailOne ? item.LINE_ID : null;//赋值流水号
                            decimal num = 0;
                            // A blank or numeric-zero line id gets a new number from the
                            // RECEIPT_DETAIL_LPN sequence. Only the first receipt line takes the
                            // item's line id; later receipt lines of the same item draw a new
                            // one.
                            lpnCreate.LINE_ID = (string.IsNullOrEmpty(lpnCreate.LINE_ID) || (decimal.TryParse(lpnCreate.LINE_ID, out num) && num == 0)) ? NextNumGenService.GetInstance().GenNextNumStr("RECEIPT_DETAIL_LPN", _whModel) : lpnCreate.LINE_ID;
                            // Writing the id back means the caller's item ends up holding the last
                            // line id used for it.
                            item.LINE_ID = lpnCreate.LINE_ID;

                            lpnCreate.IS_RECEIVED = "N";
                            // Pack, pack quantity and unit fall back to the detail line's values
                            // only when the mapped ones are empty; zero counts as empty for pack
                            // quantity.
                            lpnCreate.PACK_ID = string.IsNullOrEmpty(lpnCreate.PACK_ID) ? ct.PACK_ID : lpnCreate.PACK_ID;

                            lpnCreate.PACK_QTY = lpnCreate.PACK_QTY == null || lpnCreate.PACK_QTY == 0 ? ct.PACK_QTY : lpnCreate.PACK_QTY;

                            lpnCreate.UOM_ID = string.IsNullOrEmpty(lpnCreate.UOM_ID) ? ct.UOM_ID : lpnCreate.UOM_ID;

                            // Zeroed here, then set by the allocation below.
                            lpnCreate.PALLETIZED_QTY = 0;
                            lpnCreate.RECEIPT_LINE_ID = ct.LINE_ID;

                            //码盘，自动赋值箱号或lpn号
                            var ruleOne = palletizedRules[lpnCreate.SKU_ID];
                            if (ruleOne != null && !string.IsNullOrEmpty(ruleOne.PALLETIZED_FIELD_SC))
                            {
                                // A rule field fills an identifier only while LPN_ID or CASE_ID is
                                // still blank. "N/A" writes an empty string; any other value draws
                                // the next number from the sequence of that name.
                                if (CommonMethod.CheckIsNull(lpnCreate.LPN_ID) ||
                                    CommonMethod.CheckIsNull(lpnCreate.CASE_ID)
                                   )
                                {
                                    var writeValue = ruleOne.PALLETIZED_FIELD_SC.Equals("N/A") ? "" : NextNumGenService.GetInstance().GenNextNumStr(ruleOne.PALLETIZED_FIELD_SC, _whModel);
                                    // The drawn value goes to the field the rule names if that
                                    // field is blank. Otherwise it goes to OTHER_ID if that is
                                    // blank. For example, a CASE_ID rule with the case already set
                                    // and a blank LPN writes to OTHER_ID.
                                    if (CommonMethod.CheckIsNull(lpnCreate.LPN_ID) && ruleOne.PALLETIZED_FIELD_SC.Equals("LPN_ID"))
                                    {
                                        lpnCreate.LPN_ID = writeValue;
                                    }
                                    else if (CommonMethod.CheckIsNull(lpnCreate.CASE_ID) && ruleOne.PALLETIZED_FIELD_SC.Equals("CASE_ID"))
                                    {
                                        lpnCreate.CASE_ID = writeValue;
                                    }
                                    else if (CommonMethod.CheckIsNull(lpnCreate.OTHER_ID))
                                    {
                                        lpnCreate.OTHER_ID = writeValue;
                                    }
                                }
                            }

                            var setting = CacheMethod.GetSetting("SYS-10020", ct.OWNER_ID, _unity);
                            // With owner setting SYS-10020 set to "Y", the whole remaining item
                            // quantity goes to this one line with no cap at its open quantity. The
                            // item then reaches zero, and the loop stops after this line.
                            if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE=="Y")
                            {
                                lpnCreate.PALLETIZED_QTY = item.PALLETIZED_QTY;
                                ct.PALLETIZED_QTY = CommonMethod.GetDecPlus(ct.PALLETIZED_QTY, item.PALLETIZED_QTY);
                                item.PALLETIZED_QTY = 0;
                            }
                            else
                            {
                                //上架数量是否比订单数量大
                                if (item.PALLETIZED_QTY >= (ct.EXPECTED_QTY - ct.PALLETIZED_QTY))
                                {
                                    lpnCreate.PALLETIZED_QTY = CommonMethod.GetDecReduce(ct.EXPECTED_QTY, ct.PALLETIZED_QTY);
                                    ct.PALLETIZED_QTY = CommonMethod.GetDecPlus(ct.PALLETIZED_QTY, lpnCreate.PALLETIZED_QTY);
                                    item.PALLETIZED_QTY = CommonMethod.GetDecReduce(item.PALLETIZED_QTY, lpnCreate.PALLETIZED_QTY); ;
                                }
                                else
                                {
                                    lpnCreate.PALLETIZED_QTY = item.PALLETIZED_QTY;
                                    ct.PALLETIZED_QTY = CommonMethod.GetDecPlus(ct.PALLETIZED_QTY, item.PALLETIZED_QTY);
                                    item.PALLETIZED_QTY = 0;
                                }
                            }

                            // Status is computed from the in-memory line, which already carries
                            // the new quantity.
                            ct.RECEIPT_STATUS_SC = _incommonmethod.GetReceiptDetailStatus(ct.RECEIPT_ID, ct.LINE_ID, _unity, ct, usedDetailParam: true);

                            // The detail line is written by this statement, chosen by database
                            // type, with the quantity added; any return other than 1 aborts the
                            // batch.
                            if (_unity.Resolve<IOutboundSql>(_whModel.WH_DATABASE_TYPE.ToUpper()).PalletizedUpdateReceiptDetail(ct, lpnCreate.PALLETIZED_QTY.Value) != 1)
                            {
                                throw new BusinessException(C.R("PalletizedService_Check18"));
                            }

                            AutoFillModelData(lpnCreate);
                            detail_lpns.Add(lpnCreate);

                            // An LPN record is written only when the item carries both an LPN id
                            // and LPN details with an id.
                            if (!string.IsNullOrEmpty(item.LPN_ID) && item.LPN_DTO != null && !string.IsNullOrEmpty(item.LPN_DTO.LPN_ID))
                            {
                                var lpnData = lpndatas.FirstOrDefault(f => f.LPN_ID == item.LPN_ID);
                                if (lpnData == null)
                                {
                                    // New LPNs are also added to lpndatas, so a later line or item
                                    // with the same id updates this object instead of inserting it
                                    // twice.
                                    lpnData = new lpn();
                                    AutoMapperTool.Map(item.LPN_DTO, lpnData);
                                    CommonMethod.ConvertNULL(lpnData);
                                    lpnData.STATUS = "OK";
                                    lpnData.IS_ACTIVE = "Y";
                                    AutoFillModelData(lpnData);
                                    lpns.Add(lpnData);
                                    lpndatas.Add(lpnData);
                                }
                                else
                                {
                                    // The stored print record is copied onto the request first, so
                                    // mapping the request keeps it.
                                    item.LPN_DTO.PRINT_RECORD = lpnData.PRINT_RECORD;
                                    lpnData = CommonMethod.MapData(item.LPN_DTO, lpnData);
                                    AutoFillModelData(lpnData);
                                    _repo.Update(lpnData);
                                }
                            }

                            // Stops once the item's quantity is used up; any quantity left over
                            // when the lines run out is caught after the loop.
                            if (item.PALLETIZED_QTY == 0)
                            {
                                break;
                            }
                        }
                        #endregion

                        #endregion
                    }

                    #region 收尾
                    //订单码盘信息检查
                    //如果数量不为零，那么则码盘数量大于收货数量
                    if (gitem.Any(a => a.PALLETIZED_QTY > 0))
                    {
                        throw new BusinessException(C.R("PalletizedService_Check19"));
                    }

                    if (lpns.Any())
                    {
                        // New rows are inserted once per receipt, and the lists are cleared so the
                        // next receipt starts empty.
                        _repo.BatchInsert(lpns.ToArray());
                        lpns.Clear();
                    }
                    if (detail_lpns.Any())
                    {
                        _repo.BatchInsert(detail_lpns.ToArray());
                        detail_lpns.Clear();
                    }
                    /*修改订单状态*/
                    receiptModel.RECEIPT_STATUS_SC = _incommonmethod.GetReceiptStatus(gitem.Key, _unity, details.Where(w => w.RECEIPT_ID == gitem.Key).ToList());

                    /*修改订单操作流程状态*/
                    var processlist = processDatas.FirstOrDefault(q => q.RECEIPT_ID == gitem.Key && q.EXECUTE_RPSTEP_SC == ReceiptStep.Palletized);
                    if (processlist != null)
                    {
                        // The step is reopened as Processing with its end time cleared, then
                        // marked Complete only when the receipt's palletized total reaches its
                        // expected total. For example, 90 of 100 stays Processing, while 100
                        // completes.
                        processlist.PROCESS_STATUS = ProcessStatus.Processing;
                        // An existing begin time is kept; only a first palletizing sets it.
                        processlist.EXECUTE_B_DATE = processlist.EXECUTE_B_DATE == null ? DateTime.Now : processlist.EXECUTE_B_DATE;
                        processlist.EXECUTE_E_DATE = null;
                        var packed_qtys = details.Where(w => w.RECEIPT_ID == gitem.Key).Sum(s => s.PALLETIZED_QTY);
                        if (packed_qtys >= receiptModel.TOTAL_EXPECTED_QTY)
                        { //码盘明细全部码完，标记结束
                            processlist.PROCESS_STATUS = ProcessStatus.Complete;
                            processlist.EXECUTE_E_DATE = DateTime.Now;
                        }

                        AutoFillModelData(processlist);
                        _repo.Update(processlist);
                    }

                    var orderProcess = processes.FirstOrDefault(f => f.RECEIPT_ID == receiptModel.RECEIPT_ID);
                    if (orderProcess != null)
                    {
                        // The flow is recomputed from every loaded step row in the batch, with
                        // this receipt's id passed in.
                        orderProcess.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receiptModel.RECEIPT_ID, orderProcess.RECEIPT_OPERATION_FLOW, processDatas,"IN");
                        _repo.Update(orderProcess);
                    }

                    _repo.Update(receiptModel);

                    //记录关键事件
                    _incommonmethod.ReceiptOperationNew(receiptModel.RECEIPT_ID, string.Empty, "PALLET", string.Empty, "BillingService_001191", _unity, _unitofWork, null);
                    #endregion

                }

                // Repository changes are committed before the surrounding transaction, so both
                // become permanent together.
                _unitofWork.Commit();
                transaction.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    transaction.Rollback();
                }
                catch (Exception rollbackex)
                {
                    LogEx.LogDebug(rollbackex.Message);
                }

                throw ex;
            }
            finally
            {
                transaction.Dispose();
            }
        }
    }
}
