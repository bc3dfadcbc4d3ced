/*
 * Cancels stock-up records of a disassembly order by deleting the production_stockup_detail rows
 * named in SetProcessData and lowering the order's STOCKUP_QTY by their quantities. DoProcess
 * first requires a non-empty list, requires every GUID to still exist, and requires that no row
 * has picked quantity and no pick line refers to one through STOCKUP_GUID. Any failure throws
 * before anything is deleted. UpdateOrderInfo then sets the stock-up status from the quantity that
 * remains.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    public class CancelStockupProcessor : DisassemblyCancelFlowAbstratorProcessor, IDisassemblyCancelStockupDataProvide
    {
        /// <summary>
        /// GUIDs of the stock-up rows to cancel; only SetProcessData assigns it, so it must be
        /// called before processing.
        /// </summary>
        private List<string> stockupGuids;

        public CancelStockupProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        public override int Step => AssemblyOrderStep.Stockup;

        protected override void DoProcess()
        {
            CheckHasProcessData();
            CheckStockupExist();
            CheckCanCancelStockup();
            // The rows are fetched again after the checks, and the same list drives both the
            // deletion and the quantity subtraction.
            List<production_stockup_detail> stockups = relatedData.GetStockups(stockupGuids);
            unitOfWork.Delete(stockups);
            UpdateStockupQty(stockups);
        }

        /// <summary>
        /// 更新备货数量
        /// </summary>
        /// <param name="stockups">备货</param>
        private void UpdateStockupQty(List<production_stockup_detail> stockups)
        {
            // Example: with an order stock-up quantity of 10, deleting rows of 4 and 6 leaves 0.
            Order.STOCKUP_QTY = Order.STOCKUP_QTY - stockups.Sum(n => n.STOCKUP_QTY);
        }

        protected override bool IsStepProcessing()
        {
            return Order.STOCKUP_QTY > 0;
        }

        protected override void UpdateOrderInfo()
        {
            // Reflects the deletion only when run after DoProcess, since it reads the STOCKUP_QTY
            // that UpdateStockupQty lowered. Any quantity left gives PartStockup, and zero gives
            // New.
            Order.STOCKUP_STATUS_SC = IsStepProcessing() ? OrderStockupStatus.PartStockup : OrderStockupStatus.New;
        }

        /// <summary>
        /// 检查有没有处理数据
        /// </summary>
        private void CheckHasProcessData()
        {
            if (stockupGuids.Count == 0)
            {
                throw new BusinessException(string.Format(R("{0}[{1}]没有需要取消备货的数据"),
                    R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID));
            }
        }

        /// <summary>
        /// 检查备货记录是否存在
        /// </summary>
        private void CheckStockupExist()
        {
            List<production_stockup_detail> stockups = relatedData.GetStockups(stockupGuids);
            // Fewer rows than GUIDs means some are missing; the message lists the GUIDs that were
            // not found.
            if (stockups.Count < stockupGuids.Count)
            {
                string[] notExists = stockupGuids.Except(stockups.Select(n => n.GUID)).ToArray();
                throw new BusinessException(string.Format(R("{0}[{1}]备货明细[{2}]不存在或已删除"),
                    R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID, notExists.Plain()));
            }
        }

        /// <summary>
        /// 判断是需能取消备货的
        /// </summary>
        private void CheckCanCancelStockup()
        {
            production_stockup_detail[] pickDetails = relatedData.GetStockups(stockupGuids).Where(n => n.PICKED_QTY > 0)
                .ToArray();
            if (pickDetails.Length != 0)
            {
                string[] notExists = pickDetails.Select(n => n.GUID).ToArray();
                throw new BusinessException(string.Format(R("{0}[{1}]备货明细[{2}]已拣货"),
                    R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID, notExists.Plain()));
            }

            // A stock-up row already used by a pick line can't be removed; each such GUID is
            // reported once.
            List<disassembly_pick_detail> pickGuids = relatedData.GetPickDetails()
                .Where(w => stockupGuids.Contains(w.STOCKUP_GUID)).ToList();

            if (pickGuids.Count > 0)
            {
                string[] notExists = pickGuids.Select(n => n.STOCKUP_GUID).Distinct()
                    .ToArray();
                throw new BusinessException(string.Format(R("{0}[{1}]备货明细[{2}]存在分配明细"),
                    R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID, notExists.Plain()));
            }
        }


        public void SetProcessData(List<string> stockupGuids)
        {
            this.stockupGuids = stockupGuids;
        }
    }
}
