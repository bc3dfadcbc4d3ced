namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status or step codes of OrderOptionStep (an int column: the code compares, assigns and passes the
    /// members as ints). Values follow the status scale the code shows for orders and receipts
    /// (New 10, allocated 20, picked 30, reviewed 40, shipped 60, closed 150, cancelled 160);
    /// Stockup is the stock-up step, which is not the allocation step 20 (UpdateShippingOrderProcess and ProcessStepManager
    /// treat it apart): 80, the step the stock-up processor stamps (StockupProcessor.Step is WaveStatus.Stockup), a wave's
    /// stock-up row in wave_status (OutboundInfoService.85.cs) and the step whose start lets stock-up lines be assigned
    /// (LorrovexService.TallyWorkOrderAndSkuAnalysis.cs, EXECUTE_OPSTEP_SC == 80). Wave, ShippingHandovered, Entering, OT, Preallocate, CheckDone,
    /// PickedDone, WaveFinished and PackDone have no code on that scale and take distinct values from 200.
    /// </summary>
    public static class OrderOptionStep
    {
        public const int Closed = 150;
        public const int Shipping = 60;
        public const int Pick = 30;
        public const int Allocate = 20;
        public const int Review = 40;
        public const int Wave = 200;
        public const int Cancelled = 160;
        public const int New = 10;
        public const int Stockup = 80;
        public const int Loading = 50;
        public const int Weight = 42;
        public const int Hands = 52;
        public const int ShippingHandovered = 210;
        public const int ReviewCompleted = 40;
        public const int Picked = 30;
        public const int Allocated = 20;
        public const int Entering = 220;
        public const int OT = 230;
        public const int Preallocate = 240;
        public const int Created = 10;
        public const int CheckDone = 250;
        public const int PickedDone = 260;
        public const int WaveFinished = 270;
        public const int PackDone = 280;
    }
}
