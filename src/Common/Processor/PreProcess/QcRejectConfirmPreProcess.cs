/*
 * Confirms a batch of QC detail history rows and carries the result up to their QC lines, QC
 * headers and receipt process records. SetQcDetailHistorys stores the rows and runs Init, which
 * loads the QC headers, fills the receipt cache and gathers every history and line for the same QC
 * keys. Init also splits any receipt detail history row whose received quantity exceeds the QC
 * quantity. Exceute then marks the histories complete, recomputes each matched line's status from
 * all its histories, and completes any QC whose lines are all complete. Exceute reads lists that
 * only Init fills, so it must follow a call with a non-empty list.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Common.Processor.PreProcess
{
    public class QcRejectConfirmPreProcess : ICommandProcessor
    {
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        private CrudRepositoryBase _repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public QcRejectConfirmPreProcess(UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, CrudRepositoryBase repo)
        {
            this._unitOfWorkWrap = unitOfWorkWrap;
            this._repo = repo;
        }
        private CacheReceiptRelatedData _relatedData;
        /// <summary>
        /// QC headers of the passed rows, used to find each QC's receipt id.
        /// </summary>
        private List<qc> Qcs;
        private List<qc_detail_history> QcDetailHistorys;
        private List<qc_detail> QcDetails;
        /// <summary>
        /// Stored histories for the same QC lines plus the passed rows, so a line's status reflects
        /// all of its history and not only this batch.
        /// </summary>
        private List<qc_detail_history> CompleteQcDetailHistorys;
        /// <summary>
        /// Every stored line of each QC touched, with the matched lines from QcDetails appended as
        /// the same objects, so UpdateQcStatus sees the statuses QcDetailConfirm sets.
        /// </summary>
        private List<qc_detail> CompleteQcDetails;

        private List<receipt_detail_history> rdhs;
        /// <summary>
        /// One row per QC line, in QcDetails order: either the original row or the split-off copy
        /// that carries the QC quantity.
        /// </summary>
        public List<receipt_detail_history> Rdhs => rdhs;

        private DTO_LOGIN_USER_INFO _loginUser;

        protected DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                // Read once per instance, so every write in one run uses the same user.
                if (_loginUser == null)
                {
                    _loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                }

                return _loginUser;
            }
        }

        private DateTime dt;
        protected DateTime NowDt
        {
            get
            {
                // Set on first read, so every row written by one instance gets the same time.
                if (dt == default(DateTime))
                {
                    dt = DateTime.Now;
                }

                return dt;
            }
        }

        public void SetQcDetailHistorys(List<qc_detail_history> qdhs)
        {
            // An empty list returns before Init and leaves the loaded lists unset.
            if (qdhs.IsEmpty())
            { return; }
            QcDetailHistorys = qdhs;
            Init();
        }

        private void Init()
        {
            var qcIds = QcDetailHistorys.Select(x => x.QC_ID).Distinct();
            var guids = QcDetailHistorys.Select(x => x.GUID);
            Qcs = _repo.GetByIDs<qc>(x => x.QC_ID, qcIds.ToList());
            var receiptIds = Qcs.Select(x => x.RECEIPT_ID).ToList();
            _relatedData.Fill(receiptIds, new List<receipt>(), null, null, null, null, new List<receipt_process>(), new List<receipt_process_list>(), null, null);

            // The selector supplies QC_ID for the "QC_ID" field and QC_LINE_ID for any other,
            // matching the two key fields passed as the last argument.
            var search = CommonMethod.BuildKeyOrGroupSearchParameters<qc_detail_history>(QcDetailHistorys, (field, d) =>
            {
                switch (field)
                {
                    case "QC_ID":
                        return d.QC_ID;
                    default:
                        return d.QC_LINE_ID;
                }
            }, false, new string[] { "QC_ID", "QC_LINE_ID" });
            // The passed rows' GUIDs are excluded from the stored result and the passed objects
            // appended, so each passed row appears once, in the in-memory form that Exceute later
            // updates.
            CompleteQcDetailHistorys = _repo.GetByPage<qc_detail_history>(search, "", true).Where(x => !guids.Contains(x.GUID)).ToList();
            CompleteQcDetailHistorys.AddRange(QcDetailHistorys);

            // qc_detail names its line column LINE_ID, so the same search is renamed in place
            // before reuse; this must come after the history query above, which still needs
            // QC_LINE_ID.
            var conditions = search.QueryModel.Items.Where(x => x.Field == "QC_LINE_ID").ToList();

            if (!conditions.IsEmpty())
            {
                conditions.ForEach(f => f.Field = "LINE_ID");
            }

            QcDetails = _repo.GetByPage<qc_detail>(search, "", false).ToList();
            var rdIds = QcDetails.Select(x => x.RECEIVED_ID).ToList();
            // Receipt detail history rows are matched on their GUID through each QC line's
            // RECEIVED_ID.
            rdhs = _repo.GetByIDs<receipt_detail_history>(x => x.GUID, rdIds);
            rdhs = ProcessReceiptDetaiHistory(rdhs);

            CompleteQcDetails = new List<qc_detail>();
            foreach (var group in QcDetails.GroupBy(x => x.QC_ID))
            {
                var lineIds = group.Select(x => x.LINE_ID);
                // Adds the lines of each QC that the search did not return, so the grouping in
                // UpdateQcStatus sees the whole QC.
                CompleteQcDetails.AddRange(_repo.GetByQuery<qc_detail>(x => x.QC_ID == group.Key && !lineIds.Contains(x.LINE_ID), true, true).ToList());
            }
            CompleteQcDetails.AddRange(QcDetails);
        }

        private List<receipt_detail_history> ProcessReceiptDetaiHistory(List<receipt_detail_history> rdhs)
        {
            var tmpRdhs = new List<receipt_detail_history>();
            foreach (var qcDetail in QcDetails)
            {
                var rd = rdhs.FirstOrDefault(x => x.GUID == qcDetail.RECEIVED_ID);
                var qdh = QcDetailHistorys.FirstOrDefault(x => x.QC_ID == qcDetail.QC_ID && x.QC_LINE_ID == qcDetail.LINE_ID);

                // Received 10 and QC quantity 4 leaves the original row at 6 and adds a copy at 4
                // with the next suffixed GUID. Received 4 or less keeps the original row
                // unchanged.
                if (rd.RECEIVED_QTY > qdh.QC_QTY)
                {
                    rd.RECEIVED_QTY = rd.RECEIVED_QTY - qdh.QC_QTY;

                    //产生一条新收货明细，用于本次质检件数
                    var newRd = new receipt_detail_history();
                    // The copy takes all of the original's fields, GUID included, and the lines
                    // below replace the GUID and quantity.
                    SCM.WMS7.DTO.AutoMapper.Extend(newRd, rd);
                    // The suffix is one past the highest "-n" suffix among the stored rows and the
                    // rows split in this run for the same receipt row, so a first split of "A"
                    // gives "A-1". The number after the prefix must parse as an int, or Convert
                    // throws.
                    var prefix = rd.GUID + "-";
                    var suffixes = _repo.GetByQuery<receipt_detail_history>(x => x.GUID.StartsWith(prefix), true, true).ToList().Select(n => n.GUID).Concat(tmpRdhs.Select(n => n.GUID)).Where(g => g.StartsWith(prefix)).Select(g => Convert.ToInt32(g.Substring(prefix.Length).Split('-')[0]));
                    newRd.GUID = string.Format("{0}-{1}", rd.GUID, suffixes.OrderByDescending(n => n).FirstOrDefault() + 1);
                    newRd.RECEIVED_QTY = qdh.QC_QTY;
                    // The new row is queued for insert in the unit of work's context, not saved
                    // here.
                    _unitOfWorkWrap.UnitOfWork.DataContext.receipt_detail_history.Add(newRd);
                    tmpRdhs.Add(newRd);
                }
                else
                {
                    tmpRdhs.Add(rd);
                }
            }
            return tmpRdhs;
        }

        /// <summary>
        /// 执行数据
        /// </summary>
        public void Exceute()
        {
            // Histories are marked complete first because line status checks them. Line statuses
            // are then set before the QC header check reads them through CompleteQcDetails.
            QcDetailHistoryConfirm();
            QcDetailConfirm();
            UpdateQcStatus();
        }

        /// <summary>
        /// 确认质检历史
        /// </summary>
        private void QcDetailHistoryConfirm()
        {
            QcDetailHistorys.ForEach(f =>
            {
                f.STATUS_SC = QcStatus.Complete;
                f.CONFIRM_BY = LoginUser.UserID;
                f.CONFIRM_DATE = NowDt;
            });
        }

        /// <summary>
        /// 质检状态行确认
        /// </summary>
        private void QcDetailConfirm()
        {
            foreach (var qcDetail in QcDetails)
            {
                // Histories are matched on QC id and line id, so each line sees only its own
                // history rows.
                qcDetail.QC_STATUS_SC = GetQcDetailStatus(qcDetail, CompleteQcDetailHistorys.Where(w => w.QC_ID == qcDetail.QC_ID && w.QC_LINE_ID == qcDetail.LINE_ID).ToList());
            }
        }


        /// <summary>
        /// 确认项目细节
        /// </summary>
        /// <param name="detail">项目细节</param>
        /// <param name="qcDetailHistoryLists">项目细节历史</param>
        /// <returns>返回更新的状态替换</returns>
        private int GetQcDetailStatus(qc_detail detail, List<qc_detail_history> qcDetailHistoryLists)
        {
            // Complete needs at least one history, all of them complete, and done plus skipped
            // quantity reaching the expected one. Expected 10, done 7, skipped 3 gives Complete;
            // done 6 keeps Processing.
            if (qcDetailHistoryLists.Any()
            && qcDetailHistoryLists.All(s => s.STATUS_SC == (int)QcStatus.Complete)
            && detail.QCD_QTY + detail.QCD_SKIP_QTY >= detail.EXPECTED_QTY)
            { return (int)QcStatus.Complete; }
            return (int)QcStatus.Processing;
        }

        /// <summary>
        /// 更新质检状态
        /// </summary>
        private void UpdateQcStatus()
        {
            var receiptStep = ReceiptStep.Qc;
            var updateBy = LoginUser.UserID;
            // Grouping CompleteQcDetails judges a QC on all of its lines, not only those in this
            // batch.
            foreach (var group in CompleteQcDetails.GroupBy(x => x.QC_ID))
            {
                var qcId = group.Key;
                var receiptKey = Qcs.FirstOrDefault(x => x.QC_ID == qcId).RECEIPT_ID;
                _relatedData.Register(receiptKey, null, null, null);
                var qcDetailStatus = group.Select(x => x.QC_STATUS_SC).ToList();
                if (qcDetailStatus.IsEmpty()) { continue; }
                // A QC with any line still Processing is left unchanged.
                if (qcDetailStatus.All(x => x == (int)QcStatus.Complete))
                {
                    //update qc
                    _unitOfWorkWrap.BatchUpdate<qc>(new QueryModel
                    {
                        Items = new List<ConditionItem> {
                    new ConditionItem { Field = "QC_ID", Method = QueryMethod.EqualTo, Value = qcId}
                    }
                    }, new qc
                    {
                        QC_STATUS_SC = QcStatus.Complete,
                        UPDATED_BY = updateBy,
                        UPDATED_DATE = NowDt
                    });

                    //update process list
                    var processLists = _relatedData.GetAllProcess();
                    // Only the first process-list entry for the QC step is closed, using the
                    // shared timestamp.
                    var processListModel = processLists.FirstOrDefault(f => f.EXECUTE_RPSTEP_SC == (int)receiptStep);
                    if (processListModel != null)
                    {
                        processListModel.EXECUTE_E_DATE = NowDt;
                        processListModel.PROCESS_STATUS = ProcessStatus.Complete;
                    }

                    //update date flow
                    var model = _relatedData.GetOrderProcess();
                    if (model != null)
                    {
                        // The receipt's operation flow is recomputed from the same process list
                        // just updated, passing "IN".
                        model.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receiptKey, model.RECEIPT_OPERATION_FLOW, processLists, "IN");
                    }
                }
            }
        }



    }
}
