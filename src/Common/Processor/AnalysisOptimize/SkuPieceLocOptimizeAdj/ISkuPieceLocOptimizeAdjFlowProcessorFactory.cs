/*
 * Factory that returns the SkuPieceLocOptimizeAdj flow processor for a given step number.
 */
namespace SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj
{
    public interface ISkuPieceLocOptimizeAdjFlowProcessorFactory
    {
        ISkuPieceLocOptimizeAdjFlowProcessor CreateProcess(int step);
    }
}
