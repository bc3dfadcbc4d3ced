/*
 * Creates the SKU piece location optimize adjustment flow processor for a step number.
 */
namespace SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj
{
    public interface ISkuPieceLocOptimizeAdjFlowProcessorFactory
    {
        ISkuPieceLocOptimizeAdjFlowProcessor CreateProcess(int step);
    }

}
