/*
 * Marks received LPN rows on a receipt and rolls their palletized quantity up to the receipt
 * lines. Exceute first flags the matching receipt_detail_lpn row for each history row, then groups
 * the same rows by receipt and recomputes PALLETIZED_QTY on each touched receipt_detail. Changed
 * entities go through AutoFillModelData, and nothing here saves them.
 */
using Quantum.FrameWorkCore.BaseClass.Provider.After;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Uow;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WMS7.Common.DI;
using SCM.Contract.WMS7.Common.Error;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Filler;
using SCM.WMS7.Service.Common.Generator;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.LF
{
    /// <summary>
    /// 处理收货单下箱号，更新PALLETIZED_QTY字段,和将收货单下的箱号设为收货完成
    /// </summary>
    public class ReceivingUpdateReceiptDetailLpnProcess : IDataProcessor<SCM.WMS7.Model.Models.receipt_detail_history>
    {
        CrudRepositoryBase repo;
        bool isSplitCase = false;

        BaseService autofillService;
        CacheReceiptRelatedData relatedData;
        UnitOfWorkWrap<scmwmsContext> unitOfWork;
        ISkuPackService packInfo;

        string lpnId;
        bool isCreateInvCaseOnly;
        bool isGenerateCaseInner;

        /// <summary>
        /// Stores the collaborators and creates one BaseService per instance, which fills each
        /// entity this class changes.
        /// </summary>
        public ReceivingUpdateReceiptDetailLpnProcess(CacheReceiptRelatedData relatedData, UnitOfWorkWrap<scmwmsContext> unitOfWork, CrudRepositoryBase repo, ISkuPackService packInfo)
        {
            this.repo = repo;
            this.relatedData = relatedData;
            this.unitOfWork = unitOfWork;
            this.packInfo = packInfo;
            this.autofillService = new BaseService();
        }

        public void Init() { }

        public void SetCreateInvCaseOnly()
        {
            this.isCreateInvCaseOnly = true;
        }

        public List<receipt_detail_history> Data { get; private set; }

        /// <summary>
        /// The LPN flag step runs before the quantity roll-up, and both steps take the same history
        /// rows. An empty list makes both steps do nothing.
        /// </summary>
        public void Exceute(List<receipt_detail_history> data)
        {
            UpdateReceipDetailLpn(data);
            UpdateReceipDetail(data);
        }

        ReceivingGenerateDataProcess generateDataProcess;
        internal void SetGenerateProcess(ReceivingGenerateDataProcess generateDataProcess)
        {
            this.generateDataProcess = generateDataProcess;
        }

        /// <summary>
        /// Runs one query per history row. Rows matching receipt, receipt line and LPN id are
        /// ordered by LINE_ID, and only the first is set to IS_RECEIVED = "Y". Any other rows with
        /// that key stay unchanged, and a history row with no match is skipped.
        /// </summary>
        private void UpdateReceipDetailLpn(List<receipt_detail_history> data)
        {
            data.ForEach(d =>
            {
                var lpn = this.repo.GetQueryableByQuery<receipt_detail_lpn>(x => x.RECEIPT_ID == d.RECEIPT_ID && x.RECEIPT_LINE_ID == d.RECEIPT_LINE_ID && x.LPN_ID == d.LPN_ID, false).OrderBy(x => x.LINE_ID).FirstOrDefault();
                if (lpn != null)
                {
                    lpn.IS_RECEIVED = "Y";
                    autofillService.AutoFillModelData(lpn);
                }
            });
        }

        private void UpdateReceipDetail(List<receipt_detail_history> data)
        {
            var groups = data.GroupBy(d => d.RECEIPT_ID);
            foreach (var gr in groups)
            {
                var lineIDs = gr.Select(d => d.RECEIPT_LINE_ID).Distinct();
                var lpns = repo.GetQueryableByQuery<receipt_detail_lpn>(x => x.RECEIPT_ID == gr.Key && lineIDs.Contains(x.RECEIPT_LINE_ID), false).ToList();
                var details = repo.GetQueryableByQuery<receipt_detail>(x => x.RECEIPT_ID == gr.Key && lineIDs.Contains(x.LINE_ID), false).ToList();
                foreach (var detail in details)//集合中都是RCPT_DTL_NO,所以先找出内层集合再根据LINE_NO筛选赋值,防止出错
                {//直接根据组（LINE_ID）求和
                    detail.PALLETIZED_QTY = lpns.Where(d => d.RECEIPT_LINE_ID == detail.LINE_ID).Sum(d => d.PALLETIZED_QTY);
                    autofillService.AutoFillModelData(detail);
                }
            }
        }
    }
}
