/*
 * Implements a set of warehouse operations: replacing the palletized quantities of pallets on a
 * receipt, writing an imported sequence onto waves and their orders, running stock-up or
 * allocation for a page of waves, editing received lot attributes, adding produce-date lot
 * constraints to outbound order lines, copying UDF fields between orders, and recording stock-up
 * picks. Most public methods read entities through _repo, change them in place and then commit
 * through _unitofWork or _unitOfWorkWrap. Several of them first take a QuantumLockManager lock
 * scoped to the warehouse held in _whModel. The warehouse model is loaded once in the constructor,
 * and the login user is cached on first use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.CustomsDeclaration.Garrino;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Inv;
using SCM.RoleManage.DTO;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 保税
    /// </summary>
    public partial class GarrinoService : BaseService, IGarrinoService
    {
        /// <summary>
        /// _unitofWork is committed directly with Commit(true), while _unitOfWorkWrap is used where
        /// SaveReceiptLpn and WaveStockupExecAsync commit or reset a whole batch of changes
        /// together.
        /// </summary>
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public GarrinoService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWork<scmwmsContext> unitofWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this._unity = unity;
            this._repo = repo;
            this._unitofWork = unitofWork;
            this._unitOfWorkWrap = unitOfWorkWrap;
            // Warehouse config is read once per service instance; its WH_GID scopes the locks
            // taken in SaveReceiptLpn and UpdateInvLotAttribute.
            this._whModel = CommonMethod.GetWh(unity);
        }
        private WHConfigQueryDTO _whModel;
        private InvService _invService;
        private DTO_LOGIN_USER_INFO _user;
        private List<task_assign_rule_set_detail> taskAssignRuleSetDetails;

        public UnitOfWork<scmwmsContext> UnitOfWork
        {
            get { return _unitofWork; }
        }

        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get { return _unitOfWorkWrap; }
        }

        /// <summary>
        /// Fetched from UserContext on first access and reused for the rest of this instance's
        /// life, so every stamp written by one call carries the same user.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null) {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        /// <summary>
        /// Works one receipt/pallet pair at a time: it locks the pair's SKUs, refuses pallets
        /// already received into history, reverses any earlier palletizing of the same pallet, then
        /// runs PalletizedProcessor to spread the new quantities over the receipt's open lines. One
        /// commit per pair follows. The caller's DTOs are changed, because their PALLETIZED_QTY is
        /// counted down as it is assigned.
        /// </summary>
        public void SaveReceiptLpn(List<ReceiptDetailLpnEditDTO> ReceiptDetailLpnDtos)
        {
            //先按照入库单+托盘分组
            var ldDtoGroups = ReceiptDetailLpnDtos.GroupBy(n => new {n.RECEIPT_ID, n.LPN_ID});
            // Each pair is committed on its own, so if a later pair throws, the pairs already
            // handled stay saved.
            foreach (var ldDtoGroup in ldDtoGroups) {
                var receiptId = ldDtoGroup.Key.RECEIPT_ID;
                var lpnId = ldDtoGroup.Key.LPN_ID; //同一个收货单上，一个托盘不能操作多次收货

                // One lock manager serves the whole pair and is disposed when the pair's
                // processing ends, whether it succeeds or throws.
                using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Palletized",
                    null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null, null)) {

                    var skuIds = ldDtoGroup.Select(n => n.SKU_ID).Distinct().ToList();
                    foreach (var skuId in skuIds) {
                        //lock
                        quantumLockManager.SetWhId(_whModel.WH_GID);
                        // Every distinct SKU of the pair is initialised on the receipt id and the
                        // SKU with the NoWait condition and locked in turn before any data is
                        // read.
                        quantumLockManager.Init(receiptId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, skuId);
                        quantumLockManager.Lock();
                    }

                    //检查是否存在了已收入库上架的记录
                    if (_repo.GetQueryableByQuery<receipt_detail_history>(n => n.RECEIPT_ID == receiptId && n.LPN_ID == lpnId).Any()) {
                        throw new BusinessException(receiptId + "-" + lpnId + ",已收货");
                    }

                    receipt_detail receiptDetail = null;
                    //取得收货明细信息
                    var receiptDetails = _repo.GetByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptId && skuIds.Contains(n.SKU_ID));
                    if (!receiptDetails.Any()) {
                        throw new BusinessException(receiptId + "-" + string.Join(",", skuIds) + ",入库明细不存在");
                    }

                    var receipt = _repo.GetByID<receipt>(receiptId);
                    //入库流程表信息
                    var receiptProcess = _repo.GetByID<receipt_process>(receiptId);
                    var receiptProcessLists = _repo.GetByQuery<receipt_process_list>(n => n.RECEIPT_ID == receiptId);
                    var receiptDetailLpns = _repo.GetByQuery<receipt_detail_lpn>(n => n.RECEIPT_ID == receiptId && n.LPN_ID == lpnId);

                    try {
                        #region 先处理已有的码盘数据
                        if (receiptDetailLpns.Any()) {
                            foreach (var detailLpnGroup in receiptDetailLpns.GroupBy(n => n.RECEIPT_LINE_ID)) {
                                // An existing pallet row can point to a line whose SKU is not in
                                // the input, so that line is fetched separately when it isn't
                                // among receiptDetails.
                                receiptDetail = receiptDetails.FirstOrDefault(n => n.RECEIPT_ID == receiptId && n.LINE_ID == detailLpnGroup.Key)
                                    ?? _repo.Get<receipt_detail>(n => n.RECEIPT_ID == receiptId && n.LINE_ID == detailLpnGroup.Key);
                                // Takes the pallet's earlier quantity back off the line, e.g. a
                                // line at 30 with old pallet rows summing to 10 drops to 20.
                                receiptDetail.PALLETIZED_QTY = CommonMethod.GetDecReduce(receiptDetail.PALLETIZED_QTY, detailLpnGroup.Sum(n => n.PALLETIZED_QTY));

                                // A line already past Palletized keeps its status. If its
                                // palletized quantity falls to 0, it returns to the execute step
                                // with the highest SEQ_NO among the process steps before
                                // Palletized, and First() needs at least one such step to exist.
                                // Otherwise the line becomes PartPalletized.
                                receiptDetail.RECEIPT_STATUS_SC = receiptDetail.RECEIPT_STATUS_SC > ReceiptStatus.Palletized ? receiptDetail.RECEIPT_STATUS_SC :
                                    ((receiptDetail.PALLETIZED_QTY == 0) ? receiptProcessLists.Where(n => n.EXECUTE_RPSTEP_SC < ReceiptStatus.Palletized).OrderByDescending(n => n.SEQ_NO).First().EXECUTE_RPSTEP_SC :
                                    ReceiptStatus.PartPalletized);
                            }

                            // The old pallet rows are deleted by their own LINE_ID (not
                            // RECEIPT_LINE_ID) so the new quantities below replace them rather
                            // than add to them.
                            _unitOfWorkWrap.BatchDelete<receipt_detail_lpn>(new QueryModel() {
                                Items = new List<ConditionItem>() {
                                    new ConditionItem("RECEIPT_ID", QueryMethod.Equal, receiptId),
                                    new ConditionItem("LINE_ID", QueryMethod.IN, receiptDetailLpns.Select(n=>n.LINE_ID).ToArray())
                                }
                            });

                            // Re-reads every line of the receipt after the old pallet quantities
                            // were taken off, so the receipt status reflects the whole receipt,
                            // not only the SKUs on this pallet. A total of 0 here means nothing is
                            // left palletized on the receipt.
                            var totalPalletizedQty = _repo.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptId).Sum(n => n.PALLETIZED_QTY);
                            // Applies the same status rule as the lines, but to the receipt header
                            // and driven by the receipt-wide total.
                            receipt.RECEIPT_STATUS_SC = receipt.RECEIPT_STATUS_SC > ReceiptStatus.Palletized ? receipt.RECEIPT_STATUS_SC :
                                 ((totalPalletizedQty == 0) ? receiptProcessLists.Where(n => n.EXECUTE_RPSTEP_SC < ReceiptStatus.Palletized).OrderByDescending(n => n.SEQ_NO).First().EXECUTE_RPSTEP_SC : ReceiptStatus.PartPalletized);
                        }


                        #endregion
                        // The processor shares _unitOfWorkWrap and does not commit itself, so its
                        // inserts and updates land in the single commit at the end of the pair.
                        var palletizedProcessor = _unity.Resolve<Common.Processor.Inbounds.PalletizedProcessor>();
                        palletizedProcessor.SetOpertionName(C.R("手工码盘"));
                        palletizedProcessor.SetIsAutoCommit(false); //上架自身不提交 最后再提交
                        palletizedProcessor.SetNewUnitofWork(_unitOfWorkWrap);

                        // The caches are filled with the receipt, process and owner/SKU data
                        // already read, and ReloadAllDetails below hands the processor the cached
                        // details.
                        var cacheReceiptInfo = _unity.Resolve<CacheReceiptInfo>();
                        var cacheOwnerInfo = _unity.Resolve<CacheOwnerInfo>();

                        cacheReceiptInfo.Set(receiptId);
                        cacheReceiptInfo.SetData(receipt, receiptProcess, receiptProcessLists);
                        cacheOwnerInfo.AddOwners(new[] { receipt.SKU_OWNER_ID });
                        cacheOwnerInfo.AddSkus(receipt.SKU_OWNER_ID, skuIds.ToArray());

                        palletizedProcessor.SetOptions(new ReceiptOptions() {
                            TrackDetail = true, ReloadAllDetails = order => cacheReceiptInfo.Details
                        });

                        // ProhibitCommit is paired with ResetCommit just before the final Commit,
                        // bracketing all the processor work for this pair.
                        _unitOfWorkWrap.ProhibitCommit();

                        decimal overSku = 0;
                        decimal overSkuTotalQty = 0;

                        foreach (var skuGroup in ldDtoGroup.GroupBy(n => n.SKU_ID)) {
                            var skuTotalPalletizedQty = skuGroup.Sum(n => n.PALLETIZED_QTY);
                            // The open quantity of a SKU is EXPECTED − PALLETIZED − REJECTED −
                            // RECEIVED summed over its loaded lines; a null sum counts as 0 on the
                            // next line.
                            var skuTotalReceiptQty = receiptDetails.Where(n => n.SKU_ID == skuGroup.Key).Sum(n => n.EXPECTED_QTY-n.PALLETIZED_QTY-n.REJECTED_QTY-n.RECEIVED_QTY);
                            // Example: 50 palletized against 40 open gives overSku 10, so the
                            // first line's EXPECTED_QTY grows by 10. With 30 palletized, overSku
                            // is negative and nothing grows.
                            overSku = CommonMethod.GetDecReduce(skuTotalPalletizedQty - (skuTotalReceiptQty ?? 0));

                            if (overSku > 0) {
                                // The extra is booked onto the first fetched receipt line of this
                                // SKU, and is also added to the receipt total further down.
                                var firstReceiptDetail = receiptDetails.First(n => n.SKU_ID == skuGroup.Key);

                                firstReceiptDetail.EXPECTED_QTY = firstReceiptDetail.EXPECTED_QTY + overSku;

                                overSkuTotalQty += overSku;
                            }

                            foreach (var receiptDetailGroup in receiptDetails.Where(n => n.SKU_ID == skuGroup.Key)) {
                                // Lines with nothing left open are skipped, so quantity only goes
                                // to lines that can still take it.
                                if (!(receiptDetailGroup.EXPECTED_QTY - receiptDetailGroup.PALLETIZED_QTY-receiptDetailGroup.REJECTED_QTY-receiptDetailGroup.RECEIVED_QTY > 0)) continue;

                                var onSkus = CommonMethod.GetDecReduce(receiptDetailGroup.EXPECTED_QTY, receiptDetailGroup.PALLETIZED_QTY, receiptDetailGroup.REJECTED_QTY,receiptDetailGroup.RECEIVED_QTY);

                                // Input rows are drained into this line until it is full. Example:
                                // a line open for 30 and inputs of 20 and 25 give 20, then 10, and
                                // the second input keeps 15 for the next line.
                                foreach (var ldH in skuGroup.Where(n => n.PALLETIZED_QTY > 0)) {
                                    var pQty = ldH.PALLETIZED_QTY > onSkus ? onSkus : ldH.PALLETIZED_QTY;

                                    var dto = new ReceiptDetailLpnEditDTO();
                                    // The new DTO starts as a copy of the input row; only its
                                    // quantity and receipt line are overwritten before it is
                                    // executed.
                                    SCM.WMS7.DTO.AutoMapper.Extend(dto, ldH);

                                    //set
                                    palletizedProcessor.SetProcessData(receiptDetailGroup, null, cacheReceiptInfo);

                                    dto.PALLETIZED_QTY = pQty;
                                    dto.RECEIPT_LINE_ID = receiptDetailGroup.LINE_ID;
                                    palletizedProcessor.Exceute(dto);

                                    dto.LPN_DTO = null;

                                    onSkus = CommonMethod.GetDecReduce(onSkus, pQty);
                                    // The input row is counted down so the same quantity is never
                                    // assigned to two lines.
                                    ldH.PALLETIZED_QTY = CommonMethod.GetDecReduce(ldH.PALLETIZED_QTY, pQty);
                                    if (onSkus == 0) break;
                                }

                                // Once every input row of this SKU is used up, the remaining lines
                                // of the SKU are not visited.
                                if (skuGroup.All(n => n.PALLETIZED_QTY == 0)) break;
                            }
                        }

                        // The receipt total grows by the excess of all SKUs together, matching the
                        // EXPECTED_QTY added to individual lines above.
                        receipt.TOTAL_EXPECTED_QTY = receipt.TOTAL_EXPECTED_QTY + overSkuTotalQty;

                        //update receipt
                        palletizedProcessor.UpdateReceipt(_unity);

                        // Re-enables commits and saves the deletions, line changes and processor
                        // work of this pair in one commit.
                        _unitOfWorkWrap.ResetCommit();
                        _unitOfWorkWrap.Commit();
                    }
                    catch (Exception ex) {
                        // Pending changes on the wrap are discarded before the error is rethrown,
                        // with only the message carried into the new BusinessException.
                        _unitOfWorkWrap.Reset();
                        throw new BusinessException(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// 执行波次批次导入
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public List<SyncResult> WaveLotImport(List<WaveLotImportDTO> data)
        {
            // For each input row, writes SEQ into WAVE_UDF5 of every wave whose WAVE_UDF2 equals
            // the row's WAYBILL_NO, and into SO_UDF5 of the shipping_udf rows of those waves'
            // orders.
            if (data is null)
                throw new ArgumentNullException(nameof(data));
            var results = new List<SyncResult>();
            // Waves, wave details and shipping_udf rows for all waybills are loaded in three
            // queries up front; each row then filters them in memory.
            var waybillNoList = data.Select(d => d.WAYBILL_NO).Distinct().ToList();
            var waveList = _repo.GetByQuery<wave>(n => waybillNoList.Contains(n.WAVE_UDF2));
            var waveIDList = waveList.Select(d => d.WAVE_ID);
            var waveDetailList = _repo.GetByQuery<wave_detail>(n => waveIDList.Contains(n.WAVE_ID));
            var orderIDList = waveDetailList.Select(d => d.SHIPPING_ORDER_ID);
            var shippingUdfList = _repo.GetByQuery<shipping_udf>(n => orderIDList.Contains(n.SHIPPING_ORDER_ID));

            foreach (var order in data)
            {
                try
                {
                    // FindAll never returns null, so only the empty case yields the "not found"
                    // result and the next row is processed.
                    var waveListGort = waveList.FindAll(d => d.WAVE_UDF2 == order.WAYBILL_NO);
                    if (waveListGort is null || waveListGort.Count == 0)
                    {
                        results.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            DATA = order,
                            DATA_ID = order.WAYBILL_NO,
                            ERROR_MSG = "未找到UDF2为" + order.WAYBILL_NO + "的波次单"
                        });
                        continue;
                    }

                    var _waveIDList = waveListGort.Select(d => d.WAVE_ID);
                    var _waveDetailList = waveDetailList.FindAll(n => _waveIDList.Contains(n.WAVE_ID));
                    var _orderIDList = _waveDetailList.Select(d => d.SHIPPING_ORDER_ID);
                    var _shippingUdfList = shippingUdfList.FindAll(n => _orderIDList.Contains(n.SHIPPING_ORDER_ID));

                    // If two rows share a waybill number, the later row's SEQ is the one left,
                    // because each row is committed in order.
                    if (waveListGort.Any())
                        waveListGort.ForEach(d => { d.WAVE_UDF5 = order.SEQ; });
                    if (_shippingUdfList.Any())
                        _shippingUdfList.ForEach(d => { d.SO_UDF5 = order.SEQ; });

                    // Each row is committed separately, so one failing row doesn't undo earlier
                    // ones. Successful rows add no entry, so the returned list only holds
                    // failures.
                    _unitofWork.Commit(true);
                }
                catch (Exception ex)
                {
                    results.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        DATA = order,
                        DATA_ID = order.WAYBILL_NO,
                        ERROR_MSG = ex.Message
                    });
                    continue;
                }
            }

            return results;
        }

        /// <summary>
        /// Loads one page of waves, then calls WaveApointAllocate per wave: AUTO mode for templates
        /// with DISTRIBUTION_MODE "STOCKUP", MANUAL mode for "ALLOCATED". Waves whose template has
        /// any other mode get no call and no result entry.
        /// </summary>
        public List<SyncResult> WaveAutoStockUp(SearchParameters search, string sqlWhere)
        {
            var results = new List<SyncResult>();
            var waveEntities = _repo.GetByPage<wave>(search, sqlWhere).ToList();
            if (waveEntities == null || !waveEntities.Any())
            {
                return new List<SyncResult>()
                {
                    new SyncResult()
                    {
                        IS_OK = "N",                       
                        ERROR_MSG_CODE= "99",
                        ERROR_MSG = "没有可执行的数据"
                    }
                };
            }

            var templateIds = waveEntities.Select(d => d.WAVE_TEMPLATE_ID);
            var templateList = _repo.GetByQuery<wave_template>(n => templateIds.Contains(n.WAVE_TEMPLATE_ID));
            if (templateList == null || !templateList.Any())
            {
                return new List<SyncResult>()
                {
                    new SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG_CODE= "99",
                        ERROR_MSG = "波次模板为空"
                    }
                };
            }

            // Example: with wave W1 on a STOCKUP template and W2 on an ALLOCATED one, W1 goes to
            // WaveStockUp and W2 to WaveAllocated, and the results list gets one entry for each.
            var stockTempIDList = templateList.FindAll(d => d.DISTRIBUTION_MODE == "STOCKUP").Select(d => d.WAVE_TEMPLATE_ID);
            List<string> stockIDList = waveEntities.Where(d => stockTempIDList.Contains(d.WAVE_TEMPLATE_ID)).Select(d => d.WAVE_ID).ToList();
            WaveStockUp(results, stockIDList);

            var allocTempIDList = templateList.FindAll(d => d.DISTRIBUTION_MODE == "ALLOCATED").Select(d => d.WAVE_TEMPLATE_ID);
            List<string> allocIDList = waveEntities.Where(d => allocTempIDList.Contains(d.WAVE_TEMPLATE_ID)).Select(d => d.WAVE_ID).ToList();
            WaveAllocated(results, allocIDList);

            return results;
        }

        /// <summary>
        /// 备货波次
        /// </summary>
        /// <param name="results"></param>
        /// <param name="waveIDList"></param>
        private void WaveStockUp(List<SyncResult> results, List<string> waveIDList)
        {
            if (waveIDList != null && waveIDList.Any()){
                // One WaveAppService instance handles all the waves; a failure is caught per wave,
                // recorded with "N", and the next wave still runs.
                var appStockupService = _unity.Resolve<WaveAppService>();
                waveIDList.ForEach(waveID =>
                {
                    try
                    {
                        appStockupService.WaveApointAllocate(waveID, ExcuteMode.AUTO);
                        results.Add(new SyncResult()
                        {
                            DATA_ID = waveID,
                            IS_OK = "Y",
                            ERROR_MSG = "备货成功"
                        });
                    }
                    catch (Exception ex)
                    {
                        results.Add(new SyncResult()
                        {
                            DATA_ID = waveID,
                            IS_OK = "N",
                            ERROR_MSG = "备货失败-" + ex.Message
                        });
                    }
                });
            }
        }

        /// <summary>
        /// 任务派发
        /// </summary>
        private void AssignStockupTask(List<shipping_stockup_detail> stocks)
        {
            //分配任务给人员
            if (stocks is null || !stocks.Any()) return;

            stocks.ForEach(item =>
            {
                item.IS_DESIGNATE = "Y";
                item.DESIGNATE_BY = LoginUser.UserID;
                item.DESIGNATE_DATE = DateTime.Now;
                AutoFillModelData(item);
                _repo.Update(item);
            });
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 波次分配
        /// </summary>
        /// <param name="results"></param>
        /// <param name="waveIDList"></param>
        private void WaveAllocated(List<SyncResult> results, List<string> waveIDList)
        {
            if (waveIDList != null && waveIDList.Any()) {
                // Same flow as WaveStockUp, but in MANUAL mode and with allocation wording in the
                // messages.
                var appAllocatedService = _unity.Resolve<WaveAppService>();
                waveIDList.ForEach(waveID =>
                {
                    try
                    {
                        appAllocatedService.WaveApointAllocate(waveID, ExcuteMode.MANUAL);
                        results.Add(new SyncResult()
                        {
                            DATA_ID = waveID,
                            IS_OK = "Y",
                            ERROR_MSG = "分配成功"
                        });
                    }
                    catch (Exception ex)
                    {
                        results.Add(new SyncResult()
                        {
                            DATA_ID = waveID,
                            IS_OK = "N",
                            ERROR_MSG = "分配失败-" + ex.Message
                        });
                    }
                });
            }
        }

        /// <summary>
        /// 修改批次属性信息
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lpnId"></param>
        /// <param name="udf"></param>
        public void UpdateInvLotAttribute(string receiptId, string lpnId, UpdateUdfDTO udf)
        {
            // Lock is keyed on receipt and pallet, so two edits of the same received pallet can't
            // run at once.
            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("UpdateInvLotAttribute",receiptId,
                null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null, lpnId)) {
                //lock
                quantumLockManager.SetWhId(_whModel.WH_GID);
                quantumLockManager.Lock();

                // The filter starts as match-all, and an empty receiptId or lpnId adds no
                // condition for that field.
                var expressionSearch = new DefaultLambdaExpression<receipt_detail_history>(n => true);
                if (!string.IsNullOrEmpty(receiptId)) {
                    expressionSearch.Append("RECEIPT_ID", receiptId);
                }
                if (!string.IsNullOrEmpty(lpnId)) {
                    expressionSearch.Append("LPN_ID", lpnId);
                }

                // Only the single row returned by Get is updated; if none matches, the edit is
                // rejected with a BusinessException.
                var receiptDetail = _repo.Get<receipt_detail_history>(expressionSearch.GetExpression());
                if (receiptDetail is null) {
                    throw new BusinessException(C.R($"订单{receiptId},托盘{lpnId}收货数据不存在,请检查!"));
                }
                // Copies the values of udf onto the history row, with the "RDH_" prefix passed to
                // Extend, then stamps the row before updating and committing.
                SCM.WMS7.DTO.AutoMapper.Extend(receiptDetail, udf, $"RDH_");
                AutoFillModelData(receiptDetail);
                _repo.Update(receiptDetail);
                _unitofWork.Commit(true);
            }
        }

        /// <summary>
        /// 出库单明细追加批次属性约束
        /// 客户属性设置为需求生产日期，同一出库单下，同一商品添加批次属性的约束条件项
        /// </summary>
        /// <param name="orderId"></param>
        public void AppendOrderDetailLotAttrConstraint(string orderId, string customerId)
        {
            // Runs only for customers whose CUSTOMER_UDF1 is "Y"; otherwise, or when the order has
            // no lines, nothing is written.
            var customer = _repo.GetByID<customer>(customerId);
            if (customer is null || customer.CUSTOMER_UDF1 != "Y") return;

            var shippingOrderDetailList = _repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == orderId);
            if (!shippingOrderDetailList.Any()) return;

            var skuIds = shippingOrderDetailList.Select(n => n.SKU_ID).Distinct().ToArray();
            // The owner of the first order line is used for the whole history query below.
            var ownerId = shippingOrderDetailList.First().SKU_OWNER_ID;

            var q1 = _repo.GetQueryableByQuery<shipping_trade_partner>(n => n.CUSTOMER_ID == customerId);
            // Both queries stay deferred until groupItems is enumerated. The join through
            // shipping_trade_partner limits history to this customer's orders, and grouping gives
            // each SKU's latest shipped PRODUCE_DATE.
            var q2 = _repo.GetQueryableByQuery<shipping_detail_history>(n => n.SKU_OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID));

            //获取该客户各商品已出库的最大生产日期
            var groupItems = (from so in q1
                              join sdh in q2 on so.SHIPPING_ORDER_ID equals sdh.SHIPPING_ORDER_ID
                              select new { so, sdh }).GroupBy(n => n.sdh.SKU_ID, n => n.sdh).Select(sdhgp => new ShippingDetailHistoryEditDTO
                              {
                                  SKU_ID = sdhgp.Key,
                                  PRODUCE_DATE = sdhgp.Max(n => n.PRODUCE_DATE)
                              });

            var constraintsService = _unity.Resolve<IConstraintService>();
            var constraintsDetailList = new List<ConstraintsDetailEditDTO>();
            foreach (var item in groupItems) {
                string produceDate = null;
                // A null or DateTime.MinValue date yields no constraint for that SKU; other dates
                // are turned into text with the current culture's default format.
                if (item.PRODUCE_DATE.HasValue && item.PRODUCE_DATE.Value != DateTime.MinValue)
                    produceDate = item.PRODUCE_DATE.Value.ToString();
                if (produceDate is null) continue;

                var constraintsDetails = shippingOrderDetailList.Where(n => n.SKU_ID == item.SKU_ID).ToList();
                // Every order line of the SKU gets an id from GenerateConstraintId built on order
                // and line, stored on the line, plus one "≥ produce date" detail to create.
                foreach (var constraintsDetail in constraintsDetails) {
                    //constraints
                    string constraintId = constraintsService.GenerateConstraintId("OUT-LOT", constraintsDetail.SHIPPING_ORDER_ID, constraintsDetail.LINE_ID);

                    //update detail
                    constraintsDetail.LOTATTR_CONSTRAINT_ID = constraintId;
                    constraintsDetailList.Add(BuildConstraintsDetail(constraintId, produceDate));
                }
            }

            if (!constraintsDetailList.Any()) return;

            #region append to constraint
            var constraintIds = constraintsDetailList.Select(n => n.CONSTRAINT_ID).ToList();
            var existConstraintsDetails = _repo.GetQueryableByQuery<constraints_detail>(n => constraintIds.Contains(n.CONSTRAINT_ID))
                .ToList().GroupBy(n => n.CONSTRAINT_ID).ToDictionary(n => n.Key, n => n.Max(p => p.LINE_ID));

            //生成LINE_ID
            constraintsDetailList.ForEach(n => n.LINE_ID = existConstraintsDetails.ContainsKey(n.CONSTRAINT_ID) ? existConstraintsDetails[n.CONSTRAINT_ID] + 1 : 1);

            // The details are created and the order lines' new LOTATTR_CONSTRAINT_ID values are
            // saved by the same commit below.
            constraintsService.CreateDetails(constraintsDetailList);
            #endregion

            _unitofWork.Commit(true);
        }

        /// <summary>
        /// For an order of type C0015 or C0019 marked "加单", copies SO_UDF11–13 from the earliest
        /// order of the same customer created that same day that is marked "统配" and has SO_UDF12
        /// filled.
        /// </summary>
        public void UpdateAdditionalOrderUdfInfo(string orderId)
        {
            var shippingModel = _repo.GetByID<v_shipping_list>(orderId);
            List<string> orderTypes = new List<string>() { "C0015", "C0019" };
            if (shippingModel is null || string.IsNullOrWhiteSpace(shippingModel.CUSTOMER_ID)) return;
            if (!shippingModel.CREATED_DATE.HasValue || !orderTypes.Contains(shippingModel.ORDER_TYPE_SC) || shippingModel.SO_UDF8 != "加单") return;

            DateTime createdDate = shippingModel.CREATED_DATE.Value;
            // The day window runs from 00:00:00 to 23:59:59 of the order's creation date, built as
            // text and parsed back.
            DateTime startDate = Convert.ToDateTime(createdDate.ToString("yyyy-MM-dd") + " 00:00:00");
            DateTime endDate = Convert.ToDateTime(createdDate.ToString("yyyy-MM-dd") + " 23:59:59");

            var udfShippingModel = _repo.GetQueryableByQuery<v_shipping_list>(p => p.CUSTOMER_ID == shippingModel.CUSTOMER_ID
                    && p.CREATED_DATE >= startDate && p.CREATED_DATE <= endDate
                    && p.SO_UDF8 == "统配" && !string.IsNullOrWhiteSpace(p.SO_UDF12))
                .OrderBy(p => p.CREATED_DATE).FirstOrDefault();
            if (udfShippingModel is null) return;

            // The matching UDF row is changed in place and saved by the commit below, without a
            // separate Update call.
            var shippingUDFModel = _repo.GetByID<shipping_udf>(orderId);
            shippingUDFModel.SO_UDF11 = udfShippingModel.SO_UDF11;
            shippingUDFModel.SO_UDF12 = udfShippingModel.SO_UDF12;
            shippingUDFModel.SO_UDF13 = udfShippingModel.SO_UDF13;
            AutoFillModelData(shippingUDFModel);

            _unitofWork.Commit(true);
        }

        /// <summary>
        /// Builds one lot-attribute condition, LOT_ATTRIBUTE.PRODUCE_DATE ≥ value, joined with
        /// "and" to the constraint's other conditions.
        /// </summary>
        private ConstraintsDetailEditDTO BuildConstraintsDetail(string constraintId, string value)
        {
            return new ConstraintsDetailEditDTO()
            {
                CONSTRAINT_ID = constraintId,
                CONDITIONS = "and"
            , VALUE = value
            , OPERATOR = "≥"
            , TABLE_FIELD = "PRODUCE_DATE"
            , TABLE_NAME_SC = "LOT_ATTRIBUTE"
            , TABLE_FIELD_NAME = "生产日期"
            };
        }

        /// <summary>
        /// 库存不足check: the stock of the SKU at the location (narrowed to the given lots) must
        /// cover the quantity to pick.
        /// </summary>
        private void CheckInventory(QueryModel queryModel, string skuId, string loc, decimal pickQty, List<int> uncompletedStockupStatus)
        {
            // Sums INV_QTY for the SKU at the location, narrowed by the lot conditions. The
            // nullable cast makes an empty result 0 instead of an error, so e.g. 8 on hand against
            // a pick of 10 throws.
            var invQty = _repo.GetQueryableByQuery<vinventory>(n => n.LOC == loc && n.SKU_ID == skuId, true).Where(queryModel, "").Sum(n => (decimal?)n.INV_QTY) ?? 0;
            if (invQty < pickQty)
            {
                throw new BusinessException($"货位{loc}货品{skuId}库存不足");
            }
        }

        /// <summary>
        /// 备货单拣货
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="skuId"></param>
        /// <param name="uomId"></param>
        /// <param name="pickQty"></param>
        /// <param name="loc"></param>
        /// <param name="lot"></param>
        /// <returns></returns>
        public StockupPickResultDTO WaveStockupExecAsync(string waveId, string skuId, string uomId, decimal pickQty, string loc, LotAttributeEditDTO lot)
        {
            // Records a pick against open stock-up lines of the wave at one location and SKU, and
            // reports whether the location and the SKU are now fully picked across the wave.
            var result = new StockupPickResultDTO();

            // The wave's order ids are read before the lock is taken and reused by both stock-up
            // queries.
            var shippingOrderIds = _repo.GetQueryableByQuery<shipping_order>(n => n.WAVE_ID == waveId).Select(n => n.SHIPPING_ORDER_ID).ToList();
            var uncompletedStockupStatus = new List<int>() { OrderStockupStatus.New, OrderStockupStatus.PartStockup };

            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("WaveStockupExecAsync", waveId,
                null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId, null, null)) {
                //lock
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLockManager.Lock();

                var queryModel = CommonMethod.BuildConditionItems(lot);
                // A line counts as open when its status is New or PartStockup and its picked
                // count, kept as text in SSD_UDF1, is blank or below STOCKUP_QTY. The lot filter
                // then narrows the lines further.
                var detailSearch = _repo.GetQueryableByQuery<shipping_stockup_detail>(n =>
                    shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && n.LOC == loc && n.SKU_ID == skuId && uncompletedStockupStatus.Contains(n.STOCKUP_STATUS_SC) &&
                    //未拣货的数量
                    ((string.IsNullOrWhiteSpace(n.SSD_UDF1)) || n.STOCKUP_QTY > Convert.ToInt32(n.SSD_UDF1))).Where(queryModel, "");

                var stocks = detailSearch.ToList();
                var shippingOrderId = stocks?.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                if ((shippingOrderId is null || shippingOrderId.Any() == false)) {
                    throw new BusinessException($"没有需要拣货的备货数据");
                }

                //库存不足check
                CheckInventory(queryModel, skuId, loc, pickQty, uncompletedStockupStatus);

                // Every line touched by this pick gets the same timestamp, stored as text in
                // SSD_UDF3 and as UPDATED_DATE.
                var now = DateTime.Now;
                var format = now.ToString("yyyy-MM-dd HH:mm:ss");

                //foreach item  update detail
                foreach (var stock in stocks) {
                    // A blank or non-numeric SSD_UDF1 parses as 0, meaning nothing picked yet on
                    // that line.
                    decimal.TryParse(stock.SSD_UDF1, out decimal ssdQty);
                    var qty = CommonMethod.GetDecReduce(stock.STOCKUP_QTY, ssdQty);
                    if (qty == 0) continue;

                    // Example: STOCKUP_QTY 10, SSD_UDF1 "4" and pickQty 9 give 6 for this line
                    // (SSD_UDF1 becomes "10"), leaving 3 for the next line.
                    var pickNum = qty > pickQty ? pickQty : qty;

                    stock.SSD_UDF1 = CommonMethod.GetDecPlus(ssdQty, pickNum).ToString();
                    stock.SSD_UDF2 = LoginUser.UserID;
                    stock.SSD_UDF3 = format;

                    stock.UPDATED_BY = LoginUser.UserID;
                    stock.UPDATED_DATE = now;

                    pickQty = CommonMethod.GetDecReduce(pickQty, pickNum);
                    if (pickQty == 0) break;
                }
                // Picking more than the open lines hold throws before the Commit below, so this
                // call commits nothing.
                if (pickQty > 0)
                    throw new BusinessException($"拣货数量超出备货数量");

                // Commits the picked counts while the lock is still held.
                _unitOfWorkWrap.Commit();
            }

            // The re-check covers the whole wave: a location is complete when no open line remains
            // there for any SKU, and a SKU is complete when no open line remains at any location.
            var result2 = _repo.GetQueryableByQuery<shipping_stockup_detail>(n =>
                    shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && uncompletedStockupStatus.Contains(n.STOCKUP_STATUS_SC) &&
                    //未拣货的数量
                    ((string.IsNullOrWhiteSpace(n.SSD_UDF1)) || n.STOCKUP_QTY > Convert.ToInt32(n.SSD_UDF1)), false);
            //判断整个库位是不是已经拣完
            if (!result2.Any(n => n.LOC == loc))
                result.LOC_PICK_COMPLETE = true;
            //判断整个商品是不是已经拣完
            if (!result2.Any(n => n.SKU_ID == skuId))
                result.SKU_PICK_COMPLETE = true;

            // Flags that were not set stay at their default.
            return result;
        }
    }
}
