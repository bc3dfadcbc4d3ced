namespace SCM.WMS7.DTO.Enum
{
    public enum SkuPieceLocOptimizeAdjStatus
    {
        Adj,
        PartPutawayMove,
        PartSlotting,
        PartPutDownMove,
        Slotting,
        Analysis,
        PutDownMove,
        PutawayMove,
        Open,
        Closed,
        ReplenishmentSettingAdj,
        PartAnalysis,
        PartReplenishmentSettingAdj,
    }
}
