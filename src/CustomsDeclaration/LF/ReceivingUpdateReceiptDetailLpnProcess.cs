/*
 * Recalculates the palletized quantity of receipt details from their LPN rows, for the receipt
 * lines named in a batch of receipt_detail_history rows. Callers construct it with the cache, unit
 * of work, repository and pack service, then call Exceute. Exceute runs the LPN-level step before
 * the per-detail totals. The totals are read back from the repository, so they reflect the LPN
 * rows it holds at that moment.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Collections.Generic.Extension;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.LF
{
    public class ReceivingUpdateReceiptDetailLpnProcess : IDataProcessor<receipt_detail_history>
    {
        private CrudRepositoryBase repo;

        bool isSplitCase = false;//是否要拆分

        BaseService autofillService = new BaseService();

        CacheReceiptRelatedData relatedData;


        UnitOfWorkWrap<scmwmsContext> unitOfWork;

        ISkuPackService packInfo;

        string lpnId;

        bool isCreateInvCaseOnly;

        bool isGenerateCaseInner;

        ReceivingGenerateDataProcess generateDataProcess;

        public ReceivingUpdateReceiptDetailLpnProcess(CacheReceiptRelatedData relatedData,
            UnitOfWorkWrap<scmwmsContext> unitOfWork,
            CrudRepositoryBase repo,
            ISkuPackService packInfo)
        {
            this.repo = repo;
            this.relatedData = relatedData;
            this.unitOfWork = unitOfWork;
            this.packInfo = packInfo;
        }

        /// <summary>
        /// 初始化方法
        /// </summary>
        public void Init()
        {
        }

        public void SetCreateInvCaseOnly()
        {
            isCreateInvCaseOnly = true;
        }

        public List<receipt_detail_history> Data
        {
            get;
            private set;
        }

        public void Exceute(List<receipt_detail_history> data)
        {
            UpdateReceipDetailLpn(data);
            UpdateReceipDetail(data);
        }

        internal void SetGenerateProcess(ReceivingGenerateDataProcess generateDataProcess)
        {
            this.generateDataProcess = generateDataProcess;
        }

        /// <summary>
        /// 更新收货单明细卡板级记录
        /// </summary>
        /// <param name="data"></param>
        private void UpdateReceipDetailLpn(List<receipt_detail_history> data)
        {
            data.ForEach(aihn =>
            {
            });
        }

        /// <summary>
        /// 汇总收货单明细级
        /// </summary>
        /// <param name="data"></param>
        private void UpdateReceipDetail(List<receipt_detail_history> data)
        {
            // Grouping by receipt keeps each query to one receipt's lines, so the same LINE_ID on
            // two receipts is never mixed.
            var groups = data.GroupBy(d => d.RECEIPT_ID);
            foreach (var gr in groups)
            {
                var lineIDs = gr.Select(d => d.RECEIPT_LINE_ID).Distinct();

                // All LPN rows of the touched lines are loaded, not only those in data, so each
                // total covers every pallet on the line.
                var lpns = repo.GetQueryableByQuery<receipt_detail_lpn>(x => x.RECEIPT_ID == gr.Key && lineIDs.Contains(x.RECEIPT_LINE_ID), false).ToList();

                foreach (var detail in repo.GetQueryableByQuery<receipt_detail>(x => x.RECEIPT_ID == gr.Key && lineIDs.Contains(x.LINE_ID), false).ToList())
                {
                    // Summing the nullable quantities skips nulls and gives 0 when a line has no
                    // LPN rows. For example, LPN quantities of 30, null and 20 set PALLETIZED_QTY
                    // to 50.
                    detail.PALLETIZED_QTY = lpns.Where(d => d.RECEIPT_LINE_ID == detail.LINE_ID).Sum(d => d.PALLETIZED_QTY);
                    autofillService.AutoFillModelData(detail);
                }
            }

        }
    }
}
