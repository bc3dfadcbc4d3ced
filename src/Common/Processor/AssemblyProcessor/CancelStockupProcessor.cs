/*
 * Removes selected stockup rows from an assembly work order and lowers the stocked quantity on
 * their BOM lines. A caller passes the stockup row GUIDs through SetProcessData, and the BOM lines
 * are resolved lazily from the line ids of those rows. DoProcess first checks that GUIDs were
 * given, that every GUID still exists and that none has been picked or referenced by a pick
 * detail. It then deletes each line's rows and subtracts their total. UpdateOrderInfo recomputes
 * the order's stockup status from the remaining stocked quantities.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI.HttpAspNetCore;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.VAS.OrderStockupProcessor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    /// <summary>
    /// 组装取消备货处理程序
    /// </summary>
    public class CancelStockupProcessor : AssemblyCancelFlowAbstratorProcessor, IAssemblyCancelStockupDataProvide
    {
        /// <summary>
        /// GUIDs of the stockup rows to cancel; set only by SetProcessData.
        /// </summary>
        private List<string> stockupGuids;

        /// <summary>
        /// BOM lines touched by the selected stockup rows; cleared whenever new GUIDs are set.
        /// </summary>
        private List<assembly_bom_detail> processData;

        public CancelStockupProcessor(IWmsWorkContext unity, IAssemblyStockupProcessorFactory assemblyStockupProcessorFactory) : base(unity)
        {
        }

        /// <summary>
        /// 要处理的组装信息
        /// </summary>
        private List<assembly_bom_detail> ProcessData
        {
            get
            {
                if (processData == null)
                {
                    // Several stockup rows on one order line produce a single line id.
                    var allLineIds = relatedData.GetStockups(stockupGuids).Select(n => n.ORDER_LINE_ID).Distinct().ToList();
                    processData = relatedData.GetBomDetails(allLineIds, true);
                }
                return processData;
            }
        }

        /// <summary>
        /// 获取要处理的bom单详情记录
        /// </summary>
        protected override List<assembly_bom_detail> ProcessBomDetails
        {
            get
            {
                return ProcessData;
            }
        }

        public override int Step
        {
            get
            {
                return AssemblyOrderStep.Stockup;
            }
        }

        protected override void DoProcess()
        {
            // All three checks run before any delete, so a failing check leaves every row in
            // place.
            CheckHasProcessData();
            CheckStockupExist();
            CheckCanCancelStockup();
            // Grouping by ORDER_LINE_ID lets each BOM line delete all its selected rows at once
            // and subtract their summed quantity.
            var stockupList = relatedData.GetStockups(stockupGuids).GroupBy(n => n.ORDER_LINE_ID).ToDictionary(n => n.Key, n => n.ToList());

            foreach (var detail in ProcessData)
            {
                // Each BOM line's rows are looked up by its LINE_ID.
                var stockups = stockupList[detail.LINE_ID];
                unitOfWork.Delete(stockups);
                UpdateBomDetail(detail, stockups);
            }
        }

        private void UpdateBomDetail(assembly_bom_detail detail, List<production_stockup_detail> stockups)
        {
            // Stocked 10 minus selected rows totalling 4 leaves 6 and gives PartStockup; rows
            // totalling 10 leave 0 and give New.
            detail.STOCKUP_QTY = detail.STOCKUP_QTY - stockups.Sum(n => n.STOCKUP_QTY);
            detail.STOCKUP_STATUS_SC = (detail.STOCKUP_QTY == 0) ? OrderStockupStatus.New : OrderStockupStatus.PartStockup;
        }

        /// <summary>
        /// 检查是否在处理中
        /// </summary>
        /// <returns></returns>
        protected override bool IsStepProcessing()
        {
            // A processed BOM line with stock still on it keeps the step in progress.
            if (ProcessBomDetails.Any(n => n.STOCKUP_QTY > 0))
            {
                return true;
            }

            // Lines outside the processed set are scanned only when the order has more BOM lines
            // than were processed.
            if (this.AllBomDetails.Count > ProcessBomDetails.Count)
            {
                if (this.AllBomDetails.Any(n => n.STOCKUP_QTY > 0))
                {
                    return true;
                }
            }

            return false;
        }

        protected override void UpdateOrderInfo()
        {
            // With any stock left the order becomes PartStockup; otherwise it returns to New.
            Order.STOCKUP_STATUS_SC = (IsStepProcessing()) ? OrderStockupStatus.PartStockup : OrderStockupStatus.New;
        }

        private void CheckHasProcessData()
        {
            if (stockupGuids.Count == 0)
            {
                throw new BusinessException(string.Format("{0}[{1}]没有需要取消备货的数据".R(), "ASSEMBLY_ID".R(), Order.ASSEMBLY_ID));
            }
        }

        private void CheckStockupExist()
        {
            var stockupList = relatedData.GetStockups(stockupGuids);
            // Three GUIDs with two rows found reports the one missing GUID, comma-joined with any
            // others.
            if (stockupList.Count < stockupGuids.Count)
            {
                var notExistGuids = stockupGuids.Except(stockupList.Select(n => n.GUID)).ToArray();
                throw new BusinessException(string.Format("{0}[{1}]备货明细[{2}]不存在或已删除".R(), "ASSEMBLY_ID".R(), Order.ASSEMBLY_ID, IListExtensions.Plain(notExistGuids, null, ",")));
            }
        }

        private void CheckCanCancelStockup()
        {
            // Rows that already have a picked quantity block the cancel, and their GUIDs are
            // listed in the message.
            var isPick = relatedData.GetStockups(stockupGuids).Where(n => n.PICKED_QTY > 0).ToArray();
            if (isPick.Length > 0)
            {
                var pickedGuids = isPick.Select(n => n.GUID).ToArray();
                throw new BusinessException(string.Format("{0}[{1}]备货明细[{2}]已拣货".R(), "ASSEMBLY_ID".R(), Order.ASSEMBLY_ID, IListExtensions.Plain(pickedGuids, null, ",")));
            }

            // A pick detail pointing to a selected row through STOCKUP_GUID also blocks the
            // cancel.
            var alDetails = relatedData.GetPickDetails().Where(w => stockupGuids.Contains(w.STOCKUP_GUID)).ToList();
            if (alDetails.Count > 0)
            {
                var alGuids = alDetails.Select(n => n.STOCKUP_GUID).Distinct().ToArray();
                throw new BusinessException(string.Format("{0}[{1}]备货明细[{2}]存在分配明细".R(), "ASSEMBLY_ID".R(), Order.ASSEMBLY_ID, IListExtensions.Plain(alGuids, null, ",")));
            }
        }

        public void SetProcessData(List<string> stockupGuids)
        {
            // The BOM list is cleared so the next read rebuilds it from the new GUIDs.
            this.processData = null;
            this.stockupGuids = stockupGuids;
        }
    }
}
