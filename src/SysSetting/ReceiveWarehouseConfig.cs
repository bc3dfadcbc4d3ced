namespace SCM.WMS7.Service.SysSetting
{
    /// <summary>Codes of the receiving warehouse's settings.</summary>
    public static class ReceiveWarehouseConfig
    {
        public const string CompleteDZeroReceivingShipOut = "CompleteDZeroReceivingShipOut";
    }
}
