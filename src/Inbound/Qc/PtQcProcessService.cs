/*
 * Generates qc_detail rows from a receipt's completed or closed putaway task details, for the
 * putaway QC flow and step of the shared QC base process. Tasks come from SetProcessData or, when
 * none were supplied, from the receipt's tasks in the database. LoadProcessData keeps only the
 * tasks whose QC flag fits the direction of the run. The other overrides read that list, so it has
 * to be loaded first. GenrateDetails skips tasks whose putaway position already has a QC row,
 * copies destination and lot data into each new row and applies a matching QC rule when one
 * exists.
 */
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DataStroage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Inbound.Qc
{
    public class PtQcProcessService : QcBaseProcessService, IPutawayQcProcessProvider
    {

        /// <summary>
        /// Putaway task details to process. The field is null until supplied or loaded, and
        /// LoadProcessData replaces it with the filtered list.
        /// </summary>
        private List<putaway_task_detail> tasks;

        public PtQcProcessService(IWmsWorkContext unity) : base(unity)
        {
        }

        public override string Flow => QcFlow.PtQc;

        protected override int Step => ReceiptStep.PtQC;

        public void SetProcessData(putaway_task_detail task)
        {
            SetProcessData(new List<putaway_task_detail> { task });
        }

        public void SetProcessData(List<putaway_task_detail> tasks)
        {
            this.tasks = tasks;
        }

        public override void LoadProcessData()
        {
            // Only tasks in Complete or Closed status qualify in either direction. IsForward then
            // picks tasks not yet flagged "Y", null included, or in reverse only the flagged ones.
            int[] completedStatus = new int[] { PutawayStatus.Complete, PutawayStatus.Closed };
            Expression<System.Func<putaway_task_detail, bool>> exp = null;
            if (IsForward)
                exp = n => completedStatus.Contains(n.PT_STATUS_SC) && n.IS_GENERATE_QC != "Y";
            else
                exp = n => completedStatus.Contains(n.PT_STATUS_SC) && n.IS_GENERATE_QC == "Y";

            // With no tasks supplied, loads this receipt's matching tasks and then adds every
            // other matching task of the receipt whose GUID is not already in the list.
            if (tasks == null)
            {
                tasks = Repo.GetQueryableByQuery<putaway_task_detail>(n => n.RECEIPT_ID == ReceiptId, false)
                                .Where(exp).ToList();

                // The added tasks come from GetQcPutTaskDetail, which does not apply the status or
                // IS_GENERATE_QC filter, so it is applied here.
                tasks.AddRange(GetQcPutTaskDetail(ReceiptId, tasks.Select(s => s.GUID).ToList()).Where(exp.Compile()));
            }
            else
                tasks = tasks.Where(exp.Compile()).ToList();
        }

        /// <summary>  
        /// 获取质检上架任务数据  
        /// </summary>  
        private List<putaway_task_detail> GetQcPutTaskDetail(string receiptId, List<string> guids)
        {
            // Reads through unitOfWork rather than Repo, taking every task of the receipt whose
            // GUID is not in the given list. If unitOfWork is null or the query yields null, an
            // empty list is returned, so AddRange adds nothing.
            return unitOfWork?.GetByQuery<putaway_task_detail>(q =>
                        q.RECEIPT_ID == receiptId &&
                        !guids.Contains(q.GUID))
                        ?? new List<putaway_task_detail>();
        }

        protected override List<qc_detail> GetProcessDetailData()
        {
            // QC rows are tied to tasks through RECEIVED_ID, which GenrateDetails fills with the
            // task GUID, so this finds the rows made from the loaded tasks.
            var guids = tasks.Select(n => n.GUID).ToArray();
            return Repo.GetByQuery<qc_detail>(n => n.RECEIPT_ID == ReceiptId && guids.Contains(n.RECEIVED_ID));
        }

        protected override void AttachReceiptDetailInfos()
        {
            // Sets the in-memory flag that the forward filter excludes and the reverse filter
            // requires; DetachReceiptDetailInfos resets it to "N".
            foreach (var detail in tasks)
                detail.IS_GENERATE_QC = "Y";
        }
        protected override void DetachReceiptDetailInfos()
        {
            foreach (var detail in tasks)
                detail.IS_GENERATE_QC = "N";
        }

        protected override List<qc_detail> GenrateDetails()
        {
            var details = new List<qc_detail>();
            decimal lineId = base.GetMaxLineId() + 1;

            foreach (var task in tasks)
            {
                // A task whose putaway position already has a QC row on this receipt produces no
                // new row.
                if (!this.CheckIsQcDetail(task))
                {
                    // Fields come from the putaway destination (TO_LOT, TO_KEY_LOT, TO_LOC), and
                    // the put-away quantity serves as the expected quantity. RECEIVED_ID keeps the
                    // task GUID for the lookup in GetProcessDetailData.
                    var detail = new qc_detail
                    {
                        WH_ID = Order.WH_ID,
                        QC_ID = Order.QC_ID,
                        LINE_ID = lineId++,
                        QC_STATUS_SC = QcStatus.New,
                        RECEIPT_ID = task.RECEIPT_ID,
                        RECEIPT_LINE_ID = task.RECEIPT_LINE_ID,
                        RECEIVED_ID = task.GUID,
                        SKU_OWNER_ID = task.SKU_OWNER_ID,
                        OWNER_ID = task.OWNER_ID,
                        SKU_ID = task.SKU_ID,
                        SKU_NAME = task.SKU_NAME,
                        PACK_ID = task.PACK_ID,
                        UOM_ID = task.UOM_ID,
                        EA_UOM_ID = task.EA_UOM_ID,
                        PACK_QTY = task.PACK_QTY,
                        EXPECTED_QTY = task.PUTAWAY_QTY,
                        QC_QTY = 0,
                        QC_SKIP_QTY = task.PUTAWAY_QTY,
                        QCD_SKIP_QTY = 0,
                        QCD_QTY = 0,
                        GOOD_QTY = 0,
                        DAMAGE_QTY = 0,
                        HOLD_QTY = 0,
                        QC_RESULT_SC = "",
                        LOT = task.TO_LOT,
                        KEY_LOT = task.TO_KEY_LOT,
                        LOC = task.TO_LOC,
                        LPN_ID = task.LPN_ID,
                        CASE_ID = task.CASE_ID,
                        LOT_ATTR01 = task.LOT_ATTR01,
                        LOT_ATTR02 = task.LOT_ATTR02,
                        LOT_ATTR03 = task.LOT_ATTR03,
                        LOT_ATTR04 = task.LOT_ATTR04,
                        LOT_ATTR05 = task.LOT_ATTR05,
                        LOT_ATTR06 = task.LOT_ATTR06,
                        LOT_ATTR07 = task.LOT_ATTR07,
                        LOT_ATTR08 = task.LOT_ATTR08,
                        LOT_ATTR09 = task.LOT_ATTR09,
                        LOT_ATTR10 = task.LOT_ATTR10,
                        LOT_ATTR11 = task.LOT_ATTR11,
                        LOT_ATTR12 = task.LOT_ATTR12,
                        LOT_ATTR13 = task.LOT_ATTR13,
                        LOT_ATTR14 = task.LOT_ATTR14,
                        LOT_ATTR15 = task.LOT_ATTR15,
                        LOT_ATTR16 = task.LOT_ATTR16,
                        LOT_ATTR17 = task.LOT_ATTR17,
                        LOT_ATTR18 = task.LOT_ATTR18,
                        LOT_ATTR19 = task.LOT_ATTR19,
                        LOT_ATTR20 = task.LOT_ATTR20,
                        LOT_ATTR21 = task.LOT_ATTR21,
                        LOT_ATTR22 = task.LOT_ATTR22,
                        LOT_ATTR23 = task.LOT_ATTR23,
                        LOT_ATTR24 = task.LOT_ATTR24,
                        LOT_ATTR25 = task.LOT_ATTR25,
                        LOT_ATTR26 = task.LOT_ATTR26,
                        LOT_ATTR27 = task.LOT_ATTR27,
                        LOT_ATTR28 = task.LOT_ATTR28,
                        LOT_ATTR29 = task.LOT_ATTR29,
                        LOT_ATTR30 = task.LOT_ATTR30,
                        FACTORY_CODE = task.FACTORY_CODE,
                        STORAGE_LOCATION = task.STORAGE_LOCATION,
                        EXTERNAL_LOT = task.EXTERNAL_LOT,
                        PRODUCE_DATE = task.PRODUCE_DATE,
                        EXPIRE_DATE = task.EXPIRE_DATE,
                        SKU_PROPERTY = task.SKU_PROPERTY,
                        RECEIPT_DATE = task.RECEIPT_DATE,
                        VENDOR_ID = task.VENDOR_ID,
                        VOLUME = task.VOLUME,
                        GROSS_WGT = task.GROSS_WGT,
                        NET_WGT = task.NET_WGT,
                        UNIT_PRICE = task.UNIT_PRICE
                    };

                    // Without a rule the row keeps its defaults, so all of PUTAWAY_QTY is skipped
                    // and none is inspected: for example, 12 put away gives QC_QTY 0 and
                    // QC_SKIP_QTY 12. With a rule, its IDs are recorded and CalcQCQty sets the
                    // quantities.
                    var ruleDetail = GetCalcQCQtyRuleDetail(detail);
                    if (ruleDetail != null)
                    {
                        detail.QC_RULE_ID = ruleDetail.QC_RULE_ID;
                        detail.QC_RULE_LINE_ID = ruleDetail.LINE_ID;
                    }

                    //数量修正
                    if (ruleDetail != null)
                        CalcQCQty(ruleDetail, detail);
                    //转换NULL值
                    CommonMethod.ConvertNULL(detail, true);
                    //自动填充创建、修改基础信息
                    baseService.AutoFillModelData(detail);
                    details.Add(detail);
                }
            }
            return details;
        }

        /// <summary>
        /// Loads the putaway_detail row named by the task's RECEIPT_ID and PT_LINE_ID. It returns
        /// true when any qc_detail of that receipt has the same LOC, LOT, LPN_ID and CASE_ID. The
        /// match uses the putaway_detail's values, not the task's TO_ fields.
        /// </summary>
        private bool CheckIsQcDetail(putaway_task_detail taskdetail)
        {
            bool isqcTask = false;
            var pd = Repo.GetByID<putaway_detail>(taskdetail.RECEIPT_ID, taskdetail.PT_LINE_ID);
            var qcdetail = Repo.GetQueryableByQuery<qc_detail>(x => x.RECEIPT_ID == pd.RECEIPT_ID && x.LOC == pd.LOC && x.LOT == pd.LOT
                            && x.LPN_ID == pd.LPN_ID && x.CASE_ID == pd.CASE_ID, true);
            if (qcdetail != null && qcdetail.Any())
            {
                isqcTask = true;
            }
            return isqcTask;
        }
    }
}
