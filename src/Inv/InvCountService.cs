/*
 * Manages inventory count orders (inv_count) and their lines (inv_count_detail). It cancels
 * billing, pages line searches, saves difference reasons, revokes first-count or recount results,
 * recomputes the order status, checks and runs confirmation, finds stock for a scanned item and
 * reports count data per task. Most operations share per-instance state. SetParam, Init or
 * SetInvCountParamOptions first store the order id, line ids and detail type. BuildInvCount and
 * BuildInvCountDetail then load the order and lines into cache fields, and the Check methods throw
 * BusinessException when that cached state fails a rule. Changes go through _crud and are saved by
 * a later _unitofWork.Commit.
 */
using Quantum.FrameWorkCore;
using FENLARIA.WMS7.Service.Inv;
using AutoMapper;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Log;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.CustomsDeclaration.AlreLia.InvCountProcessor;
using SCM.WMS7.Service.IService;
using System.ComponentModel.DataAnnotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Service.OperationLog;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// Instances hold the state of one order between calls, so a caller must set the parameters and
    /// run one operation before reusing the instance for another order.
    /// </summary>
    public class InvCountService : IInvCountService
    {
        protected readonly IWmsWorkContext _unity;
        protected readonly WMSCrudRepository _crud;
        protected readonly WMSUnitOfWork _unitofWork;
        protected readonly InvCommonMethod _invcommonMethod;
        /// <summary>
        /// Cache fields filled by the Build methods and read by the Check and action methods. Reset
        /// clears only _invcount and _invcountDetails.
        /// </summary>
        private inv_count _invcount;
        private List<inv_count_detail> _invcountDetails;
        private inv_count_detail _invcountDetail;
        private string _invcountId;
        /// <summary>
        /// An empty list means every line of the order. This must not be null when
        /// BuildInvCountDetail runs, because Count is read without a null check.
        /// </summary>
        private List<decimal> _lineIds;
        private string _detailType;
        private inv_count_rule _invCountRule;
        private InvCountParamOptions _options;
        private InvInfoService _invInfoService;
        private IOperationLogProcessor _operationLogProcessor;

        /// <summary>
        /// All collaborators are resolved once from the work context, so every method on this
        /// instance uses the same repository and unit of work.
        /// </summary>
        public InvCountService(IWmsWorkContext unity)
        {
            _unity = unity;
            _crud = unity.Resolve<WMSCrudRepository>();
            _unitofWork = unity.Resolve<WMSUnitOfWork>();
            _invcommonMethod = unity.Resolve<InvCommonMethod>();
            _invInfoService = unity.Resolve<InvInfoService>();
            _operationLogProcessor = unity.Resolve<IOperationLogProcessor>();
        }

        /// <summary>
        /// 撤销开票: for each billed count order (IS_BILLING = Y) its invoice is deleted and the
        /// order marked unbilled, each in its own transaction (as the transfer services do); one
        /// result per order found.
        /// </summary>
        public List<SyncResult> RevokerBillingInvoice(List<string> invcountIds)
        {
            List<SyncResult> result = new List<SyncResult>();
            // Ids with no matching order are skipped without a result entry, so the returned list
            // can be shorter than invcountIds.
            var invCounts = _crud.GetByQuery<inv_count>(n => invcountIds.Contains(n.INVCOUNT_ID));
            var billingService = _unity.Resolve<BillingService>();
            foreach (var invCount in invCounts)
            {
                // Each order gets its own database transaction, so a failure on one order rolls
                // back only that order's invoice deletion and flag change.
                var dbTransaction = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    // An order that is not billed throws here. The catch below turns this into an
                    // IS_OK = "N" entry that carries the order, and processing continues with the
                    // next one.
                    if ("Y" != invCount.IS_BILLING)
                    {
                        throw new BusinessException(string.Format(C.R("Inv_000204"), invCount.INVCOUNT_ID));
                    }
                    billingService.DeleteBillingInvoice(invCount.INVCOUNT_ID, BillBusinessType.InvCount);
                    invCount.IS_BILLING = "N";
                    _unity.Resolve<IOperationLogProcessor>().Log(new OperationInfo
                    {
                        BussnessId = invCount.INVCOUNT_ID,
                        OperationModule = OperationModule.COUNT,
                        Operation = Operation.CancelInvoice
                    });
                    // The unit of work saves the pending changes first, then the surrounding
                    // transaction commits. The success entry is added only after both steps
                    // succeed.
                    _unitofWork.Commit(true);
                    dbTransaction.Commit();
                    result.Add(new SyncResult { IS_OK = "Y" });
                    // The delete notification is sent only after the commit, so it is never sent
                    // for an order whose invoice deletion was rolled back.
                    billingService.SendMessageForDeleteBillingInvoice();
                }
                catch (Exception e)
                {
                    // Rolling back here undoes both the invoice deletion and the IS_BILLING change
                    // for this order, and the error message is kept in the result entry.
                    dbTransaction.Rollback();
                    result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = e.Message, DATA = invCount });
                }
                finally
                {
                    dbTransaction.Dispose();
                }
            }
            return result;
        }

        /// <summary>
        /// 查询盘点处理单明细: the count order's lines matching the search, the page of them the
        /// skip setting asks for (as ProductionStockupService.SearchProductionStockupDetails).
        /// </summary>
        public List<InvCountDetailQueryDTO> SearchInvCountDetails(string invCountId, Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters, SCM.WMS7.DTO.Api.GoSkipSetting skipSetting)
        {
            // The order-id filter is applied first, then the caller's dynamic QueryModel narrows
            // the rows, and all matching rows are loaded into memory before paging.
            var datas = _crud.GetQueryableByQuery<inv_count_detail>(n => n.INVCOUNT_ID == invCountId).Where(searchParameters.QueryModel).ToList();
            // Returning early avoids running the mapper and the paging step on an empty set.
            if (datas.Count == 0)
            {
                return new List<InvCountDetailQueryDTO>();
            }
            var result = WmsAutoMapper.Mapper.Map(datas, new List<InvCountDetailQueryDTO>());
            // Paging is done in memory over the mapped list by CalcSkipDatas, using the caller's
            // skip setting.
            return new ListGoSkipProcessor<InvCountDetailQueryDTO>().CalcSkipDatas(result, skipSetting);
        }

        #region SetParam

        public void SetParam(string invcountId, List<decimal> lineIds, string detailType)
        {
            _invcountId = invcountId;
            _lineIds = lineIds;
            _detailType = detailType;
            // Clearing the caches here makes the next Build call reload the order and lines for
            // the new id instead of reusing those of the previous order.
            Reset();
        }

        /// <summary>
        /// 清除所有对象缓存
        /// </summary>
        private void Reset()
        {
            _invcount = null;
            _invcountDetails = null;
        }

        /// <summary>
        /// GetByID leaves _invcount null when no order has this id. CheckInvcountExist must run
        /// before any code that reads its fields.
        /// </summary>
        private void BuildInvCount() => _invcount = _crud.GetByID<inv_count>(_invcountId);

        private void CheckInvcountExist()
        {
            if (_invcount == null)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000095"), _invcountId));
            }
        }

        private void CheckInvcountDetailExist()
        {
            if (_invcountDetail == null)
            {
                throw new BusinessException(string.Format(C.R("Inv_000068"), _invcountId));
            }
        }

        private void BuildInvCountDetail()
        {
            // The filter always starts with the order id, and further conditions are appended to
            // it only when their inputs are given.
            var lambdaExpression = new DefaultLambdaExpression<inv_count_detail>(n => n.INVCOUNT_ID == _invcountId);
            // A blank detail type leaves both first-count and recount lines in the result.
            if (!string.IsNullOrWhiteSpace(_detailType))
            {
                lambdaExpression.Append("INVCOUNT_DETAIL_TYPE", _detailType);
            }

            if (_lineIds.Count > 0)
            {
                lambdaExpression.Contains<decimal>("LINE_ID", _lineIds.ToArray());
            }

            _invcountDetails = _crud.GetByQuery(lambdaExpression.GetExpression(), true);
        }

        private void UpdateInvCount(inv_count invCount) => _crud.Update(invCount);
        private void UpdateInvCountDetail(inv_count_detail invCountDetail) => _crud.Update(invCountDetail);

        /// <summary>
        /// 盘点单未开启计费时提示：Inv_000071
        /// </summary>
        /// <param name="invCount"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckSyncBillingInvCount(inv_count invCount)
        {
            // Passes only when IS_BILLING equals YesOrNo.Yes. Any other value, including null,
            // throws Inv_000071 naming the order.
            if (YesOrNo.Yes != invCount.IS_BILLING)
            {
                throw new BusinessException(string.Format(C.R("Inv_000071"), invCount.INVCOUNT_ID));
            }
        }

        #endregion

        /// <summary>
        /// 保存差异原因
        /// </summary>
        public void SaveDiff(string countId, string lineIds, string reason, string detailType, string remark)
        {
            var loginUser = UserContext.GetLoginUser();
            // lineIds is a comma-separated list such as "3,5", which parses to [3, 5]. An empty
            // token, as in "3,,5", makes Decimal.Parse throw, and nothing is saved.
            List<decimal> lineids = lineIds.Split(',').Select(l =>
                {
                    return Decimal.Parse(l);
                }).ToList();

            // Only lines of the given order and detail type are updated. Listed ids that match no
            // such line are ignored without an error.
            foreach (var detail in _crud.GetByQuery<inv_count_detail>(n =>
                         countId == n.INVCOUNT_ID && lineids.Contains(n.LINE_ID) && detailType == n.INVCOUNT_DETAIL_TYPE))
            {
                detail.INV_COUNT_DIFF_REASON = reason;
                detail.IC_REMARK = remark;
                detail.UPDATED_DATE = DateTime.Now;
                detail.UPDATED_BY = loginUser.UserID;
                UpdateInvCountDetail(detail);
            }

            // One commit saves all updated lines together, so either all of them are saved or none
            // are.
            this._unitofWork.Commit();
        }

        #region IInvRevoker

        private void CheckInvCountStatusForRevoker()
        {
            // Recount revocation requires the order to be in recounting or recounted. Any other or
            // blank detail type requires counting or counted.
            if (_detailType == InvCountType.REC)
            {
                if (!new List<int>() { InvCountStatus.InRecounting, InvCountStatus.Recounted }.Contains(_invcount.INVCOUNT_STATUS_SC))
                {
                    throw new BusinessException(string.Format(C.R("Inv_000072"), _invcountId));
                }
            }
            else if (!new List<int>() { InvCountStatus.InCounting, InvCountStatus.Counted }.Contains(_invcount.INVCOUNT_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("Inv_000073"), _invcountId));
            }
        }

        private void CheckInvCountDetailStatusForRevoker()
        {
            // Each line must be exactly recounted (for REC) or counted (otherwise) to be revoked.
            // Lines in other states are reported as failures by the caller.
            if (_detailType == InvCountType.REC)
            {
                if (_invcountDetail.INVCOUNT_STATUS_SC != InvCountStatus.Recounted)
                {
                    throw new BusinessException(string.Format(C.R("Inv_000074"), _invcountId));
                }
            }
            else if (_invcountDetail.INVCOUNT_STATUS_SC != InvCountStatus.Counted)
            {
                throw new BusinessException(string.Format(C.R("Inv_000075"), _invcountId));
            }
        }
        #endregion
        #region 公开的方法 

        /// <summary>
        /// 撤销初盘/撤销复盘
        /// </summary>
        public List<SyncResult> RevokerInvCountDetail()
        {
            // This needs SetParam to have run first, since BuildInvCountDetail reads _lineIds and
            // _detailType. Order-level checks throw out of the method, while line-level checks
            // only fail their own line.
            BuildInvCount();
            BuildInvCountDetail();
            CheckInvcountExist();
            CheckInvCountStatusForRevoker();
            //撤销结果
            var syncResults = new List<SyncResult>();
            // _invcountDetail is reassigned for each line so that the shared check methods and the
            // catch block both see the current line.
            foreach (var invC in _invcountDetails)
            {
                _invcountDetail = invC;
                try
                {
                    CheckInvcountDetailExist();
                    CheckInvCountDetailStatusForRevoker();
                    // Every counted quantity, count trace, remark, difference reason and recount
                    // flag is cleared, and the line goes back to New.
                    _invcountDetail.COUNT_QTY = default(decimal);
                    _invcountDetail.COUNT_CASE_QTY = default(decimal);
                    _invcountDetail.ADJ_CASE_QTY = default(decimal);
                    _invcountDetail.DIFF_QTY = default(decimal);
                    _invcountDetail.IS_DIFF = YesOrNo.No;
                    _invcountDetail.COUNTED_BY = string.Empty;
                    _invcountDetail.COUNTED_DATE = null;
                    _invcountDetail.INVCOUNT_STATUS_SC = InvCountStatus.New;
                    _invcountDetail.IC_REMARK = null; //备注
                    _invcountDetail.INV_COUNT_DIFF_REASON = null; //差异原因
                    _invcountDetail.IS_GENERATED_REC = YesOrNo.No;

                    // Fills the model's audit data before Update. Nothing is saved until the
                    // commit after the loop.
                    CommonMethod.AutoFillModelData(_invcountDetail, _unity, true, true);
                    UpdateInvCountDetail(_invcountDetail);

                    //撤销成功
                    syncResults.Add(new SyncResult()
                    {
                        DATA_ID = _invcountId,
                        IS_OK = YesOrNo.Yes,
                        DATA_LINE_ID = _invcountDetail.LINE_ID.ToString(),
                    });
                }
                catch (Exception exp)
                {
                    // A failed line is recorded with its own error and does not stop the remaining
                    // lines from being revoked.
                    syncResults.Add(new SyncResult()
                    {
                        DATA_ID = _invcountId,
                        IS_OK = YesOrNo.No,
                        ERROR_MSG = exp.Message,
                        DATA_LINE_ID = _invcountDetail.LINE_ID.ToString(),
                    });
                }
            }

            // At most one success entry and one failure entry go into the operation log for the
            // whole batch. A partly failed batch writes both.
            if (syncResults.Any(n => n.IS_OK == YesOrNo.Yes))
            {
                _operationLogProcessor.Log(new OperationInfo()
                {
                    BussnessId = _invcountId,
                    OperationModule = OperationModule.COUNT,
                    Operation = Operation.Revoke,
                });
            }
            if (syncResults.Any(n => n.IS_OK == YesOrNo.No))
            {
                _operationLogProcessor.Log(new OperationInfo()
                {
                    BussnessId = _invcountId,
                    Status = OperationStatus.Failure,
                    OperationModule = OperationModule.COUNT,
                    Operation = Operation.Revoke,
                });
            }

            // Line changes are committed before the order status is recomputed, because
            // GetInvcountStatus queries the lines from the repository.
            _unitofWork.Commit();
            UpdateInvcountStatus();
            return syncResults;
        }

        private void UpdateInvcountStatus()
        {
            // The new order status is derived from the statuses now stored on its lines.
            var countStatus = GetInvcountStatus();
            // Every status-history row with a status above the new one has its execution end date
            // cleared, so stages after the revoked point no longer show as finished.
            var deleteStatus = _crud.GetByQuery<inv_count_status>(q =>
                q.ORDER_ID == this._invcountId && q.STATUS > countStatus).ToList();
            foreach (var status in deleteStatus)
            {
                // The start date is cleared as well only when the new status is a multiple of 10.
                // For example, a status of 25 keeps the start dates, while 20 clears them.
                if (countStatus % 10 == 0)
                {
                    status.EXECUTE_B_DATE = null;
                }

                status.EXECUTE_E_DATE = null;
                CommonMethod.AutoFillModelData(status, _unity, true, true);
            }

            _invcount.INVCOUNT_STATUS_SC = countStatus;
            CommonMethod.AutoFillModelData(_invcount, _unity, true, true);
            UpdateInvCount(_invcount);
            _unitofWork.Commit();
        }

        private int GetInvcountStatus()
        {
            // A blank detail type considers lines of every type. Otherwise only lines of that type
            // are read.
            var allTypes = string.IsNullOrWhiteSpace(_detailType);
            var status = _crud
                .GetByQuery<inv_count_detail>(n =>
                    n.INVCOUNT_ID == _invcountId && (allTypes || n.INVCOUNT_DETAIL_TYPE == _detailType))
                .Select(n => n.INVCOUNT_STATUS_SC).Distinct().ToList();

            // Default 10 only survives when the query returns no rows.
            int countStatus = 10;
            // One distinct line status becomes the order status. Several distinct statuses give
            // their maximum minus 5. For example, {20, 30} gives 25.
            if (status.Count == 1)
            {
                countStatus = status.First();
            }
            else if (status.Count > 1)
            {
                //已释放作业状态=10
                countStatus = status.Max(n => n) - 5;
            }

            // A result of 10 is replaced by the released status of the current pass, RCReleased
            // for recount and CReleased otherwise.
            if (countStatus == 10)
            {
                if (_detailType == InvCountType.REC)
                {
                    countStatus = InvCountStatus.RCReleased;
                }
                else
                {
                    countStatus = InvCountStatus.CReleased;
                }
            }

            return countStatus;
        }

        /// <summary>
        ///  等于“差异”及“复盘”都为是，允许确认
        /// </summary>
        /// <param name="invCountId"></param>
        /// <returns></returns>
        public bool CheckCanInvCountConfirm(String invCountId)
        {
            // Resets the parameters and caches to this order with first-count type before loading.
            // A missing order throws instead of returning false.
            SetParam(invCountId, new List<decimal>(), "FST");
            BuildInvCount();
            CheckInvcountExist();

            var list = _crud.GetByQuery<inv_count_detail>(p => p.INVCOUNT_ID == invCountId);

            // Returns true only when recount is enabled, some first-count line has a difference
            // and no recount line exists yet. All other cases return false.
            if (_invcount.IS_REC_COUNT == YesOrNo.Yes)
            {
                if (list.Any(p => p.IS_DIFF == YesOrNo.Yes && p.INVCOUNT_DETAIL_TYPE == InvCountType.FST))
                {
                    if (!list.Any(p => p.INVCOUNT_DETAIL_TYPE == InvCountType.REC))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public void SetInvCountParamOptions(InvCountParamOptions options)
        {
            // With null, nothing stored changes, so any earlier options and order id stay in
            // effect.
            if (options != null)
            {
                _options = options;
                _invcountId = options.InvCountId;
                _detailType = options.InvCountDetailType;
            }
            else
            {
                options = new InvCountParamOptions();
            }
        }

        public inv_count_rule InvCountRule
        {
            get
            {
                // The rule is loaded through the cached order's rule id, so BuildInvCount must
                // have run. The result is cached in _invCountRule, which Reset leaves untouched.
                if (_invCountRule == null)
                {
                    _invCountRule =
                        _crud.Get<inv_count_rule>(p => p.INVCOUNT_RULE_ID == _invcount.INVCOUNT_RULE_ID, false);
                }

                return _invCountRule;
            }
        }

        private void CheckInvCountRuleExist()
        {
            if (InvCountRule == null)
            {
                throw new BusinessException(C.R("InvCountServiceNew_00010").FormatStr(_invcount.INVCOUNT_RULE_ID));
            }
        }

        public InventoryDTO GetInvByScanInfo()
        {
            BuildInvCount();
            CheckInvcountExist();
            CheckInvCountRuleExist();
            // Rule fields flagged for first-count scanning become extra grouping keys, so scanned
            // stock is split by those fields as well.
            var goods2CountList = _crud.GetByQuery<inv_count_rule_detail>(p =>
                p.INVCOUNT_RULE_ID == _invcount.INVCOUNT_RULE_ID && p.IS_FST_COUNT_SCAN == YesOrNo.Yes);
            // Uses _options, so SetInvCountParamOptions must supply a location and scan info
            // first. When no stock matches, the method returns null.
            var invList = GetInvList();
            if (invList == null || !invList.Any())
            {
                return null;
            }

            // Location and owner are always grouping keys. For example, a rule field LOT makes the
            // keys LOC, OWNER_ID and LOT.
            List<String> groupByFields = new List<string>();
            groupByFields.Add("LOC");
            groupByFields.Add("OWNER_ID");
            if (goods2CountList != null && goods2CountList.Any())
            {
                var keyList = goods2CountList.Select(p => p.FIELD_ID).Distinct().ToList();
                groupByFields.AddRange(keyList);
            }

            // Descriptive fields are carried along with each group. Any field already used as a
            // grouping key is removed, so it appears only once.
            var otherFields = new List<string>()
            {
                "OWNER_ID",
                "SKU_OWNER_ID",
                "SKU_ID",
                "SKU_NAME",
                "LOC",
                "PACK_ID",
                "LOT",
                "KEY_LOT",
                "LPN_ID",
                "CASE_ID",
            }.Except(groupByFields).ToList();

            var sumFileds = new List<String>()
            {
                "INV_QTY"
            };
            // Only INV_QTY is summed within each group, and only the first group is returned.
            var group = new DynamicMultiGroup<vinv_lot_loc_lpn_case, InventoryDTO>(groupByFields, otherFields, sumFileds, null);
            return group.GroupTo(invList).FirstOrDefault();
        }

        private List<vinv_lot_loc_lpn_case> GetInvList()
        {
            // Each scanned attribute becomes a candidate lot-attribute condition. A scan with no
            // ScanInfo leaves every value null.
            var lotAttr = new lot_attribute()
            {
                SKU_ID = _options.ScanInfo?.skuid,
                EXTERNAL_LOT = _options.ScanInfo?.externallot,
                PRODUCE_DATE = _options.ScanInfo?.producedate,
                EXPIRE_DATE = _options.ScanInfo?.expiredate,
                LOT_ATTR01 = _options.ScanInfo?.lotattr01,
                LOT_ATTR02 = _options.ScanInfo?.lotattr02,
                LOT_ATTR03 = _options.ScanInfo?.lotattr03,
                LOT_ATTR04 = _options.ScanInfo?.lotattr04,
                LOT_ATTR05 = _options.ScanInfo?.lotattr05,
                LOT_ATTR06 = _options.ScanInfo?.lotattr06,
                LOT_ATTR07 = _options.ScanInfo?.lotattr07,
                LOT_ATTR08 = _options.ScanInfo?.lotattr08,
                LOT_ATTR09 = _options.ScanInfo?.lotattr09,
                LOT_ATTR10 = _options.ScanInfo?.lotattr10,
                LOT_ATTR11 = _options.ScanInfo?.lotattr11,
                LOT_ATTR12 = _options.ScanInfo?.lotattr12,
                LOT_ATTR13 = _options.ScanInfo?.lotattr13,
                LOT_ATTR14 = _options.ScanInfo?.lotattr14,
                LOT_ATTR15 = _options.ScanInfo?.lotattr15
            };

            var lambdaExpression1 = new DefaultLambdaExpression<lot_attribute>();
            lambdaExpression1.Build(lotAttr);

            // The owner is added only when a scanned attribute already produced a condition, so
            // the owner alone never triggers a lot lookup.
            if (lambdaExpression1.HasExpression() && !String.IsNullOrEmpty(_invcount.OWNER_ID))
            {
                lambdaExpression1.Append(n => n.OWNER_ID == _invcount.OWNER_ID);
            }

            var lambda1 = lambdaExpression1.GetExpression();
            List<String> lotList = null;
            // The lot lookup runs only when some condition exists. Its result is the list of lot
            // numbers matching the scanned attributes.
            if (lambda1 != null)
            {
                lotList = _crud.GetByQuery<lot_attribute>(lambda1).Select(n => n.LOT).ToList();
            }

            DefaultLambdaExpression<vinv_lot_loc_lpn_case> lambdaExpression = new DefaultLambdaExpression<vinv_lot_loc_lpn_case>();
            // When no lot matched, or none was asked for, stock is searched by the order's owner
            // and the scanned location, narrowed by SKU when one was scanned.
            if (lotList == null || !lotList.Any())
            {
                lambdaExpression =
                    new DefaultLambdaExpression<vinv_lot_loc_lpn_case>(n =>
                        n.OWNER_ID == _invcount.OWNER_ID && n.LOC == _options.Loc);
                if (!String.IsNullOrEmpty(_options.ScanInfo?.skuid))
                {
                    var skuId = _options.ScanInfo?.skuid;
                    lambdaExpression.Append(n => n.SKU_ID == skuId);
                }
            }
            else
            {
                // When lots matched, the search uses those lots and the location only, without any
                // owner or SKU condition.
                lambdaExpression =
                    new DefaultLambdaExpression<vinv_lot_loc_lpn_case>(n =>
                        lotList.Contains(n.LOT) && n.LOC == _options.Loc);
            }

            // LPN and case conditions are appended in either branch whenever they were scanned.
            if (!String.IsNullOrEmpty(_options.ScanInfo?.lpnId))
            {
                lambdaExpression.Append(n => n.LPN_ID == _options.ScanInfo.lpnId);
            }

            if (!String.IsNullOrEmpty(_options.ScanInfo?.caseid))
            {
                lambdaExpression.Append(n => n.CASE_ID == _options.ScanInfo.caseid);
            }

            // The second argument is false here, while detail searches in this class pass true.
            var invList = _crud.GetQueryableByQuery<vinv_lot_loc_lpn_case>(lambdaExpression.GetExpression(), false)
                .ToList();
            return invList;
        }

        #endregion
        public void Init(string invCountId)
        {
            // Uses null line ids and a null type. This fits the confirm path, which never calls
            // BuildInvCountDetail.
            SetParam(invCountId, null, null);
        }

        public void InvCountConfirm(string invCountId)
        {
            Init(invCountId);
            BuildInvCount();
            CheckInvcountExist();
            // Called with no statuses, this only rejects orders that are already confirmed or
            // closed.
            CheckOrderStatus();
            //计算盘点完成时明细行的盘点类型
            String detailType = CalcDetailType();
            //计算本盘点是否可以完成
            bool invCountCompleted = CalcInvCountCompleted();

            //====为了替换老的盘点完成方法，如下发起盘点完成处理=====
            var msg = string.Empty;
            // When the order cannot be completed yet, the method returns without changing anything
            // or raising an error.
            if (invCountCompleted) //跟老代码一样，只有完成时才会处理相应的业务逻辑
            {
                // ConfirmInvCount returns an error text, and any non-empty text is turned into a
                // BusinessException.
                var result = _invInfoService.ConfirmInvCount(invCountId, ref msg, detailType);
                //存在错误
                if (!String.IsNullOrEmpty(result))
                {
                    throw new BusinessException(result);
                }
            }
        }

        public bool CalcInvCountCompleted()
        {
            var invCountCompleted = false;
            // With recount enabled, a recounted order can always complete, and a counted order
            // completes only if its first-count lines have a difference. Without recount, only a
            // counted order can complete.
            if (this._invcount.IS_REC_COUNT == YesOrNo.Yes)
            {
                if (this._invcount.INVCOUNT_STATUS_SC == InvCountStatus.Recounted)
                {
                    //已复盘
                    invCountCompleted = true;
                }
                else if (this._invcount.INVCOUNT_STATUS_SC == InvCountStatus.Counted)
                {
                    //仅当有差异时才可完成
                    invCountCompleted = this._invInfoService.HasIntCountDifference(this._invcountId, InvCountType.FST);
                }
            }
            else
            {
                invCountCompleted = (this._invcount.INVCOUNT_STATUS_SC == InvCountStatus.Counted);
            }

            return invCountCompleted;
        }

        public String CalcDetailType()
        {
            // REC is returned only for a recount-enabled order that is already recounted. Every
            // other case, including other statuses, gives FST.
            var detailType = InvCountType.FST;
            if (this._invcount.IS_REC_COUNT == YesOrNo.Yes)
            {
                if (this._invcount.INVCOUNT_STATUS_SC == InvCountStatus.Recounted)
                {
                    detailType = InvCountType.REC;
                }
                else if (this._invcount.INVCOUNT_STATUS_SC == InvCountStatus.Counted)
                {
                    detailType = InvCountType.FST;
                }
            }
            else
            {
                detailType = InvCountType.FST;
            }

            return detailType;
        }

        private void CheckOrderStatus(params int[] status)
        {
            // Confirmed and closed orders are rejected before the allowed-status list is checked,
            // so they are never accepted.
            if (this._invcount.INVCOUNT_STATUS_SC.IsIn(InvCountStatus.Confirmed, InvCountStatus.Closed))
            {
                throw new BusinessException(C.R("InvCountServiceNew_00012").FormatStr(_invcount.INVCOUNT_ID));
            }

            // An empty list accepts any other status. A non-empty list must contain the order's
            // current status.
            if (status.Length>0 &&
                !status.Contains(_invcount.INVCOUNT_STATUS_SC))
            {
                // The error message lists the display names of the allowed statuses, joined with
                // commas.
                var sysc = new SysCodeSetting(SysCodeSetting.INV_COUNT_STATUS, null);
                throw new BusinessException(string.Format(C.R("VAS_000013"), string.Join(",",
                    status.Select(n => sysc.GetDetailName(n.ToString())))));
            }
        }

        /// <summary>
        /// 根据任务查询盘点信息
        /// </summary>
        /// <param name="taskIds"></param>
        /// <param name="filter"></param>
        /// <param name="detailFilter"></param>
        /// <returns></returns>
        public List<InvCountQueryDTOEX> GetInvCountInfoByTasks(List<String> taskIds,
            Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel filter,
            Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel detailFilter)
        {
            // Status codes computed below are turned into display names through this code setting.
            var sysc = new SysCodeSetting(SysCodeSetting.INV_COUNT_STATUS, _unity);
            // Lines for all tasks are loaded in one query and narrowed by the optional line filter
            // before grouping.
            var detailAll = _crud.GetQueryableByQuery<v_inv_count_detail>(n => taskIds.Contains(n.INVCOUNT_TASK_ID), true);
            if (detailFilter != null)
            {
                detailAll = detailAll.Where(detailFilter, "");
            }

            var detailAllList = detailAll.ToList();
            // Lines are grouped by task. Orders are then loaded only for the lines that passed the
            // filter, narrowed by the optional order filter.
            var invCountDetailMap = detailAllList.GroupBy(n => n.INVCOUNT_TASK_ID).ToDictionary(n => n.Key, n => n.ToArray());
            var invCountIds = detailAllList.Select(n => n.INVCOUNT_ID).Distinct().ToList();

            var invCountAll = _crud.GetQueryableByQuery<inv_count>(n => invCountIds.Contains(n.INVCOUNT_ID), true);
            if (filter != null)
            {
                invCountAll = invCountAll.Where(filter, "");
            }

            var invCountList = invCountAll.ToList();
            var invCountExList = new List<InvCountQueryDTOEX>();
            // Results follow the order of taskIds. A task with no remaining line, or whose order
            // was filtered out, adds no entry, and a repeated task id adds a repeated entry.
            foreach (var taskId in taskIds)
            {
                v_inv_count_detail[] invCountDetailAry = null;
                v_inv_count_detail invCountDetail;
                // The first line of a task decides which order it belongs to, and it supplies the
                // line fields of the result.
                if (invCountDetailMap.TryGetValue(taskId, out invCountDetailAry))
                {
                    invCountDetail = invCountDetailAry.First();
                    var invCount = invCountList.FirstOrDefault(n => n.INVCOUNT_ID == invCountDetail.INVCOUNT_ID);
                    if (invCount != null)
                    {
                        //状态
                        var statusAry = invCountDetailAry.Select(n => n.INVCOUNT_STATUS_SC).Distinct().ToList();
                        // A task always has at least one line. One distinct status is used as it
                        // is, and several distinct statuses give their maximum minus 5, as in
                        // GetInvcountStatus.
                        int countStatus = 10;
                        if (statusAry.Count == 1)
                        {
                            countStatus = statusAry.First();
                        }
                        else
                        {
                            //已释放作业状态=10
                            countStatus = statusAry.Max(n => n) - 5;
                        }

                        // The line is applied first and the order second. Status, its name,
                        // FROM_SKU_ID and FROM_LOC are then set explicitly.
                        var invCountEx = new InvCountQueryDTOEX();
                        invCountEx.Extend(invCountDetail);
                        invCountEx.Extend(invCount);
                        invCountEx.INVCOUNT_STATUS_SC = countStatus;
                        invCountEx.INVCOUNT_STATUS_DESCR = sysc.GetDetailName(countStatus.ToString());
                        invCountEx.FROM_SKU_ID = invCountDetail.SKU_ID;
                        invCountEx.FROM_LOC = invCountDetail.LOC;
                        invCountExList.Add(invCountEx);
                    }
                }
            }

            return invCountExList;
        }
    }
}
