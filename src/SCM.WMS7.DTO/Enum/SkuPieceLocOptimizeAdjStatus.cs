namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status (and step) codes of a piece-location optimisation order (sku_piece_loc_optimize_adj.EXECUTE_STATUS,
    /// an int column). The steps run in the order ProcessStepManager lists them - analysis,
    /// adjustment, put-down move, put-away move, slotting, replenishment-setting adjustment - and
    /// take codes in that order on the project's scale (open 10, a step's part status 5 below it,
    /// closed 150).
    /// </summary>
    public static class SkuPieceLocOptimizeAdjStatus
    {
        public const int Open = 10;
        public const int PartAnalysis = 15;
        public const int Analysis = 20;
        public const int Adj = 30;
        public const int PartPutDownMove = 35;
        public const int PutDownMove = 40;
        public const int PartPutawayMove = 45;
        public const int PutawayMove = 50;
        public const int PartSlotting = 55;
        public const int Slotting = 60;
        public const int PartReplenishmentSettingAdj = 65;
        public const int ReplenishmentSettingAdj = 70;
        public const int Closed = 150;
    }
}
