namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Names the triggers and modes for generating waves, such as after allocation, after stockup,
    /// immediately or by pay time; values follow declared order from zero.
    /// </summary>
    public enum WaveGenerateTime
    {
        PartAllocatePlanFinish,
        WaveByOrdernumber,
        ShipDockOrderNumberWave,
        OrderTimeAndSkuQtyWave,
        AllocatePlanFinish,
        PartAllocateGenWaveIndeed,
        IfInsufficiesGenWaveIndeedFinish,
        AfterStockup,
        Automactic,
        Cancellable,
        Chaos,
        Immediately,
        PayTime,
        PlacedOrder,
        PreAllocate,
        SplitWave,
        VisualAllocatable,
    }
}
