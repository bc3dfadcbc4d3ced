/*
 * Moves inbound quality-check lines from listing through recording and confirmation, then rolls
 * the results up into QC header and receipt header statuses. GetQcDetail and GetQcDetailHistory
 * list open lines and their pending result rows. SaveQcInfo records checked quantities as history
 * rows in Processing status, and ConfirmQcResult turns those rows Complete, posts inventory,
 * adjusts receipt lines and asks for put-away lines. UpdateQcStatus derives each QC header status
 * from its lines and then calls UpdateReceiptStatusAsync, which passes ids in batches to
 * UpdateReceiptStatus to recompute receipt totals and status and to send transfer, OMS and
 * receiving notifications. Writes go through the shared repository and are saved by explicit
 * commits on the unit of work, per line, per QC or per receipt, so earlier work stays saved when a
 * later item fails.
 */
using AutoMapper;
using Quantum.Applications.WebCommon;
using Quantum.Framework;
using Quantum.Framework.Main;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DataAccess.Elasticsearch.Nest;
using Quantum.FrameWorkCore.Dynamic;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebCore;
using Quantum.FrameWorkCore.WebCore.Model;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.BaseController;
using Quantum.FrameWorkCore.WebUI.Models;
using Quantum.Service.WebCommon;
using SCM.Contract.DataEx.Common;
using SCM.Contract.WebWork;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.EventModel;
using SCM.WMS7.DTO.In.Receive;
using SCM.WMS7.DTO.InBound;
using SCM.WMS7.DTO.OMS;
using SCM.WMS7.DTO.OQC;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Container;
using SCM.WMS7.Service.Event;
using SCM.WMS7.Service.Inbound.ASN;
using SCM.WMS7.Service.InBound.Receive;
using SCM.WMS7.Service.InBound.Receive.Receipt;
using SCM.WMS7.Service.InBound.Receive.Receipt.Search;
using SCM.WMS7.Service.InBound.WebSite;
using SCM.WMS7.Service.Outbound.Wavepick;
using SCM.WMS7.Service.Replenishment.Dispatch;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Inbound.Qc
{
    /// <summary>
    /// 质检服务类
    /// </summary>
    public partial class InboundQcService : BaseService
    {
        #region 变量
        /// <summary>
        /// WMS统一上下文工作实例
        /// </summary>
        IWmsWorkContext _unity;
        /// <summary>
        /// 增删改查仓储
        /// </summary>
        CrudRepositoryBase _repo;
        /// <summary>
        /// UnitOfWork
        /// </summary>
        UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// 入库公共方法
        /// </summary>
        InboundCommonMethod _inboundCommond;
        /// <summary>
        /// 入库函数
        /// </summary>
        InboundFunction _inboundfunction;
        /// <summary>
        /// 缓存货主对应配置值
        /// </summary>
        CacheOwnerInfo _cacheOwnerInfo;
        /// <summary>
        /// 入库方法
        /// </summary>
        InboundInfoService _inboundInfoService;
        /// <summary>
        /// 登录用户信息
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser => Utility.GetLoginUser();
        /// <summary>
        /// 仓库模型
        /// </summary>
        WHConfigQueryDTO _whModel;
        /// <summary>
        /// 上一步操作的采集记录
        /// </summary>
        qc_detail_history qcHistory;

        /// <summary>The work context and the services its fields hold, from the container.</summary>
        public InboundQcService(IWmsWorkContext unity)
        {
            // Every collaborator is resolved from the same work context passed in. The warehouse
            // model is read once here and reused for every later result, operation log and status
            // update made by this instance.
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _inboundCommond = unity.Resolve<InboundCommonMethod>();
            _inboundfunction = unity.Resolve<InboundFunction>();
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            _inboundInfoService = unity.Resolve<InboundInfoService>();
            _whModel = CommonMethod.GetWh(unity);
        }
        #endregion

        #region 查询
        /// <summary>
        /// 按质检查询质检明细
        /// </summary>
        /// <param name="searchParams">查询条件</param>
        /// <returns>质检明细集</returns>
        public List<qc_detail> GetQcDetail(SearchParameters searchParams)
        {
            var res = new List<qc_detail>();
            // Only QC headers in New or Processing count as open. The same two statuses filter the
            // detail lines returned at the end.
            var canOperateStatus = new int[] { QcStatus.New, QcStatus.Processing };
            var qcList = _repo.GetByQuery<qc>(c => canOperateStatus.Contains(c.QC_STATUS_SC)).ToList();
            // When no QC is open, an empty list is returned before the caller's search parameters
            // are touched.
            if (qcList.Count == 0) return res;
            //取得所有单号
            var receiptIds = qcList.Select(c => c.RECEIPT_ID).Distinct().ToList();
            //为条件额外赋值
            searchParams.QueryModel.Items.Add(new ConditionItem { Field = "PT_STATUS_SC", Method = QueryMethod.Item, Value = 20 });
            // The conditions are appended to the caller's QueryModel itself. If the same
            // SearchParameters object is passed again, the conditions are added again.
            if (receiptIds.Count > 0)
                searchParams.QueryModel.Items.Add(new ConditionItem { Field = "RECEIPT_ID", Method = QueryMethod.In, Value = receiptIds });
            //根据查询条件获取条件
            searchParams.QueryModel.Items.Add(new ConditionItem { Field = "RECEIPT_STATUS_SC", Method = QueryMethod.In, Value = new int[] { 35, 40 } });
            // Paging applies to receipts, not to QC lines. The page of receipts returned here
            // decides which QC headers are kept, and every open line of those QCs is returned
            // without paging.
            var receipts = _repo.GetByPage<receipt>(searchParams);

            //取得所有单号
            receiptIds = receipts.Select(c => c.RECEIPT_ID).Distinct().ToList();
            //过滤出质检单号
            var qcIds = qcList.Where(c => receiptIds.Contains(c.RECEIPT_ID)).Select(c => c.QC_ID).ToList();
            //根据质检单号和状态查询质检明细
            res = _repo.GetByQuery<qc_detail>(c => qcIds.Contains(c.QC_ID) && canOperateStatus.Contains(c.QC_STATUS_SC));
            return res;
        }

        /// <summary>
        /// 按质检查询质检明细质检结果
        /// </summary>
        /// <param name="list">质检明细集</param>
        /// <returns>质检明细质检结果</returns>
        public List<qc_detail_history> GetQcDetailHistory(List<qc_detail> list)
        {
            var res = new List<qc_detail_history>();
            // An empty input returns an empty list without querying.
            if (list.Count == 0) return res;
            var canOperateStatus = new int[] { QcStatus.New, QcStatus.Processing };
            //取得所有号
            var qcIds = list.Select(c => c.QC_ID).Distinct().ToList();
            var lineIds = list.Select(c => c.LINE_ID).ToList();
            // QC ids and line ids are matched as two separate sets. A history row qualifies when
            // its QC id and its line id each appear somewhere in the input, not necessarily on the
            // same input line. Only rows in New or Processing are returned.
            res = _repo.GetByQuery<qc_detail_history>(c => qcIds.Contains(c.QC_ID) && canOperateStatus.Contains(c.STATUS_SC) && lineIds.Contains(c.QC_LINE_ID));
            return res;
        }
        #endregion

        /// <summary>
        /// 校验质检信息是否合法
        /// </summary>
        /// <param name="qcId">质检id</param>
        /// <returns>N:false,Y:true</returns>
        public SyncResult CheckQcInfo(string qcId)
        {
            // Every failure path returns IS_OK "N" with the QC id put before the message. Success
            // at the end returns a new result that carries only IS_OK "Y", without warehouse or
            // data ids.
            var res = new SyncResult { WH_ID = _whModel.WH_ID, IS_OK = "N", DATA_ID = qcId };
            //取得质检单模型
            qc qcModel = _repo.GetByID<qc>(qcId);
            if (qcModel == null)
            {
                res.ERROR_MSG = $"{qcId}," + C.R("InboundInfoService_000261");
                return res;
            }
            if (string.IsNullOrEmpty(qcModel.QC_FLOW_SC))
            {
                res.ERROR_MSG = $"{qcId}," + C.R("质检流程为空");
                return res;
            }

            var rollbackstep = 0;
            // The flow code is compared without regard to case. PREQC maps to the pre-QC receipt
            // step and QC maps to the QC step. Any other flow leaves the step at 0, and the
            // receipt check below is skipped.
            if (qcModel.QC_FLOW_SC.ToUpper() == "PREQC")
                rollbackstep = ReceiptStep.PreQc;
            else if (qcModel.QC_FLOW_SC.ToUpper() == "QC")
                rollbackstep = ReceiptStep.Qc;

            // The value returned by CheckReceiptStatus is not read, so this check acts only
            // through that call's own effects.
            if (rollbackstep != 0)
            {
                ////校验单据状态是不是在当前步骤
                _inboundfunction.CheckReceiptStatus(_unity, qcModel.RECEIPT_ID, rollbackstep);
            }

            ////校验质检单状态是不是已完成，如果已完成就不能操作
            if (qcModel.QC_STATUS_SC.Equals(CommonStatus.Closed))
            {
                res.ERROR_MSG = $"{qcId}," + C.R("InboundInfoService_000262");
                return res;
            }
            return new SyncResult { IS_OK = "Y" };
        }


        /// <summary>
        /// 保存质检数据和校验数据
        /// </summary>
        /// <param name="list">质检明细集</param>
        /// <returns>质检明细结果集</returns>
        public List<SyncResult> SaveQcInfo(List<qc_detail> list, string qcResult = "OK")
        {
            var res = new List<SyncResult>();
            // An empty list yields a single "N" result with blank ids instead of throwing.
            if (list.Count == 0)
            {
                res.Add(new SyncResult { WH_ID = "", DATA_ID = "", DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InboundInfoService_000258") });
                return res;
            }
            // The first line's QC id is used only to label a failure caught by the outer handler.
            var qcId = list.First().QC_ID;
            try
            {
                var skuList = list.Select(s => s.SKU_ID).Distinct().ToList();
                // SKU enable status is checked once, for all distinct SKUs under the first line's
                // owner, before any line is processed. If this check throws, the outer catch
                // reports one failure and no line is written.
                _inboundfunction.CheckSkuEnableStatu(skuList, list.FirstOrDefault()?.OWNER_ID, _whModel);
                foreach (var item in list)
                {
                    // Each line is processed and committed on its own. A failing line is reported
                    // and the loop moves on to the next line.
                    try
                    {
                        var qc_qty = item.QC_QTY;
                        var qcd_qty = item.QCD_QTY;

                        // Worked case: QC_QTY 10 and QCD_QTY 6 give diff 4. QCD_QTY becomes 10,
                        // GOOD_QTY grows by 4, and one history row records the 4 units. When
                        // QC_QTY is not above QCD_QTY, no row is written for this part.
                        var diff = item.QC_QTY - item.QCD_QTY;
                        if (diff > 0)
                        {
                            item.QCD_QTY = qc_qty;
                            item.GOOD_QTY += qc_qty - qcd_qty;

                            var history = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(item);
                            history.QC_QTY = CommonMethod.GetDecReduce(qc_qty, qcd_qty); //本次质检数量取差量
                            // The TO_ fields copy the source case, key lot, location, lot and LPN,
                            // so the recorded target equals the source.
                            history.TO_CASE_ID = history.CASE_ID;
                            history.TO_KEY_LOT = history.KEY_LOT;
                            history.TO_LOC = history.LOC;
                            history.TO_LOT = history.LOT;
                            history.TO_LPN_ID = history.LPN_ID;
                            history.IS_SKIP_QC = "Y";
                            history.QC_BY = LoginUser.UserID;
                            history.QC_DATE = DateTime.Now;
                            // Rows written here are left in Processing status. ConfirmQcResult
                            // later loads them by GUID and sets them to Complete.
                            history.STATUS_SC = QcStatus.Processing;
                            history.QC_RESULT_SC = qcResult;
                            CommonMethod.ConvertNULL(history);
                            AutoFillModelData(history);
                            _repo.Insert(history);
                        }

                        // Skip quantities follow the same pattern, except that GOOD_SKIP_QTY is
                        // set to the full QC_SKIP_QTY instead of being raised by the difference.
                        // For example, QC_SKIP_QTY 5 and QCD_SKIP_QTY 2 write a history row of 3
                        // and set GOOD_SKIP_QTY to 5.
                        if (item.QC_SKIP_QTY - item.QCD_SKIP_QTY > 0)
                        {
                            var qcd_skip_qty = item.QCD_SKIP_QTY;
                            item.QCD_SKIP_QTY = item.QC_SKIP_QTY;
                            item.GOOD_SKIP_QTY = item.QC_SKIP_QTY;

                            var history = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(item);
                            history.QC_QTY = CommonMethod.GetDecReduce(item.QC_SKIP_QTY, qcd_skip_qty); //本次质检数量取差量
                            history.TO_CASE_ID = history.CASE_ID;
                            history.TO_KEY_LOT = history.KEY_LOT;
                            history.TO_LOC = history.LOC;
                            history.TO_LOT = history.LOT;
                            history.TO_LPN_ID = history.LPN_ID;
                            history.IS_SKIP_QC = "Y";
                            history.QC_BY = LoginUser.UserID;
                            history.QC_DATE = DateTime.Now;
                            history.STATUS_SC = QcStatus.Processing;
                            history.QC_RESULT_SC = qcResult;
                            CommonMethod.ConvertNULL(history);
                            AutoFillModelData(history);
                            _repo.Insert(history);
                        }

                        // The line status is recomputed only after both quantities are updated.
                        // The commit then saves the line together with any history rows written
                        // for it.
                        item.QC_STATUS_SC = _inboundCommond.GetQcDetailStatus(item.QC_ID, item.LINE_ID, _unity, item);
                        _repo.Update(item);
                        _unitofWork.Commit();
                        res.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.QC_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = "" });
                    }
                    catch (Exception err)
                    {
                        // After a failure the repository is reloaded before the failure is
                        // recorded, and the loop continues with the next line.
                        _repo.ReloadAll();
                        res.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.QC_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = string.Format(C.R("InboundInfoService_000264"), item.QC_ID, item.LINE_ID.ToString(), err.Message) });
                    }
                }

                //变更入库单状态
                var receiptIds = list.Select(c => c.QC_ID).Distinct().ToList();
                // The list holds QC ids, and AddReceiptOperation maps them to their receipts. It
                // runs even when some lines failed.
                AddReceiptOperation(receiptIds, C.R("InboundInfoService_000265"));

            }
            catch (Exception err)
            {
                res.Add(new SyncResult { WH_ID = "", DATA_ID = qcId, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InboundInfoService_000021") + ":" + err.Message });
            }
            return res;
        }

        /// <summary>
        /// 确认质检结果
        /// </summary>
        /// <param name="qcDetailHistoryList">qc历史数据集</param>
        /// <returns>返回业务信息</returns>
        public List<SyncResult> ConfirmQcResult(List<qc_detail_history> qcDetailHistoryList)
        {
            var res = new List<SyncResult>();
            //如果不存在PreQcResult，则需要锁定操作
            var first = qcDetailHistoryList.FirstOrDefault();
            // An empty list throws before anything is loaded. This check and the header checks
            // below throw BusinessException to the caller instead of returning "N" results.
            if (first != null) _inboundInfoService.CheckPrecQcLock(first.QC_ID, _unity);
            else throw new BusinessException(C.R("InboundInfoService_000266"));
            // The QC header is taken from the first row only. Every row is then handled under this
            // header's flow and received flag.
            var qcId = qcDetailHistoryList.First().QC_ID;
            var qcModel = _repo.GetByID<qc>(qcId);
            if (qcModel == null)
                throw new BusinessException(C.R("InboundInfoService_000261"));
            if (qcModel.QC_STATUS_SC.Equals(CommonStatus.Closed))
                throw new BusinessException(C.R("InboundInfoService_000262"));
            try
            {
                foreach (var item in qcDetailHistoryList)
                {
                    // A new InvTransRecord is resolved for each row.
                    var invTransRecord = _unity.Resolve<InvTransRecord>();
                    qc_detail_history detailHistoryModel = null;
                    var detailModel = _repo.GetByID<qc_detail>(item.QC_ID, item.QC_LINE_ID);
                    // The stored history row is loaded by GUID and it is the row that gets
                    // updated. The incoming item supplies location, LPN, case, quantity and result
                    // values, which may differ from the stored ones.
                    detailHistoryModel = _repo.GetByID<qc_detail_history>(item.GUID);
                    detailHistoryModel.STATUS_SC = QcStatus.Complete;
                    detailHistoryModel.CONFIRM_BY = LoginUser.UserID;
                    detailHistoryModel.CONFIRM_DATE = DateTime.Now;
                    // GOOD_SKIP_QTY is reset to the processed skip quantity before the line status
                    // is recomputed.
                    detailModel.GOOD_SKIP_QTY = detailModel.QCD_SKIP_QTY;
                    detailModel.QC_STATUS_SC = _inboundCommond.GetQcDetailStatus(item.QC_ID, item.QC_LINE_ID, _unity, detailModel);
                    var skuModel = _repo.GetByID<sku>(item.SKU_OWNER_ID, item.SKU_ID);
                    string isInspectionPallet = String.Empty;
                    // The owner's InspectionPalletUpdate setting takes precedence. Only when it is
                    // missing is the setting looked up with an empty owner, and if neither exists
                    // the flag stays empty.
                    var ownerWorkSetting = CacheMethod.GetSetting(SysSettingKey.InspectionPalletUpdate, item.OWNER_ID, null);
                    if (ownerWorkSetting == null)
                    {
                        var siteWorkSetting = CacheMethod.GetSetting(SysSettingKey.InspectionPalletUpdate, "", null);
                        if (siteWorkSetting != null)
                            isInspectionPallet = siteWorkSetting.VALUE;
                    }
                    else
                    {
                        isInspectionPallet = ownerWorkSetting.VALUE;
                    }


                    // Received QCs post inventory against the matching receipt history rows.
                    // Unreceived QCs only adjust receipt lines, and only when the line is
                    // Complete, the flag is Y and the caller's result is Damage.
                    if (qcModel.IS_RECEIVED.Equals(YesNo.Yes))
                    {
                        var rdhGuid = detailModel.RECEIVED_ID;
                        // In the PtQc flow, RECEIVED_ID names a put-away task detail, and that
                        // detail's FROM_GUID is the receipt history GUID to match. If no task
                        // detail is found, RECEIVED_ID is used as it is.
                        if (qcModel.QC_FLOW_SC == QcFlow.PtQc)
                        {
                            var pdList = _repo.GetQueryableByQuery<putaway_task_detail>(n => n.GUID == detailModel.RECEIVED_ID);
                            if (pdList != null && pdList.Any())
                            {
                                rdhGuid = pdList.Select(n => n.FROM_GUID).FirstOrDefault();
                            }
                        }

                        var rdhList = _repo.GetByQuery<receipt_detail_history>(q => q.RECEIPT_ID == detailModel.RECEIPT_ID && q.GUID == rdhGuid);
                        foreach (var receiptDetailModel in rdhList.ToList())
                        {
                            // SKU_PROPERTY is set to the QC result (Ok when empty) only while the
                            // lot and the inventory transaction are computed. It is restored to
                            // oldQcResult before the row is updated.
                            var oldQcResult = receiptDetailModel.SKU_PROPERTY;
                            receiptDetailModel.SKU_PROPERTY = string.IsNullOrEmpty(detailHistoryModel.QC_RESULT_SC) ? QcResult.Ok : detailHistoryModel.QC_RESULT_SC;
                            var checkLotModel = receiptDetailModel.GetCheckLotAndKeyLot(TransType.TR);
                            var lot = string.Empty;
                            var keyLot = String.Empty;
                            if (checkLotModel != null)
                            {
                                lot = checkLotModel.LOT;
                                keyLot = checkLotModel.KEY_LOT;
                            }
                            detailHistoryModel.TO_LOC = item.LOC;
                            // Empty LPN or case ids from the caller become "N/A".
                            detailHistoryModel.TO_LPN_ID = string.IsNullOrEmpty(item.LPN_ID) ? "N/A" : item.LPN_ID;
                            detailHistoryModel.TO_CASE_ID = string.IsNullOrEmpty(item.CASE_ID) ? "N/A" : item.CASE_ID;
                            detailHistoryModel.TO_LOT = lot;
                            detailHistoryModel.TO_KEY_LOT = keyLot;

                            detailHistoryModel.VIRD_GUID = receiptDetailModel.VIRD_GUID;
                            detailHistoryModel.UPDATED_BY = LoginUser.UserID;
                            detailHistoryModel.UPDATED_DATE = DateTime.Now;
                            AutoFillModelData(detailHistoryModel);
                            invTransRecord.InsertQcInvTrans(_unity, _unitofWork, detailModel, detailHistoryModel, new lot_attribute { SKU_PROPERTY = receiptDetailModel.SKU_PROPERTY });
                            // Only the difference between QC_QTY and PUTAWAY_QTY is posted, and
                            // then PUTAWAY_QTY is set to QC_QTY so that a repeated confirm posts
                            // nothing more. For example, QC_QTY 10 with PUTAWAY_QTY 4 posts 6.
                            if (detailHistoryModel.QC_QTY.HasValue && detailHistoryModel.QC_QTY.GetValueOrDefault() != detailHistoryModel.PUTAWAY_QTY.GetValueOrDefault())
                            {
                                _inboundfunction.UpdateProcessedQCQty(_unity, detailModel.RECEIVED_ID, detailHistoryModel.QC_QTY.GetValueOrDefault() - detailHistoryModel.PUTAWAY_QTY.GetValueOrDefault());

                                detailModel.QC_STATUS_SC = _inboundCommond.GetQcDetailStatus(item.QC_ID, item.QC_LINE_ID, _unity, detailModel);
                                detailHistoryModel.PUTAWAY_QTY = detailHistoryModel.QC_QTY;

                            }
                            // TO_LPN_ID and TO_CASE_ID were just taken from the caller, so this
                            // branch runs when the flag is Y and the caller's LPN or case differs
                            // from the stored one. It posts the stored row's QC_QTY, while the
                            // other branch posts the caller's QC_QTY.
                            if (isInspectionPallet == "Y"
                                && (detailHistoryModel.TO_LPN_ID != detailHistoryModel.LPN_ID || detailHistoryModel.TO_CASE_ID != detailHistoryModel.CASE_ID))
                            {
                                // QC_LOT comes from the first history row with the same QC line
                                // and SKU whose RECEIVED_ID is this receipt history row.
                                var qc_lot = _repo.GetQueryableByQuery<qc_detail_history>(x =>
                                    x.QC_ID == detailHistoryModel.QC_ID &&
                                    x.QC_LINE_ID == detailHistoryModel.QC_LINE_ID && receiptDetailModel.GUID == x.RECEIVED_ID && x.SKU_ID == detailHistoryModel.SKU_ID)
                                    .Select(c => c.QC_LOT).FirstOrDefault();
                                invTransRecord.ExecuteSpInventory(_unitofWork, detailHistoryModel, "rec_detail_history",
                                                                  YesNo.Yes,
                                                                  InvOperationType.Received,
                                                                  RoundUtil.GetDecValue(detailHistoryModel.QC_QTY), null,
                                                                  true, currentLot: qc_lot);
                            }
                            else
                            {
                                var qc_lot = _repo.GetQueryableByQuery<qc_detail_history>(x =>
                                x.QC_ID == detailHistoryModel.QC_ID &&
                                x.QC_LINE_ID == detailHistoryModel.QC_LINE_ID && receiptDetailModel.GUID == x.RECEIVED_ID && x.SKU_ID == detailHistoryModel.SKU_ID)
                                .Select(c => c.QC_LOT).FirstOrDefault();
                                invTransRecord.ExecuteSpInventory(_unitofWork, detailHistoryModel, "rec_detail_history",
                                                                  YesNo.Yes,
                                                                  InvOperationType.Received,
                                                                  RoundUtil.GetDecValue(item.QC_QTY), null,
                                                                  true, currentLot: qc_lot);
                            }


                            receiptDetailModel.SKU_PROPERTY = oldQcResult;
                            // UpdateRDH copies the history's TO_LOT into this receipt history
                            // row's QC_LOT and marks the row updated. The per-row commit below
                            // saves it.
                            UpdateRDH(qcModel, detailHistoryModel, receiptDetailModel);

                        }
                    }
                    else if (detailModel.QC_STATUS_SC.Equals(QcStatus.Complete) && qcModel.IS_RECEIVED.Equals(YesNo.No)
                             && !string.IsNullOrEmpty(isInspectionPallet) && isInspectionPallet == YesNo.Yes
                        )
                    {
                        // The QC rule id comes from the SKU rule first and falls back to the
                        // owner. Without either one, the receipt lines are left unchanged.
                        var skuRuleM = _repo.GetByID<sku_rule>(item.OWNER_ID, item.SKU_ID);
                        var dt = _repo.GetByQuery<receipt_detail>(q => q.RECEIPT_ID == detailModel.RECEIPT_ID);
                        var rd = dt.FirstOrDefault(f => f.LINE_ID == detailModel.RECEIPT_LINE_ID);
                        var rdl = _repo.GetByID<receipt_detail_lot>(detailModel.RECEIPT_ID, detailModel.RECEIPT_LINE_ID);
                        string qcRuleId = string.Empty;
                        if (skuRuleM != null && !string.IsNullOrEmpty(skuRuleM.QC_RULE_ID))
                        {
                            qcRuleId = skuRuleM.QC_RULE_ID;
                        }
                        if (string.IsNullOrEmpty(qcRuleId))
                        {
                            var ownerM = _repo.GetByID<owner>(item.OWNER_ID);
                            if (ownerM != null && !string.IsNullOrEmpty(ownerM.QC_RULE_ID))
                            {
                                qcRuleId = ownerM.QC_RULE_ID;
                            }
                        }
                        if (!string.IsNullOrEmpty(qcRuleId))
                        {
                            var rules = CacheMethod.GetQcRuleDetails(qcRuleId, _unity);
                            // Only a Damage result from the caller changes receipt lines, and only
                            // the first rule detail is consulted.
                            if (rules.Any() && item.QC_RESULT_SC.Equals(QcResult.Damage))
                            {
                                var rule = rules.FirstOrDefault();
                                // With IS_REJECT_DAMAGE set to Y, the caller's QC_QTY is added to
                                // REJECTED_QTY. For example, 3 already rejected plus 2 gives 5.
                                if (!string.IsNullOrEmpty(rule.IS_REJECT_DAMAGE) && rule.IS_REJECT_DAMAGE.Equals(YesNo.Yes))
                                {
                                    rd.REJECTED_QTY = rd.REJECTED_QTY + item.QC_QTY;
                                    rd.DAMAGE_REASON_SC = item.DAMAGE_REASON_SC;
                                    rdl.SKU_PROPERTY = QcResult.Ok;
                                }
                                else
                                {
                                    // Otherwise the line's expected quantity becomes good plus
                                    // skipped quantity. Any damaged quantity is then split off
                                    // into a new receipt line.
                                    rd.EXPECTED_QTY = detailModel.GOOD_QTY + detailModel.QCD_SKIP_QTY;
                                    rdl.SKU_PROPERTY = QcResult.Ok;

                                    //如果存在坏的，且修改原质检结果，则插入tbl_rec_detail数据
                                    if (detailModel.DAMAGE_QTY.GetDecValue() > decimal.Zero)
                                    {
                                        var newRd = new receipt_detail();
                                        newRd = rd.MapData(newRd);
                                        newRd.RECEIPT_ID = rd.RECEIPT_ID;
                                        newRd.LINE_ID = dt.Max(m => m.LINE_ID) + 1m;
                                        newRd.EXPECTED_QTY = item.QC_QTY;
                                        var rdlModel = new receipt_detail_lot();
                                        rdlModel = rdl.MapData(rdlModel);
                                        rdlModel.RECEIPT_ID = rd.RECEIPT_ID;
                                        rdlModel.LINE_ID = newRd.LINE_ID;
                                        rdlModel.SKU_PROPERTY = QcResult.Damage;
                                        _repo.Insert(newRd);
                                        _repo.Insert(rdlModel);
                                    }
                                }
                                _repo.Update(rd);
                                _repo.Update(rdl);
                            }
                        }
                    }

                    // Quantities on both records are checked before they are saved and the row's
                    // work is committed.
                    detailHistoryModel.CheckQty();
                    _repo.Update(detailHistoryModel);
                    detailModel.CheckQty();
                    _repo.Update(detailModel);
                    _unitofWork.Commit();
                    res.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = detailModel.QC_ID, DATA_LINE_ID = item.QC_LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = "" });
                    // The "Y" result is added right after the commit. If put-away generation then
                    // fails, a second, "N" result is added for the same line and the commit is not
                    // undone.
                    try
                    {
                        GeneratePutawayDetailAfterQc(item, _whModel);
                    }
                    catch (Exception err)
                    {
                        res.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.QC_ID, DATA_LINE_ID = item.QC_LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = string.Format(C.R("InboundInfoService_000276"), item.QC_ID, item.QC_LINE_ID.ToString(), err.Message) });
                    }
                }

                //变更入库单状态
                var receiptIds = qcDetailHistoryList.Select(c => c.QC_ID).Distinct().ToList();
                // Two operation entries are written for each QC, one for each message.
                AddReceiptOperation(receiptIds, C.R("InboundInfoService_000274"));
                AddReceiptOperation(receiptIds, C.R("InboundInfoService_000275"));
            }
            catch (Exception err)
            {
                // An exception in any row stops the loop. Rows already committed stay saved, and
                // one "N" result for the whole QC is appended.
                res.Add(new SyncResult { WH_ID = qcModel.WH_ID, DATA_ID = qcModel.QC_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = string.Format("{0}" + C.R("InboundInfoService_000021") + ":{1}", qcModel.QC_ID, err.Message) });
            }
            return res;
        }


        /// <summary>
        /// The put-away line of a confirmed QC line (see InboundFunction.GeneratePutawayDetailAfterQc).
        /// </summary>
        private void GeneratePutawayDetailAfterQc(qc_detail_history qcDetailHistory, WHConfigQueryDTO wh)
        {
            _inboundfunction.GeneratePutawayDetailAfterQc(qcDetailHistory, wh, _unity);
        }

        /// <summary>
        /// 添加收货操作日志
        /// </summary>
        /// <param name="qcIds"></param>
        /// <param name="message"></param>
        public void AddReceiptOperation(List<string> qcIds, string message)
        {
            // An empty id list does nothing. Otherwise one operation entry is written for each QC
            // found, under that QC's receipt id, so two QCs on one receipt give two entries.
            if (qcIds.Count > 0)
            {
                var qcList = _repo.GetByIDs<qc>(x => x.QC_ID, qcIds);
                foreach (var item in qcList)
                {
                    _inboundInfoService.ReceiptOperation(item.RECEIPT_ID, C.R("InboundInfoService_000210"), message, _whModel);
                }
            }
        }

        /// <summary>
        /// 更新质检单质检状态
        /// </summary>
        /// <param name="qcIds"></param>
        /// <param name="isForward"></param>
        /// <param name="isUpdateFlow"></param>
        /// <returns></returns>
        public string UpdateQcStatus(List<string> qcIds, bool isForward = false, bool isUpdateFlow = true)
        {
            var res = String.Empty;
            try
            {
                // Each QC header takes the status derived from its lines and is committed before
                // the receipt step update runs for it.
                foreach (var item in _repo.GetByIDs<qc>(x => x.QC_ID, qcIds))
                {
                    var receiptModel = _repo.GetByID<receipt>(item.RECEIPT_ID);
                    var status = GetQcStatus(item.QC_ID);
                    item.QC_STATUS_SC = status;
                    // The user here comes from UserSession, not from the LoginUser property used
                    // elsewhere in this class.
                    item.QC_BY = UserSession.UserContext.GetLoginUser().UserID;
                    item.QC_DATE = DateTime.Now;
                    _unitofWork.Commit();

                    // With isUpdateFlow false, only the QC header changes. isForward is passed
                    // through to the receipt update unchanged.
                    if (isUpdateFlow)
                        res += UpdateReceiptStatusAsync(receiptModel.RECEIPT_ID, ReceiptStep.Qc, _whModel, isForward);
                }
            }
            catch (Exception exp)
            {
                // The first exception ends the loop. Its message is appended to the receipt error
                // text collected so far, and headers already committed stay saved.
                res += exp.Message;
            }
            return res;
        }

        /// <summary>
        /// 取得质检状态
        /// </summary>
        /// <param name="qcid">质检单号</param>
        /// <returns></returns>
        private int GetQcStatus(string qcid, List<qc_detail> qcDetailList = null)
        {
            // Lines are loaded and reloaded only when the caller passes none, so in that case the
            // status is computed from stored values.
            if (qcDetailList == null)
            {
                qcDetailList = _repo.GetByQuery<qc_detail>(q => q.QC_ID == qcid);
                //解决Get没有缓存的数据
                qcDetailList.ForEach(f => _repo.Reload(f));
            }
            qcDetailList.CheckQty();
            var qcDetailStatusList = qcDetailList.Select(s => s.QC_STATUS_SC).Distinct().ToList();
            // A single distinct status becomes the header status, so all lines Complete gives
            // Complete. No lines gives New, and a mix such as New and Complete gives Processing.
            if (qcDetailStatusList.Count == 1) return qcDetailStatusList.FirstOrDefault();
            if (qcDetailStatusList.IsEmpty()) return QcStatus.New;
            return QcStatus.Processing;
        }

        /// <summary>
        /// 更新质检入库相关
        /// </summary>
        /// <param name="receiptids">入库单号</param>
        /// <param name="operationstatus">操作状态</param>
        /// <param name="wh">仓库</param>
        /// <param name="IsForward">是否回滚操作</param>
        /// <returns></returns>
        public string UpdateReceiptStatusAsync(string receiptids, int operationstatus, WHConfigQueryDTO wh, bool IsForward = false)
        {
            var res = string.Empty;
            // Empty entries are dropped, so "R1,,R2," yields two ids.
            var receiptidList = receiptids.Split(',', System.StringSplitOptions.RemoveEmptyEntries).ToList();
            try
            {
                // Receipt ids are processed in batches of up to 5, one batch after another, and each
                // batch's error text is joined into one returned string.
                var results = new List<string>();
                for (int i = 0; i < receiptidList.Count; i += 5)
                {
                    // For example, 12 ids are handled as three calls, with ids 1–5, 6–10 and
                    // 11–12.
                    results.Add(UpdateReceiptStatus(string.Join(",", receiptidList.Skip(i).Take(5)), operationstatus, IsForward, wh));
                }

                res = string.Join("", results);
            }
            catch (Exception exp)
            {
                // An exception raised outside the per-receipt handling ends the batching, and only
                // its message is returned.
                res += exp.Message;
            }
            return res;
        }
        /// <summary>
        /// Recomputes each receipt's totals and status from its lines, hands the status change to
        /// UpdateReceiptProcess and commits. It then sends the transfer, OMS and receiving
        /// notifications. Errors are caught per receipt and joined into the returned text.
        /// </summary>
        public string UpdateReceiptStatus(string receiptids, int operationstatus, bool IsForward, WHConfigQueryDTO wh)
        {
            // A child container is created for the warehouse and disposed at the end. Its work
            // context is used only for the receiving message, while loading and saving go through
            // this service's repository and unit of work.
            using (var container = UnityTool.GetCreateChildContainer(wh))
            {
                var childUnity = container.WorkContext as IWmsWorkContext;
                var res = String.Empty;
                var receiptidList = receiptids.Split(',', System.StringSplitOptions.RemoveEmptyEntries).ToList();
                foreach (var receiptid in receiptidList)
                {
                    try
                    {

                        var receiptmodel = _repo.GetByID<receipt>(receiptid);
                        // The status before recomputation is kept so that UpdateReceiptProcess
                        // receives both the old and the new status.
                        var oldReceiptStatus = receiptmodel.RECEIPT_STATUS_SC;
                        var detaillist = receiptmodel.receipt_detail;
                        receiptmodel.CheckQty();
                        detaillist.ToList().CheckQty();
                        // Header totals are rebuilt from all lines after the line quantities are
                        // checked.
                        receiptmodel.TOTAL_EXPECTED_QTY = detaillist.Sum(d => d.EXPECTED_QTY);
                        receiptmodel.TOTAL_RECEIVED_QTY = detaillist.Sum(d => d.RECEIVED_QTY);
                        receiptmodel.TOTAL_REJECTED_QTY = detaillist.Sum(d => d.REJECTED_QTY);

                        #region 按业务类型状态判断入库单状态
                        //===============和之前tbl_receipt状态方式有所不同=================
                        var statuslist = detaillist.Select(s => s.RECEIPT_STATUS_SC).Distinct().ToList();
                        //如果入库单行的状态集合只剩一个，则直接取这个状态值作为入库单
                        if (statuslist.Count == 1)
                        {
                            receiptmodel.RECEIPT_STATUS_SC = statuslist.FirstOrDefault();
                        }
                        else
                        {
                            // FirstOrDefault returns 0 when the status is absent, so a nonzero
                            // result means the status is present. With mixed line statuses,
                            // Received or PartReceived gives PartReceived, then Palletized and
                            // Arrival are tried in that order, and otherwise the header becomes
                            // New. For example, Received and New lines give PartReceived.
                            if (statuslist.FirstOrDefault(f => f.Equals(ReceiptStatus.Received)) != 0)
                            {
                                receiptmodel.RECEIPT_STATUS_SC = ReceiptStatus.PartReceived;
                            }
                            else if (statuslist.FirstOrDefault(f => f.Equals(ReceiptStatus.PartReceived)) != 0)
                            {
                                receiptmodel.RECEIPT_STATUS_SC = ReceiptStatus.PartReceived;
                            }
                            else if (statuslist.FirstOrDefault(f => f.Equals(ReceiptStatus.Palletized)) != 0)
                            {
                                receiptmodel.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                            }
                            else if (statuslist.FirstOrDefault(f => f.Equals(ReceiptStatus.PartPalletized)) != 0)
                            {
                                receiptmodel.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                            }
                            else if (statuslist.FirstOrDefault(f => f.Equals(ReceiptStatus.Arrival)) != 0)
                            {
                                receiptmodel.RECEIPT_STATUS_SC = ReceiptStatus.PartArrival;
                            }
                            else if (statuslist.FirstOrDefault(f => f.Equals(ReceiptStatus.PartArrival)) != 0)
                            {
                                receiptmodel.RECEIPT_STATUS_SC = ReceiptStatus.PartArrival;
                            }
                            else
                            {
                                receiptmodel.RECEIPT_STATUS_SC = ReceiptStatus.New;
                            }
                        }
                        // The latest non-null line date is used. When no line has a date, Max over
                        // the empty nullable set gives null.
                        receiptmodel.RECEIPT_DATE = detaillist.Where(n => n.RECEIPT_DATE != null).Max(n => n.RECEIPT_DATE);
                        AutoFillModelData(receiptmodel);
                        #endregion

                        #region 如果入库单编号不为空，需要回写采购订单状态
                        // Only the receiving step recomputes the dates and sends the transfer
                        // status event.
                        if (operationstatus == ReceiptStep.Receiving)
                        {
                            if (IsForward)
                            {
                                var dt1 = _repo.GetByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptid);
                                receiptmodel.RECEIPT_DATE = dt1.Where(n => n.RECEIPT_DATE != null).Max(n => n.RECEIPT_DATE);
                                receiptmodel.EXPENSE_CHARGE_DATE = receiptmodel.RECEIPT_DATE;
                            }

                            // For receipts with a FROM_WH_GID and nothing received, both dates are
                            // cleared.
                            if (!string.IsNullOrEmpty(receiptmodel.FROM_WH_GID))
                            {
                                if (receiptmodel.TOTAL_RECEIVED_QTY == 0)
                                {
                                    receiptmodel.RECEIPT_DATE = null;
                                    receiptmodel.EXPENSE_CHARGE_DATE = null;
                                }
                            }

                            if (!string.IsNullOrEmpty(receiptmodel.FROM_WH_GID))
                            {
                                var lineids = string.Join(",", detaillist.Select(s => s.LINE_ID).ToArray());
                                var receivingqtys = string.Join(",", detaillist.Select(s => s.RECEIVED_QTY).ToArray());
                                var intransitStatus = string.Empty;
                                // Without IsForward, the event carries PartReceived or Received
                                // and the receipt date. With IsForward, it carries PartReceived,
                                // or Submit for statuses below PartReceived, and a null date. Any
                                // other status leaves the intransit status empty.
                                if (!IsForward)
                                {
                                    string receiptDate = receiptmodel.RECEIPT_DATE?.ToString("yyyy-MM-dd HH:mm:ss");
                                    if (receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived)
                                    {
                                        intransitStatus = IntransitStatus.PartReceived;
                                    }
                                    else if (receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.Received)
                                    {
                                        intransitStatus = IntransitStatus.Received;
                                    }
                                    // The event is written in a separate scoped task, and the
                                    // lambda captures receiptmodel and the values built above.
                                    ScopedTask.Run(
                                        (taskUnity) =>
                                        {
                                            MessageTool.SaveEventLog("WMS", C.R("WMS转仓状态更新"),
                                                new string[] { receiptmodel.RECEIPT_ID, receiptmodel.FROM_WH_GID, intransitStatus, lineids, receivingqtys, receiptDate }.JsonSerializer(),
                                          LoginUser, $"", null, null, null, receiptmodel.RECEIPT_ID, _whModel);
                                        });

                                }
                                else
                                {
                                    if (receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived)
                                    {
                                        intransitStatus = IntransitStatus.PartReceived;
                                    }
                                    else if (receiptmodel.RECEIPT_STATUS_SC < ReceiptStatus.PartReceived)
                                    {
                                        intransitStatus = IntransitStatus.Submit;
                                    }
                                    ScopedTask.Run(
                                        (taskUnity) =>
                                        {
                                            MessageTool.SaveEventLog("WMS", C.R("WMS转仓状态更新"),
                                                new string[] { receiptmodel.RECEIPT_ID, receiptmodel.FROM_WH_GID, intransitStatus, lineids, receivingqtys, null }.JsonSerializer(),
                                          LoginUser, $"", null, null, null, receiptmodel.RECEIPT_ID, _whModel);
                                        });
                                }
                            }
                        }
                        #endregion

                        // The commit saves the header and the process update before any OMS or
                        // receiving notification is sent, so a failing notification does not undo
                        // the status.
                        _inboundCommond.UpdateReceiptProcess(receiptid, receiptmodel, oldReceiptStatus, receiptmodel.RECEIPT_STATUS_SC, operationstatus, _unity, IsForward);
                        _unitofWork.Commit();

                        #region 如果头表来源于OMS的单据，则需要反馈Oms状态

                        // OMS feedback needs a source of "FromOms", an inbound id and a step other
                        // than put-away. It also needs a Received or PartReceived header, or the
                        // receiving step.
                        if (receiptmodel.RECEIPT_FROM_SC.Equals("FromOms")
                            && !string.IsNullOrEmpty(receiptmodel.INBOUND_ID) && operationstatus != ReceiptStep.Putaway)
                        {
                            if (receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.Received
                      || receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived
                      || operationstatus == ReceiptStep.Receiving)
                            {
                                try
                                {
                                    var wmsHistoryList = _repo.GetByQuery<receipt_detail_history>(q => q.RECEIPT_ID == receiptmodel.RECEIPT_ID);
                                    // The TaskContext is created on the calling thread and applied
                                    // inside the task through SetTaskContext.
                                    TaskContext task = new TaskContext(); //在线程安全的情况下
                                    ScopedTask.Run(taskUnity => {
                                        task.SetTaskContext();
                                        _inboundCommond.SyncUpdateOMSStatus(_unity, receiptmodel,detaillist.ToList(), wmsHistoryList, IsForward);
                                    });
                                }
                                catch (Exception err)
                                {
                                    LogEx.LogError("UpdateReceiptStatus,更新OMS消息错误");
                                    LogEx.LogError(err);
                                    throw err;
                                }
                            }
                        }
                        #endregion
                        _inboundCommond.SendReceivingMessage(receiptmodel, isForward: IsForward, unity: childUnity);

                    }
                    catch (Exception exp)
                    {
                        // A failing receipt adds its message to the result, and the loop continues
                        // with the next id.
                        res += exp.Message;
                        LogEx.LogInfo("UpdateReceiptStatus-出错");
                    }

                }
                return res;
            }

        }

        /// <summary>
        /// 更新收货入库相关
        /// </summary>
        /// <param name="receiptids">入库单号</param>
        /// <param name="operationstatus">操作状态</param>
        /// <param name="IsForward">是否回退操作</param>
        /// <param name="loginUser">登录用户</param>
        /// <returns></returns>
        public string UpdateReceiptStatus(string receiptids, int operationstatus, bool IsForward, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh)
        {
            // The given user is set as the logical login user before delegating to the overload
            // above.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            return UpdateReceiptStatus(receiptids, operationstatus, IsForward, wh);
        }


        /// <summary>
        /// The receipt history row takes the QC line's target lot (SetRDHLot) and is updated; the caller commits.
        /// </summary>
        private void UpdateRDH(qc qcModel, qc_detail_history detailHistoryModel, receipt_detail_history rdh)
        {
            // qcHistory is a field, so it keeps the last row passed here across calls. SetRDHLot
            // reads it instead of taking a parameter.
            qcHistory = detailHistoryModel;
            SetRDHLot(rdh);
            _repo.Update(rdh);
        }

        private void SetRDHLot(receipt_detail_history rdh)
        {
            // When no row has been stored, QC_LOT is left unchanged.
            if (qcHistory != null)
            {
                rdh.QC_LOT = qcHistory.TO_LOT;
            }
        }

        /// <summary>
        /// Delegate type with the same signature as ConfirmQcResult.
        /// </summary>
        public delegate List<SyncResult> ConfirmQcResultDelegate(List<qc_detail_history> qcDetailHistoryList);

        /// <summary>
        /// Delegate type taking an untyped object and a result code that defaults to "OK", the same
        /// default that SaveQcInfo uses.
        /// </summary>
        public delegate List<SyncResult> SaveQcDetailHistoryDelegate(object obj, string qcResult = "OK");
    }
}
