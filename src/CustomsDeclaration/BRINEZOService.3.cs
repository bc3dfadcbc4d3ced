using Dapper;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.Common.RedisLock;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.CodeGenerator;
using System;
using System.Collections.Generic;
using System.Linq;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BRINEZOService : AppServiceBase
    {
        /// <summary>
        /// 批量查询质检明细(带出货品名称和包装单位)
        /// </summary>
        /// <param name="inspectId"></param>
        /// <param name="qcType"></param>
        /// <returns></returns>
        public List<QcDetailQueryDTO> SearchQcDetail(string inspectId, string qcType)
        {
            var result = new List<QcDetailQueryDTO>();
            var listQcDetail = GetQcDetail(inspectId, qcType);
            listQcDetail.ForEach(c =>
            {
                // An empty QCD_UDF10 becomes "0" so the grouped Convert.ToDecimal sum does not
                // fail on it; any other non-numeric text still throws there.
                c.QCD_UDF10 = string.IsNullOrEmpty(c.QCD_UDF10) ? "0" : c.QCD_UDF10;
            });
            // Type "1" is appearance inspection and groups on the appearance result (QCD_UDF2);
            // any other type groups on the lab result (QCD_UDF6). Because the result is a key,
            // checked and unchecked lines of one item and lot come back as separate rows.
            if (qcType == "1")
            {
                result = listQcDetail.GroupBy(c => new { c.SKU_ID,c.SKU_NAME,c.OWNER_ID,c.EXTERNAL_LOT,c.QC_STATUS_SC,c.QCD_UDF2 }).Select(c => 
                new QcDetailQueryDTO 
                { SKU_ID = c.Key.SKU_ID,
                    SKU_NAME = c.Key.SKU_NAME,
                    OWNER_ID = c.Key.OWNER_ID,
                    EXTERNAL_LOT = c.Key.EXTERNAL_LOT,                   
                    QCD_UDF10 = c.Sum(x => Convert.ToDecimal(x.QCD_UDF10)).ToString(),
                    QCD_QTY = c.Sum(x => x.QCD_QTY),
                    QC_STATUS_SC = string.IsNullOrEmpty(c.Key.QCD_UDF2)?"未质检":"已质检"
                }).ToList();
            }
            else
            {
                result = listQcDetail.GroupBy(c => new { c.SKU_ID, c.SKU_NAME, c.OWNER_ID, c.EXTERNAL_LOT, c.QC_STATUS_SC, c.QCD_UDF6 }).Select(c =>
                new QcDetailQueryDTO
                {
                    SKU_ID = c.Key.SKU_ID,
                    SKU_NAME = c.Key.SKU_NAME,
                    OWNER_ID = c.Key.OWNER_ID,
                    EXTERNAL_LOT = c.Key.EXTERNAL_LOT,
                    QCD_UDF10 = c.Sum(x => Convert.ToDecimal(x.QCD_UDF10)).ToString(),
                    QCD_QTY = c.Sum(x => x.QCD_QTY),
                    QC_STATUS_SC = string.IsNullOrEmpty(c.Key.QCD_UDF6) ? "未质检" : "已质检"
                }).ToList();
            }
            if(result.Count>0)
            {
                var skuIds = result.Select(c => c.SKU_ID).Distinct().ToList();
                var ownerIds = result.Select(c => c.OWNER_ID).Distinct().ToList();
                // The lookup filters SKU and owner separately, so it can return pairs not in the
                // result; the match below pairs them again. The packing unit comes from SKU_NAME2
                // and stays null when no matching SKU exists.
                var skus = repo.GetByQuery<sku>(c => skuIds.Contains(c.SKU_ID) && ownerIds.Contains(c.OWNER_ID));
                result.ForEach(c => {
                    c.UOM_ID = skus.FirstOrDefault(x => x.SKU_ID == c.SKU_ID && x.OWNER_ID == c.OWNER_ID)?.SKU_NAME2;
                });
            }
            return result;
        }

        /// <summary>
        /// 质检结果操作
        /// </summary>
        /// <param name="inspectId"></param>
        public void BatchQcByInspect(string inspectId, List<QcDetailQueryDTO> qcDetail,string qcResult,string qcType,string qcRemark,bool isConcession=false,string concessionReason="")
        {
            //外观质检
            var isQcApper = qcType == "1";
            // Both checks need every line of the inspection, so all lines are read here and the
            // requested SKUs and lots are applied afterwards.
            var allQcDetail = GetQcDetail(inspectId, "");
            if(!isQcApper)
            {
                // A lab result is refused while any line has a remark but no appearance result
                // (QCD_UDF2); lines without a remark do not block the lab step.
                if (allQcDetail.Any(c => string.IsNullOrEmpty(c.QCD_UDF2) && !string.IsNullOrEmpty(c.QCD_REMARK)))
                {
                    throw new BusinessException("请先完成外观质检");
                }
            }
            var skuIds = qcDetail.Select(c => c.SKU_ID).Distinct().ToList();
            var exLots = qcDetail.Select(c => c.EXTERNAL_LOT).Distinct().ToList();
            // Matches each line against the requested SKU and external lot pairs, so a line
            // combining one requested SKU with another requested lot is not selected.
            var qcDetailList = allQcDetail.Where(c => exLots.Contains(c.EXTERNAL_LOT) && skuIds.Contains(c.SKU_ID) && qcDetail.Any(q => q.SKU_ID == c.SKU_ID && q.EXTERNAL_LOT == c.EXTERNAL_LOT));
            List<qc_detail> updateQcDetail = new List<qc_detail>();
            if (isQcApper)
            {
                // Lines that already carry a result are skipped, so repeating the request does not
                // overwrite an earlier result. If nothing is left, the request fails.
                updateQcDetail = qcDetailList.Where(c => string.IsNullOrEmpty(c.QCD_UDF2)).ToList();
                if(updateQcDetail.Count==0)
                {
                    throw new BusinessException("没有查到匹配送货送检单号[" + inspectId + "]对应未外观检的质检明细");
                }
            }
            else
            {
                updateQcDetail = qcDetailList.Where(c => string.IsNullOrEmpty(c.QCD_UDF6)).ToList();
                if(updateQcDetail.Count==0)
                {
                    throw new BusinessException("没有查到匹配送货送检单号[" + inspectId + "]对应未实验室检的质检明细");
                }
            }
            var execMessage = string.Empty;
            var qcIds = updateQcDetail.Select(c => c.QC_ID).Distinct().ToList();
            var updateQc = repo.GetByIDs<qc>(x => x.QC_ID, qcIds);
            //外观质检
            if (isQcApper)
            {
                updateQcDetail.ForEach(item =>
                {
                    item.QCD_UDF2 = qcResult;
                    // A zero QC_QTY is taken as not yet counted and falls back to the expected
                    // quantity. For example, QC_QTY 0 with EXPECTED_QTY 120 becomes 120, while
                    // QC_QTY 80 stays 80.
                    item.QC_QTY = item.QC_QTY == 0 ? item.EXPECTED_QTY : item.QC_QTY;
                    item.QCD_QTY = 0;
                    item.QC_SKIP_QTY = 0;
                    item.QCD_SKIP_QTY = 0;
                });
                execMessage = CreateQcResultAndConfirm(updateQc, updateQcDetail, qcType, qcResult, qcRemark, isConcession,concessionReason);
            }
            else
            {
                updateQcDetail.ForEach(c =>
                {
                    c.QCD_UDF6 = qcResult;
                });
                execMessage = CreateMoveAndConfirm(updateQc, updateQcDetail, qcType, qcResult);
            }
            // A non-empty message from the confirm or move step is raised as a business error, so
            // the caller sees it as a failure.
            if(!string.IsNullOrEmpty(execMessage))
            {
                throw new BusinessException(execMessage);
            }
        }

#if CANNOT_COMPILE // never called; CreateMoveAndConfirmNew and ajcw are written nowhere in the tree
        /// <summary>
        /// 质检结果操作
        /// </summary>
        /// <param name="inspectId"></param>
        public void BatchQcByInspectNew(string inspectId, List<QcDetailQueryDTO> qcDetail, string qcResult, string qcType, string qcRemark, bool isConcession = false, string concessionReason = "")
        {
            //外观质检
            var isQcApper = qcType == "1";
            // Unlike BatchQcByInspect, this passes a third argument to GetQcDetail; both read
            // every line of the inspection with an empty qcType, so the appearance and lab paths
            // filter the same set.
            var allQcDetail = GetQcDetail(inspectId, "",true);
            if (!isQcApper)
            {
                if (allQcDetail.Any(c => string.IsNullOrEmpty(c.QCD_UDF2) && !string.IsNullOrEmpty(c.QCD_REMARK)))
                {
                    throw new BusinessException("请先完成外观质检");
                }
            }
            var skuIds = qcDetail.Select(c => c.SKU_ID).Distinct().ToList();
            var exLots = qcDetail.Select(c => c.EXTERNAL_LOT).Distinct().ToList();
            var qcDetailList = allQcDetail.Where(c => exLots.Contains(c.EXTERNAL_LOT) && skuIds.Contains(c.SKU_ID) && qcDetail.Any(q => q.SKU_ID == c.SKU_ID && q.EXTERNAL_LOT == c.EXTERNAL_LOT));
            List<qc_detail> updateQcDetail = new List<qc_detail>();
            if (isQcApper)
            {
                updateQcDetail = qcDetailList.Where(c => string.IsNullOrEmpty(c.QCD_UDF2)).ToList();
                if (updateQcDetail.Count == 0)
                {
                    throw new BusinessException("没有查到匹配送货送检单号[" + inspectId + "]对应未外观检的质检明细");
                }
            }
            else
            {
                updateQcDetail = qcDetailList.Where(c => string.IsNullOrEmpty(c.QCD_UDF6)).ToList();
                if (updateQcDetail.Count == 0)
                {
                    throw new BusinessException("没有查到匹配送货送检单号[" + inspectId + "]对应未实验室检的质检明细");
                }
            }
            // Blocks intermediate commits so the status filter, field updates and the confirm or
            // move step are saved together by the Commit at the end; an exception before it leaves
            // nothing saved.
            ajcw.ProhibitCommit();
            //外观质检
            if (isQcApper)
            {
                List<int> nowStatus = new List<int>();
                nowStatus.Add(QcStatus.New);
                nowStatus.Add(QcStatus.Processing);
                // Only lines still New or Processing take an appearance result. If none remain,
                // the method returns without error, so a repeated call is logged rather than
                // rejected.
                updateQcDetail = updateQcDetail.Where(w => nowStatus.Contains(w.QC_STATUS_SC)).ToList();
                if(!updateQcDetail.Any())
                {
                    LogEx.LogInfo("本次质检信息状态不满足，直接返回");
                    return;
                }
                updateQcDetail.ForEach(item =>
                {
                    item.QCD_UDF2 = qcResult;
                    item.QC_QTY = item.QC_QTY == 0 ? item.EXPECTED_QTY : item.QC_QTY;
                    item.QCD_QTY = 0;
                    item.QC_SKIP_QTY = 0;
                    item.QCD_SKIP_QTY = 0;
                });
                CreateQcResultAndConfirmNew(updateQcDetail, qcType, qcResult, qcRemark, isConcession, concessionReason);
            }
            else
            {
                updateQcDetail.ForEach(c =>
                {
                    c.QCD_UDF6 = qcResult;
                });
                CreateMoveAndConfirmNew(updateQcDetail, qcType, qcResult);
            }
            this.Commit();
        }
#endif

    }
}
