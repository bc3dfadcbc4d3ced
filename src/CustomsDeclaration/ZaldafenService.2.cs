/*
 * Finds goods receipts that are waiting for quality inspection or are being inspected, and gives
 * per-SKU inspection details for one receipt. SearchQcOrder narrows received receipts to those
 * whose QC process step is still open, then labels each one by whether an inspection has started.
 * ReceiptQcInfo combines receipt lines, open QC lines, vendor and SKU rules, and active reason
 * codes into one row per SKU. Sort and condition settings are stored on the instance by the
 * setters, and SearchQcOrder reads the sort field, so SetSortField must be called before the
 * search to take effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

using SCM.Contract.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.DTO;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Model.Models.ViewModels;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 报关服务接口
    /// </summary>
    public class ZaldafenService : IZaldafenService, IAppService
    {
        /// <summary>
        /// Work context used to resolve other services, such as the owner and SKU rule cache.
        /// </summary>
        private IWmsWorkContext _unity = null;

        /// <summary>
        /// 服务层操作类
        /// </summary>
        private CrudRepositoryBase _repo = null;

        /// <summary>
        /// 查询条件
        /// </summary>
        private QueryModel conditions = null;

        /// <summary>
        /// 动态查询字段
        /// </summary>
        private string _sortField = null;

        #region 扫描枪的操作
        /// <summary>
        /// SKU_ID
        /// </summary>
        private string skuId = null;

        #endregion

        /// <summary>
        /// 搜索质检单（包含待检、质检中）
        /// </summary>
        public List<object> SearchQcOrder(string externalReceiptId, string vendorId, string skuId)
        {
            List<object> ReturnList = new List<object>();
            var baseInfoService = _unity.Resolve < BaseInfoService>();

            // Only receipts that are partly or fully received can be inspected, so other statuses
            // are filtered out at the start.
            List<int> receiveStatusList = new List<int>() { ReceiptStatus.PartReceived, ReceiptStatus.Received };
            SearchParameters searchParameters = new SearchParameters();
            // A page size of 9999 returns every matching receipt, up to 9999 rows, in a single
            // page.
            searchParameters.PageInfo.PageSize = 9999;
            // Uses the sort set through SetSortField, or newest first when none has been set.
            searchParameters.PageInfo.SortField = string.IsNullOrEmpty(this._sortField) ? "CREATED_DATE DESC" : this._sortField;
            //只取这几个状态了。不要已经质检完毕的了。
            searchParameters.QueryModel.Items.Add(new ConditionItem("RECEIPT_STATUS_SC", QueryMethod.In, receiveStatusList.ToArray()));
            //被质检的单据
            if (!string.IsNullOrEmpty(externalReceiptId))
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem("EXTERNAL_RECEIPT_ID", QueryMethod.EqualTo, externalReceiptId));
            }
            if (!string.IsNullOrEmpty(vendorId))
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem("VENDOR_ID", QueryMethod.EqualTo, vendorId));
            }

            if (!string.IsNullOrEmpty(skuId))
            {
                // A SKU filter becomes a receipt filter: the receipts that still have unfinished
                // QC lines for that SKU.
                var receiptQcViewones = _repo.GetQueryableByQuery<qc_detail>(n => n.SKU_ID == skuId && n.QC_STATUS_SC < QcStatus.Complete, false).Select(n => n.RECEIPT_ID).Distinct().ToArray();
                searchParameters.QueryModel.Items.Add(new ConditionItem("RECEIPT_ID", QueryMethod.In, receiptQcViewones));
            }
            var receiptViewones = _repo.GetByPage<v_receipt_list>(searchParameters, "", false).ToList();
            // Throws BusinessException when nothing matches, instead of returning an empty list.
            if (receiptViewones == null || !receiptViewones.Any())
            {
                throw new BusinessException("未获取到入库订单信息");
            }



            List<string> receiptIds = receiptViewones.Select(s => s.RECEIPT_ID).ToList();

            var res = new List<int>();
            //在流程进行中的立场
            res.Add(ReceiptStep.Qc);
            // Keeps only receipts whose QC process step is still below Complete, so receipts that
            // have finished QC are dropped even if their status still matches.
            var anyStepProcesses = _repo.GetQueryableByQuery<receipt_process_list>(a => receiptIds.Contains(a.RECEIPT_ID) && ReceiptStep.Qc == a.EXECUTE_RPSTEP_SC && a.PROCESS_STATUS < ProcessStatus.Complete, false).ToList();
            // receiptIds is replaced with the narrowed set, so the QC lookup below only covers
            // receipts still in the QC step.
            receiptIds = anyStepProcesses.Select(s => s.RECEIPT_ID).ToList();

            // For example, if receipts A, B and C were found and only B has an open QC step, only
            // B is left here, and the check below throws if none are left.
            receiptViewones = receiptViewones.Where(n => receiptIds.Contains(n.RECEIPT_ID)).ToList();
            if (receiptViewones == null || !receiptViewones.Any())
            {
                throw new BusinessException("未获取到入库订单信息");
            }

            //获取质检单信息。

            var qcs = _repo.GetQueryableByQuery<qc>(n => receiptIds.Contains(n.RECEIPT_ID) && n.QC_STATUS_SC > QcStatus.New, false);

            string qcStatusStr = string.Empty;
            foreach (var item in receiptViewones)
            {
                // A receipt with any QC record past New is labelled "质检中" (in inspection);
                // otherwise it is "待检" (waiting for inspection).
                if (qcs.FirstOrDefault(n => n.RECEIPT_ID == item.RECEIPT_ID) != null)
                {
                    qcStatusStr = "质检中";
                }
                else
                {
                    qcStatusStr = "待检";
                }

                ReturnList.Add(new
                {
                    RECEIPT_ID = item.RECEIPT_ID,
                    EXTERNAL_RECEIPT_ID = item.EXTERNAL_RECEIPT_ID,
                    VENDOR_ID = item.VENDOR_ID,
                    VENDOR_NAME = item.VENDOR_NAME,
                    SKU_COUNT = item.SKU_COUNT,
                    OWNER_ID = item.OWNER_ID,
                    TOTAL_EXPECTED_QTY = item.TOTAL_EXPECTED_QTY,
                    R_UDF13 = item.R_UDF13,
                    CREATED_DATE = item.CREATED_DATE,
                    QC_STATUS=qcStatusStr
                });
            }
            return ReturnList;

        }

        /// <summary>
        /// 质检详情查询
        /// </summary>
        public List<object> ReceiptQcInfo(string receiptId, string skuId)
        {
            List<object> resultList = new List<object>();

            // Returns null, not an empty list, when the receipt does not exist.
            var receiptInfo = _repo.GetByID<receipt>(receiptId);
            if (receiptInfo == null)
                return null;

            // Receipt lines must be partly or fully received, and QC lines must not yet be
            // Complete.
            var processStatus = new List<int>() { ReceiptStatus.PartReceived, ReceiptStatus.Received };
            var checkReceiptDetailSearchExp = new DefaultLambdaExpression<receipt_detail>(n => n.RECEIPT_ID == receiptId && processStatus.Contains(n.RECEIPT_STATUS_SC));
            var checkQcDetailSearchExp = new DefaultLambdaExpression<qc_detail>(n => n.RECEIPT_ID == receiptId && n.QC_STATUS_SC < QcStatus.Complete);
            //查询条件
            if (!string.IsNullOrEmpty(skuId))
            {
                // The optional SKU filter is added to both queries so that receipt lines and QC
                // lines stay matched.
                checkReceiptDetailSearchExp.Append("SKU_ID", skuId);
                checkQcDetailSearchExp.Append("SKU_ID", skuId);
            }
            var receiptDetail = _repo.GetByQuery(checkReceiptDetailSearchExp.GetExpression(), true, false);
            // Returns null when no received lines match. Received lines that have no open QC lines
            // give an empty list instead.
            if (!receiptDetail.Any())
            {
                return null;
            }
            var qcDetail = _repo.GetByQuery(checkQcDetailSearchExp.GetExpression(), true, false);

            // Stays empty when the receipt has no vendor, and becomes null when the vendor record
            // is missing. Both cases fall through to the SKU rule.
            string isSkipQc = "";
            if (!string.IsNullOrEmpty(receiptInfo.VENDOR_ID))
            {
                var vendorInfo = _repo.GetByID<vendor>(receiptInfo.VENDOR_ID);
                isSkipQc = vendorInfo?.IS_SKIP_QC;
            }
            // The active concession and damage reason descriptions are loaded once and attached to
            // every SKU row.
            var concessionReasonList = _repo.GetByQuery<sys_code_detail>(d => d.SYS_CODE_TYPE == "ConcessionReason" && d.IS_ACTIVE == "Y", true, false).Select(a => a.SYS_CODE_DESCR_CH).ToList();
            var damageReasonList = _repo.GetByQuery<sys_code_detail>(d => d.SYS_CODE_TYPE == "DamageReason" && d.IS_ACTIVE == "Y", true, false).Select(a => a.SYS_CODE_DESCR_CH).ToList();


            var ownerId = receiptInfo.SKU_OWNER_ID;
            var cacheOwner = _unity.Resolve<CacheOwnerInfo>();
            // The owner and the SKU rules for every SKU on the receipt are loaded into the cache
            // before the loop, because GetSkuRule reads from that cache.
            cacheOwner.AddOwners(new string[] { ownerId }, false);
            cacheOwner.AddSkuRules(ownerId, receiptDetail.Select(n => n.SKU_ID).ToArray());


            foreach (var skIdGroup in receiptDetail.GroupBy(n => n.SKU_ID))
            {
                var skId = skIdGroup.Key;
                var skuIsQc = string.Empty;
                //如果供应商配置质检，则一定需要质检
                if (!string.IsNullOrEmpty(isSkipQc))
                {
                    // When the vendor flag is YesOrNo.Yes, IsQc is YesOrNo.Yes for every SKU,
                    // whatever the SKU rules say.
                    if (isSkipQc == YesOrNo.Yes)
                    {
                        skuIsQc = isSkipQc;
                    }
                    else
                    {
                        var skuRule = cacheOwner.GetSkuRule(ownerId, skId);
                        // IsQc is the inverse of the rule's IS_QC flag. For example, a vendor flag
                        // of No with a rule IS_QC of Yes gives IsQc No, and a missing rule gives
                        // Yes.
                        skuIsQc = skuRule?.IS_QC == YesOrNo.Yes ? YesOrNo.No : YesOrNo.Yes;
                    }
                }
                else
                {
                    // Same inversion as above, used when the vendor gives no flag.
                    var skuRule = cacheOwner.GetSkuRule(ownerId, skId);
                    skuIsQc = skuRule?.IS_QC == YesOrNo.Yes ? YesOrNo.No : YesOrNo.Yes;
                }

                // Receipt quantities are summed over all receipt lines of this SKU, and QC
                // quantities over its open QC lines.
                var skuInfo = qcDetail.Where(n => n.SKU_ID == skId).ToList();
                // A SKU with no open QC lines produces no row.
                if (skuInfo.Any())
                {
                    // Lists the distinct LPNs across the SKU's open QC lines, and their count is
                    // returned next to them.
                    List<string> qcLpnCodes = skuInfo.Select(n => n.LPN_ID).Distinct().ToList();

                    resultList.Add(new
                    {
                        receiptId = receiptId,
                        qcId = skuInfo.First().QC_ID,
                        skuId = skIdGroup.First().SKU_ID,
                        skuName = skIdGroup.First().SKU_NAME,
                        CheckQty = skuInfo.Sum(x => x.QC_QTY),
                        ExpectedQty = skIdGroup.Sum(x => x.EXPECTED_QTY),
                        ReceiveQty = skIdGroup.Sum(x => x.RECEIVED_QTY),
                        GoodsQty = skuInfo.Sum(x => x.QCD_QTY),
                        SkipQcQty = skuInfo.Sum(x => x.QC_SKIP_QTY),
                        SkipDetailQty = skuInfo.Sum(x => x.QCD_SKIP_QTY),
                        ConcessionReason = concessionReasonList,
                        DamageReasonList = damageReasonList,
                        IsQc = skuIsQc,
                        LpnCodes = qcLpnCodes,
                        LpnCount = qcLpnCodes.Count
                    });
                }
            }

            return resultList;
        }

        /// <summary>
        /// 检查是否存在
        /// </summary>
        /// <param name="searchParameters">检索条件</param>
        /// <returns></returns>
        public bool CheckHasTaskAssignRule(SearchParameters searchParameters)
        {
            // Overwrites the caller's paging with a 50000-row page and no sort, which changes the
            // SearchParameters object that was passed in.
            searchParameters.PageInfo = new Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo()
            {
                PageSize = 50000,
                SortField = string.Empty
            };
            // Returns true when at least one task_assign_rule_detail row matches the caller's
            // conditions.
            return _repo.GetByPage<task_assign_rule_detail>(searchParameters, "", false).ToList().Count > 0;
        }
        /// <summary>
        /// 设置查询条件
        /// </summary>
        /// <param name="search"></param>
        public void SetCondition(QueryModel search)
        {
            // Replaces any query model stored earlier.
            this.conditions = search;
        }
        /// <summary>
        /// 设置动态排序字段
        /// </summary>
        /// <param name="sortField"></param>
        public void SetSortField(string sortField)
        {
            // SearchQcOrder reads this field, and a null or empty value there falls back to
            // CREATED_DATE DESC.
            this._sortField = sortField;
        }
    }
}
