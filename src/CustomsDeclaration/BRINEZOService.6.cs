using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebApp.CustomAttributes;
using SCM.Contract.Message;
using SCM.Contract.Message.WebSocket;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.CustomsDeclaration.GD;
using SCM.WMS7.DTO.CustomsDeclaration.BRINEZO;
using SCM.WMS7.DTO.ResponceResult;
using SCM.WMS7.DTO.ViewDTO;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.BusinessService;
using SCM.WMS7.Service.Common.ExceptionEx;
using SCM.WMS7.Service.Common.Serivce;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.WebWork.Model;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.Lib;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common.RemoteServices;
using SCM.WMS7.DTO.RemoteServices;
using SCM.WMS7.DTO.ReportModel;
using Quantum.RuleRoute;
using SCM.WMS7.DTO.Enum;
using Newtonsoft.Json;
using SCM.WMS7.DTO.ResponceResult.ByRule;
using SCM.WMS7.DTO.Middle.HeTao;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BRINEZOService : AppServiceBase
    {
        #region 报检JY、YE专用
        /// <summary>
        /// Overwrites the result of each stored item result whose option id appears in objList;
        /// options missing from objList are left unchanged, and new options are never inserted.
        /// </summary>
        public void SaveQcItemDetail(string inspectId, string qcType, List<QcItemResult> objList, string skuId, string extLot)
        {
            var qcDetail = GetQcDetail(inspectId, "", false);
            // Throws when no inspection line for this SKU and external lot exists, so nothing is
            // saved.
            qcDetail = qcDetail.Where(c => c.SKU_ID == skuId && c.EXTERNAL_LOT == extLot).ToList();

            if (qcDetail.Count == 0)
            {
                throw new BusinessException($"没有查到匹配送货送检单号[{inspectId}]的对应入库单的质检明细");
            }

            var qcIds = qcDetail.Select(c => c.QC_ID).ToList();
            var lineIds = qcDetail.Select(c => c.LINE_ID).ToList();
            var itemResult = repo.GetByQuery<tt_brinezo_qc_item_result>(c => c.IQC == qcType && qcIds.Contains(c.QC_ID) && lineIds.Contains(c.LINE_ID), true, false);


            var user = Utility.GetLoginUser();
            try
            {
                foreach (var item in qcDetail)
                {
                    // If objList holds the same option id twice, only the first entry is used.
                    foreach (var _item in itemResult.Where(c => c.QC_ID == item.QC_ID && c.LINE_ID == item.LINE_ID).ToList())
                    {
                        var singleRes = objList.FirstOrDefault(c => c.QC_OPTION_ID == _item.QC_OPTION_ID);
                        if (singleRes != null)
                        {
                            _item.QC_OPTION_ID = singleRes.QC_OPTION_ID;
                            _item.SKU_QC_ITEM_ID_RESULT = singleRes.SKU_QC_ITEM_ID_RESULT;
                            _item.UPDATE_BY = user.UserID;
                            _item.UPDATE_DATE = DateTime.Now;
                        }
                    }
                }

                unitOfWork.Commit(true);
            }
            catch (Exception ex)
            {
                // The pending changes are dropped before the error is logged and rethrown as a
                // BusinessException carrying only the message.
                unitOfWork.Reset();
                LogEx.LogError(ex);
                throw new BusinessException(ex.Message);
            }
        }

        public string SaveQcItemSimpleDetail(string inspectId, string qcType, string optionId, string simpleRes, QcDetailEditDTO detailDto, string optionLineId = "")
        {
            var qcDetail = GetQcDetail(inspectId, "", false);
            qcDetail = qcDetail.Where(c => c.SKU_ID == detailDto.SKU_ID && c.EXTERNAL_LOT == detailDto.EXTERNAL_LOT).ToList();

            return CommonSaveQcItemSimpleResult(qcDetail, optionId, qcType, simpleRes, detailDto.QCD_UDF1, optionLineId);
        }

        /// <summary>
        /// Deletes and reinserts the simple results of each matching item result, so a repeated
        /// call replaces rather than appends. Returns the SKU_QC_ITEM_ID_RESULT of the last item
        /// result processed, or "" when none matched.
        /// </summary>
        private string CommonSaveQcItemSimpleResult(List<qc_detail> qcDetail, string optionId, string qcType, string simpleRes, string dirUdf1 = "", string optionLineId="")
        {
            string idRes = "";
            var qcIds = qcDetail.Select(c => c.QC_ID).ToList();
            var lineIds = qcDetail.Select(c => c.LINE_ID).ToList();
            var itemResult = repo.GetByQuery<tt_brinezo_qc_item_result>(c => c.IQC == qcType && c.QC_OPTION_ID == optionId && qcIds.Contains(c.QC_ID) && lineIds.Contains(c.LINE_ID), true, false);

            // A blank optionLineId keeps every item result for the option; otherwise only rows
            // whose QIR_UDF5 equals it are rewritten.
            if (!string.IsNullOrEmpty(optionLineId))
            {
                itemResult = itemResult.Where(c => c.QIR_UDF5 == optionLineId).ToList();
            }

            var simpleList = new List<tt_brinezo_qc_simple_result>();
            var user = Utility.GetLoginUser();
            // Empty segments are dropped, so "A,,B," yields two simple rows per item result; an
            // empty simpleRes inserts none but still clears the old rows.
            var simpleResList = simpleRes.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            try
            {
                foreach (var _item in itemResult)
                {
                    // Old simple rows must go before the new ones are inserted; both stay in one
                    // commit, so a failure in the batch insert rolls back the delete too.
                    repo.BatchDelete<tt_brinezo_qc_simple_result>(c => c.QC_ITEM_RESULT_ID == _item.ID);
                    initItemResult(_item, simpleResList);
                    idRes = _item.SKU_QC_ITEM_ID_RESULT;
                    _item.QIR_UDF1 = dirUdf1;
                    simpleList.AddRange(simpleResList.Select(c => new tt_brinezo_qc_simple_result
                    {
                        QC_ITEM_RESULT_ID = _item.ID,
                        QC_ITEM_SIMPLE_RESULT = c,
                        CREATE_BY = user.UserID,
                        CREATE_DATE = DateTime.Now
                    }));
                }

                repo.BatchInsert(simpleList.ToArray());
                unitOfWork.Commit(true);
            }
            catch (Exception ex)
            {
                unitOfWork.Reset();
                LogEx.LogError(ex);
                throw new BusinessException(ex.Message);
            }

            return idRes;
        }
        #endregion
        #region 单据处理

        #region 通用方法
#if CANNOT_COMPILE // called only by the uncalled SaveQcDetailNew (BRINEZOService.5); CreateMoveAndConfirmNew is written nowhere in the tree
        private void CommonSaveQcDetailNew(List<qc_detail> qcDetail, QcDetailEditDTO detailDto, string qcType, string qcRemark, bool isConcession = false, string concessionReason = "")
        {
            // For any type other than "1", lines that carry a QCD_REMARK but no appearance result
            // in QCD_UDF2 block the save until the appearance inspection is done.
            if (qcType != "1")
            {
                if (qcDetail.Any(c => string.IsNullOrEmpty(c.QCD_UDF2) && !string.IsNullOrEmpty(c.QCD_REMARK)))
                {
                    throw new BusinessException("请先完成外观质检");
                }
            }

            qcDetail = qcDetail.Where(c => c.SKU_ID == detailDto.SKU_ID && c.EXTERNAL_LOT == detailDto.EXTERNAL_LOT).ToList();
            foreach (var d in qcDetail)
            {
                // Type "1" writes into QCD_UDF2..5; other types write into QCD_UDF6..9. The result
                // fields are set only once per path (while the line is New, or while QCD_UDF7 is
                // empty), but the good and damaged quantities are overwritten every time.
                if (qcType == "1")
                {
                    if (d.QC_STATUS_SC == QcStatus.New)
                    {
                        d.QCD_UDF2 = detailDto.QC_RESULT_SC;
                        d.QCD_UDF3 = detailDto.QCD_UDF3;
                        // A zero QC_QTY falls back to the expected quantity, e.g. QC_QTY 0 with
                        // EXPECTED_QTY 50 becomes 50.
                        d.QC_QTY = d.QC_QTY == default(decimal) ? d.EXPECTED_QTY : d.QC_QTY;
                        d.QCD_QTY = default(decimal);
                        d.QC_SKIP_QTY = default(decimal);
                        d.QCD_SKIP_QTY = default(decimal);
                    }
                    d.QCD_UDF4 = detailDto.GOOD_QTY.ToString();
                    d.QCD_UDF5 = detailDto.DAMAGE_QTY.ToString();
                }
                else
                {
                    if (string.IsNullOrEmpty(d.QCD_UDF7))
                    {
                        d.QCD_UDF6 = detailDto.QC_RESULT_SC;
                        d.QCD_UDF7 = detailDto.QCD_UDF3;
                    }
                    d.QCD_UDF8 = detailDto.GOOD_QTY.ToString();
                    d.QCD_UDF9 = detailDto.DAMAGE_QTY.ToString();
                }
            }

            //实验室质检
            if (qcType == "1")
            {
                // Only lines still New go on to result creation and confirmation; if none remain,
                // only the field updates above are committed.
                qcDetail = qcDetail.Where(c => c.QC_STATUS_SC == QcStatus.New).ToList();
                if (qcDetail.Count == 0)
                {
                    unitOfWork.Commit(true);
                    return;
                }
                CreateQcResultAndConfirmNew(qcDetail, qcType, detailDto.QC_RESULT_SC, qcRemark, isConcession, concessionReason);
            }
            else
            {
                var qcIds = qcDetail.Select(c => c.QC_ID).Distinct().ToList();
                //实验室检完成
                if (repo.GetQueryableByQuery<qc>(x => qcIds.Contains(x.QC_ID), true).Select(s => s.QC_UDF1).Distinct().ToList().Any(c => c == "实验室检完成"))
                {
                    unitOfWork.Commit(true);
                    return;
                }
                CreateMoveAndConfirmNew(qcDetail, qcType, detailDto.QC_RESULT_SC);
            }
            AppServiceCommon.Commit(this);
        }
#endif
        #endregion

        #region 出库单通关处理
        public List<object> GetDestroyData(string lpnId, string extLot, string skuId, string lotattr02, string caseId)
        {
            // The receipt id is looked up before the SKU and lot check, so that lookup runs even
            // when the call then returns an empty list.
            string receiptId = GetReceiptIds(lpnId, extLot, skuId, caseId).FirstOrDefault();
            if (string.IsNullOrEmpty(skuId) || string.IsNullOrEmpty(extLot))
            {
                return new List<object>();
            }
            // A null receipt id matches no rows and ends in the "no receipt" error.
            var receiptList = repo.GetByQuery<v_receipt_list>(c => receiptId == c.RECEIPT_ID, true);

            if (!receiptList.Any())
            {
                throw new BusinessException("未匹配到入库单");
            }

            var receipt = receiptList.FirstOrDefault();
            // History rows are grouped by receipt line, giving one output row per line with
            // RECEIVED_QTY summed; name and case id come from the first row of the group.
            var detailHsList = repo.GetByQuery<receipt_detail_history>(c => receiptId == c.RECEIPT_ID && skuId == c.SKU_ID && c.LPN_ID == lpnId && c.EXTERNAL_LOT == extLot, true).GroupBy(c => c.RECEIPT_LINE_ID);
            var list = new List<object>();
            foreach (var itemHs in detailHsList)
            {
                list.Add(new
                {
                    R_RECEIPT_ID = receipt?.RECEIPT_ID,
                    R_R_UDF1 = receipt?.R_UDF1,
                    FIT_VENDOR_NAME = receipt?.VENDOR_NAME,
                    UD_RECEIPT_DATE = receipt?.RECEIPT_DATE,
                    RD_SKU_ID = itemHs.FirstOrDefault()?.SKU_ID,
                    INWQTY_SKU_NAME = itemHs.FirstOrDefault()?.SKU_NAME,
                    LOTATTR02 = lotattr02,
                    RH_RECEIVED_QTY = itemHs.Sum(x => x.RECEIVED_QTY),
                    RH_EXTERNAL_LOT = extLot,
                    U_CASE_ID = itemHs.FirstOrDefault()?.CASE_ID
                });
            }
            return list;
        }
        #endregion

        #endregion
    }
}
