/*
 * Answers whether a receipt's given step has started or is in progress, using the process record
 * that the cached related data returns for that step.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessStatus
{
    public class ReceiptProcessStatus : IOrderProcessStatus
    {
        private ReceiptRelatedData relatedData;

        public ReceiptProcessStatus(CacheReceiptRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        public bool IsStart(int step)
        {
            var process = relatedData.GetProcess(step);
            // A step counts as started once its record exists and has moved past New. A missing
            // record means not started.
            return process != null && process.PROCESS_STATUS != ProcessStatus.New;
        }

        public bool IsProcessing(int step)
        {
            // A missing record makes this compare null with Processing, which yields false.
            return relatedData.GetProcess(step)?.PROCESS_STATUS == ProcessStatus.Processing;
        }
    }
}
