/*
 * Runs the QC processing and repair logic as the receipt's QC step.
 */
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor.QC
{
    public class ReceivedQcProcessor : QcProcessor
    {
        public ReceivedQcProcessor(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        public override int Step => ReceiptStep.Qc;
    }
}
