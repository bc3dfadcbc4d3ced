/*
 * Cancels putaway and receiving for a set of LPNs that have ERP label rows, and then deletes those
 * label rows. Init turns the requested LPN ids into the ids that actually have labels. Exceute
 * loads the open putaway tasks, their putaway details and the receipt detail history rows, and
 * checks them. It then cancels putaway, then receiving, then the receipt lines, one receipt at a
 * time.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.TT.TELTETEC;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.Putaway;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Inventory;
using SCM.WMS7.Service.Inbound;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.CustomsDeclaration.TELTETEC;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Putaway
{
    public class CancelPutawayProcess
    {
        private ErpLabelProcessor _erpLabelProcessor;
        private CrudRepositoryBase _repo;
        private CacheReceiptRelatedData _relatedData;
        private PutawayProcessor _putawayProcessor;
        private ReceivingProcessor _receivingProcessor;
        private IReceiptProcessService _receiptProcessService;


        public CancelPutawayProcess(Quantum.Framework.IWmsWorkContext unity)
        {
            this._erpLabelProcessor = unity.Resolve<ErpLabelProcessor>();
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this._relatedData = unity.Resolve<CacheReceiptRelatedData>();
            this._putawayProcessor = unity.Resolve<PutawayProcessor>();
            this._receivingProcessor = unity.Resolve<ReceivingProcessor>();
            this._receiptProcessService = unity.Resolve<IReceiptProcessService>();
        }
        /// <summary>
        /// Per-batch state. Init sets the ids and labels, and each Exceute call reloads the tasks,
        /// details and history rows.
        /// </summary>
        private List<string> _lpnIds;
        private List<tt_erp_label> _erpDatas;
        private List<receipt_detail_history> _receiptDetailHistorys;
        private List<putaway_detail> _putawayDetails;
        private List<putaway_task_detail> _putawayTasks;

        public void Init(List<ErpLabelDTO> datas)
        {
            _lpnIds = datas.Select(x => x.LPN_ID).ToList();
            _erpDatas = _erpLabelProcessor.GetByIDs(_lpnIds);
            // Requested LPNs with no label row drop out here without an error. If none remain,
            // Exceute returns false.
            _lpnIds = _erpDatas.Select(x => x.LPN_ID).ToList();
        }

        public bool Exceute()
        {
            // Returns false before any query or change when no labelled LPN is left.
            if (_lpnIds.IsEmpty())
            {
                return false;
            }

            _putawayTasks = _repo.GetByQuery<putaway_task_detail>(x => _lpnIds.Contains(x.LPN_ID), true, false);

            //验证上架任务
            CheckPutawatTasks();

            // Each task adds a receipt id and line id pair. Putaway details are loaded only where
            // they match one of these pairs.
            var queryModel = _putawayTasks.Select(x => new OrderDetailIdInfo
            {
                ORDER_ID = x.RECEIPT_ID,
                LINE_ID = x.PT_LINE_ID,
            }).ToList().BuildOrderIdInfoQueryModel("RECEIPT_ID", "LINE_ID");

            _putawayDetails = _repo.GetQueryableByQuery<putaway_detail>().Where(queryModel).ToList();


            // History rows are found through each putaway detail's FROM_GUID, not through the LPN
            // directly.
            var guids = _putawayDetails.Select(x => x.FROM_GUID).ToList();
            _receiptDetailHistorys = _repo.GetByIDs<receipt_detail_history>(x => x.GUID, guids, false);



            // Only checks that at least one history row was found across all LPNs, not that each
            // LPN has one.
            CheckReceiptDetailHistorys();

            // Each receipt id is taken once, so a receipt with several pallets is processed in a
            // single pass that covers all of its tasks and history rows.
            var receiptIds = _putawayTasks.Select(x => x.RECEIPT_ID).Distinct().ToList();
            // Loads cached receipt data for every affected receipt in one call, with fresh empty
            // lists for the process, process list and detail slots.
            _relatedData.Fill(receiptIds, null, null, null, null, null, new List<receipt_process>(), new List<receipt_process_list>(), new List<receipt_detail>(), null);

            foreach (var receiptId in receiptIds)
            {
                // The receipt is registered in the shared cache before either processor cancels
                // anything for it.
                _relatedData.Register(receiptId);

                var putawayTasks = _putawayTasks.Where(x => x.RECEIPT_ID == receiptId).ToList();
                // Cancel reads the data set just before it, so each SetCancelProcessData call must
                // come right before its matching Cancel.
                _putawayProcessor.SetCancelProcessData(putawayTasks);
                _putawayProcessor.Cancel(receiptId);

                var receiptDetailHistorys = _receiptDetailHistorys.Where(x => x.RECEIPT_ID == receiptId).ToList();
                _receivingProcessor.SetCancelProcessData(receiptDetailHistorys);
                _receivingProcessor.Cancel(receiptId);

                // The receipt line ids of the cancelled history rows are the lines passed to
                // CloseDetail.
                var onlineIds = receiptDetailHistorys.Select(x => x.RECEIPT_LINE_ID).ToList();
                _receiptProcessService.Init(receiptId);
                _receiptProcessService.CloseDetail(onlineIds);

            }

            // Labels are deleted only after every receipt is processed. If any step throws, no
            // label is deleted.
            _erpLabelProcessor.Delete(_erpDatas);

            return true;
        }

        /// <summary>
        /// Throws if any labelled LPN has no putaway task, for example when ids [L1, L2] find tasks
        /// only for L1, which reports L2. Also throws if any task already has Complete status.
        /// </summary>
        private void CheckPutawatTasks()
        {
            var lpnIds = _putawayTasks.Select(x => x.LPN_ID).ToList();
            var diffLpnIds = _lpnIds.Except(lpnIds).ToList();
            if (!diffLpnIds.IsEmpty())
            {
                throw new BusinessException(C.R($"根据LPN_ID[{diffLpnIds.Plain(100, ",")}]未查询到上架任务"));
            }

            //如果有状态为已完成的lpn 则报错
            var dones = _putawayTasks.Where(x => x.PT_STATUS_SC == PutawayStatus.Complete).Select(x => x.LPN_ID).ToList();
            if (!dones.IsEmpty())
            {
                throw new BusinessException(C.R($"LPN_ID[{dones.Plain(100, ",")}]对应的上架任务已完成上架"));
            }
        }

        /// <summary>
        /// Throws when no putaway detail was found for the LPNs.
        /// </summary>
        private void CheckPutawayDetails()
        {
            if (_putawayDetails.IsEmpty())
            {
                throw new BusinessException(C.R($"根据LPN_ID[{_lpnIds.Plain(100, ",")}]未查询到上架明细"));
            }
        }

        /// <summary>
        /// Throws when the LPNs found no receipt detail history at all.
        /// </summary>
        private void CheckReceiptDetailHistorys()
        {
            if (_receiptDetailHistorys.IsEmpty())
            {
                throw new BusinessException(C.R($"根据LPN_ID[{_lpnIds.Plain(100, ",")}]未查询到收货明细"));
            }
        }
    }
}
