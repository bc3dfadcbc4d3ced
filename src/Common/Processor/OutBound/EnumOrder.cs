namespace SCM.WMS7.Service.Common.Processor.OutBound
{
    public static class EnumOrder
    {
        /// <summary>Inventory serial statuses (inv_serial.SERIAL_STATUS).</summary>
        public static class InvSerialStatus
        {
            /// <summary>A serial in stock as created (10, the status new serials get, as at src/InvInfoService.SaveChargeCost.cs:360).</summary>
            public const int Normal = SCM.WMS7.DTO.Enum.InvSerialStatus.New;
        }
    }
}
