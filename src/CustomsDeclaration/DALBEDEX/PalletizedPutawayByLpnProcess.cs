/*
 * Puts away one pallet (LPN) that has already been received, across one or more receipts, into a
 * single target location. Init stores the pallet, the receipts and the location. Exceute and
 * GetSuggestLoc then load three linked sets in a fixed order: the received LPN detail rows, the
 * receipt history rows for those lines, and the putaway_detail rows created from that history.
 * Validation throws a BusinessException when the first or the last set is empty. Putaway then runs
 * each receipt's lines through the shared PutawayProcessor in its own transaction, while
 * GetSuggestLoc asks InboundFunction for a putaway task and returns its location.
 */
using Quantum.FrameWork.IoT.Core.ExceptionEx;
using Quantum.FrameWork.IoT.Core.FileUploader.File;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.SearchPara;
using SCM.WMS7.Model.Configurations;
using SCM.WMS7.Model.Main;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository.Billing;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Configurations;
using SCM.WMS7.Service.Common.Extentions;
using SCM.WMS7.Service.Common.Infrastructure;
using SCM.WMS7.Service.Common.Infrastructure.Validation;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.DALBEDEX
{
    public class PalletizedPutawayByLpnProcess : AppServiceBase
    {
        protected CrudRepositoryBase repo;

        #region private field
        /// <summary>
        /// 托盘号
        /// </summary>
        private string lpnId;

        /// <summary>
        /// 目标库位
        /// </summary>
        private string putawayLoc;

        /// <summary>
        /// 收货单ID
        /// </summary>
        private List<string> receiptIds;

        /// <summary>
        /// 托盘下的收货收货明细
        /// </summary>
        private List<receipt_detail_lpn> details;

        /// <summary>
        /// 托盘下收货收货明细的收货历史
        /// </summary>
        private List<receipt_detail_history> rdhs;

        /// <summary>
        /// 托盘下收货明细历史的上架记录
        /// </summary>
        private List<putaway_detail> pds;

        private InboundInfoService inboundInfoService;

        private Quantum.Framework.IWmsWorkContext unity;

        private WHConfigQueryDTO wh;

        private SCM.WMS7.Service.Inbound.InboundFunction inboundFunction;

        PutawayProcessor putawayProcessor;

        UnitOfWork<scmwmsContext> unitofWork;

        public PalletizedPutawayByLpnProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitofWork = unitOfWork;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.inboundInfoService = unity.Resolve<InboundInfoService>();
            this.putawayProcessor = unity.Resolve<PutawayProcessor>();
            this.inboundFunction = unity.Resolve<SCM.WMS7.Service.Inbound.InboundFunction>();
            this.wh = CommonMethod.GetWh(unity);
        }
        #endregion

        #region public method
        /// <summary>
        /// Must run before Exceute or GetSuggestLoc, because every query filters on these fields.
        /// Only Putaway uses loc; the suggestion ignores it.
        /// </summary>
        public void Init(string lpnId, List<string> receiptIds, string loc)
        {
            this.lpnId = lpnId;
            this.putawayLoc = loc;
            this.receiptIds = receiptIds;
        }

        /// <summary>
        /// The order is required because each loader reads the list the one before it filled:
        /// details feeds rdhs, and rdhs feeds pds.
        /// </summary>
        private void SetRelatedData()
        {
            ReceiptDetailLpn();
            ReceiptHistoryDetails();
            PutAwayDetails();
        }

        /// <summary>
        /// A failed check throws before any transaction starts. Failures inside a receipt come back
        /// as an IS_OK "N" result instead.
        /// </summary>
        public List<SyncResult> Exceute()
        {
            SetRelatedData();
            Validation();
            return Putaway();
        }

        public List<SyncResult> Putaway()
        {
            List<SyncResult> syncResults = new List<SyncResult>();
            /**上架*/
            Dictionary<string, List<putaway_detail>> receiptPutaways = pds.GroupBy(a => a.RECEIPT_ID).ToDictionary(n => n.Key, n => n.ToList());
            // Grouping by RECEIPT_ID gives one transaction and one result per receipt. For
            // example, pds rows for receipts A, A and B make two calls and two results, and a
            // failure in B does not undo A.
            foreach (var receiptPutaway in receiptPutaways)
            {
                var syncResult = this.PutawayByReceipt(receiptPutaway.Value);
                syncResults.Add(syncResult);
            }
            return syncResults;
        }

        public SyncResult PutawayByReceipt(List<putaway_detail> receiptPutawayDetails)
        {
            try
            {
                // Disposed when the using scope ends. If an exception skips Commit, disposal rolls
                // back this receipt's work.
                using var tran = unitofWork.DataContext.Database.BeginTransaction();
                putawayProcessor.SetProcessData(receiptPutawayDetails.First().RECEIPT_ID, false);
                var op = new ReceiptOptions()
                {
                    TrackDetail = true,
                    ReloadAllDetails = order =>
                    {
                        return repo.GetByQuery<receipt_detail>(n => n.RECEIPT_ID == order.RECEIPT_ID, true);
                    }
                };
                putawayProcessor.SetOptions(op);

                foreach (var putawayInfo in receiptPutawayDetails)
                {
                    putawayProcessor.ManualPutaway(putawayInfo.LINE_ID, this.putawayLoc, putawayInfo.RECEIVED_QTY, null, "");
                    // Confirms the task detail that the processor exposes after ManualPutaway, so
                    // the two calls must stay paired and in this order for each line.
                    putawayProcessor.PutawayConfirm(new List<putaway_task_detail>() { putawayProcessor.InsertPutawayTaskDetail });
                }
                tran.Commit();
                return new SyncResult() { IS_OK = "Y" };

            }
            catch (Exception ex)
            {
                // Any exception becomes a failed result that keeps only its message.
                return new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message };
            }

        }

        /// <summary>
        /// Throws like Exceute does. Otherwise it returns the first task's location, or an empty
        /// string when any result is not OK.
        /// </summary>
        public string GetSuggestLoc()
        {
            SetRelatedData();
            Validation();
            string loc = string.Empty;
            //rdh
            if (!rdhs.Any() || rdhs == null)
            {
                return loc;
            }
            if (!pds.Any() || pds == null)
            {
                return loc;
            }
            // The task uses the first receipt's ID but carries the putaway rows of every loaded
            // receipt.
            var result = inboundFunction.GeneratePutawayTask(new PutawayTaskInfo()
            {
                UnityContainer = unity,
                WH = wh,
                PutawayDetailList = pds,
                Receipt_Id = pds.First().RECEIPT_ID,
            });
            if (result.All(r => r.IS_OK == "Y"))
            {
                loc = result.FirstOrDefault()?.OTHER_INFO;
            }
            return loc;
        }

        private void Validation()
        {
            CheckReceiptDetailLpn();
            CheckPutAwayDetail();
        }

        #endregion

        #region private method
        /// <summary>
        /// 托盘下的收货收货明细
        /// </summary>
        private void ReceiptDetailLpn()
        {
            // Only rows already marked received (IS_RECEIVED "Y") are eligible for putaway.
            details = repo.GetByQuery<receipt_detail_lpn>(a => receiptIds.Contains(a.RECEIPT_ID) && a.LPN_ID == lpnId && a.IS_RECEIVED == "Y", true);
        }

        /// <summary>
        /// 托盘下收货收货明细的收货历史
        /// </summary>
        private void ReceiptHistoryDetails()
        {
            var rdlLineIds = details.Select(a => a.LINE_ID).Distinct().ToList();
            rdhs = repo.GetByQuery<receipt_detail_history>(a => receiptIds.Contains(a.RECEIPT_ID) && a.LPN_ID == lpnId && rdlLineIds.Contains(a.RDL_LINE_ID), true);
        }

        /// <summary>
        /// 托盘下收货明细历史的上架记录
        /// </summary>
        private void PutAwayDetails()
        {
            // When there are no history rows, no query runs, and CheckPutAwayDetail rejects the
            // pallet while pds is null or empty.
            if (!rdhs.Any() || rdhs == null)
            {
                return;
            }
            var guIds = rdhs.Select(a => a.GUID).Distinct().ToList();
            pds = repo.GetByQuery<putaway_detail>(a => receiptIds.Contains(a.RECEIPT_ID) && a.LPN_ID == lpnId && guIds.Contains(a.FROM_GUID), true);
        }

        private void CheckReceiptDetailLpn()
        {
            if (details == null || !details.Any())
            {
                throw new BusinessException(string.Format(C.R("LPN[{0}]托盘未找到收货的码盘信息"), lpnId));
            }
        }

        private void CheckPutAwayDetail()
        {
            if (pds == null || !pds.Any())
            {
                throw new BusinessException(string.Format(C.R("LPN[{0}]托盘未找到上架明细信息"), lpnId));
            }
        }
        #endregion
    }
}
