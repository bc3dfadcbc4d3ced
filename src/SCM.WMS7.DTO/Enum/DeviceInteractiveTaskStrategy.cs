namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// How a device task strategy groups its data: the suffix of the strategy class
    /// (DeviceInteractive{Module}{Operation}Strategy{suffix}) that DeviceInteractiveStrategyFactory makes.
    /// </summary>
    public enum DeviceInteractiveTaskStrategy
    {
        All,
        PerOrder,
        PerRecord,
    }
}
