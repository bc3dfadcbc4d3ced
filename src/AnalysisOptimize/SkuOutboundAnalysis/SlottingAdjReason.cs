namespace SCM.WMS7.Service.AnalysisOptimize.SkuOutboundAnalysis
{
    /// <summary>Why a slotting adjustment was raised (stored as its ordinal code).</summary>
    public enum SlottingAdjReason
    {
        PieceLocOptimizeAsyn,
    }
}
