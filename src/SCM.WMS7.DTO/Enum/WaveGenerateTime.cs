namespace SCM.WMS7.DTO.Enum
{
    public enum WaveGenerateTime
    {
        PartAllocatePlanFinish,
        WaveByOrdernumber,
        ShipDockOrderNumberWave,
        OrderTimeAndSkuQtyWave,
        AllocatePlanFinish,
        PartAllocateGenWaveIndeed,
        IfInsufficiesGenWaveIndeedFinish,
    }
}
