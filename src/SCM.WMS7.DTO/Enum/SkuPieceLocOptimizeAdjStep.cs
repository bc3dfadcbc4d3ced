namespace SCM.WMS7.DTO.Enum
{
    /// <summary>Step codes of a piece-location optimization adjustment (int), compared with the step codes: Open is 10, as SkuPieceLocOptimizeAdjStatus.Open.</summary>
    public static class SkuPieceLocOptimizeAdjStep
    {
        public const int Open = 10;
    }
}
