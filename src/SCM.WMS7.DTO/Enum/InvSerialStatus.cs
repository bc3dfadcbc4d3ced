namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// New 10 is the serial in stock: InvSerialManagerService calls it 正常 ("非正常或冻结状态不允许删除"
    /// beside New and Freeze), and the receipt's serial check refuses the serials still in stock at
    /// New (BaseInfoService.15, the same Processor_Serial_000002 that CheckReceiptSerialService gives). Freeze 20: a serial is deleted only at 10 or 20 (InvInfoService.19) as at
    /// New or Freeze, and a serial hold writes 20 and its release 10 (LpnewSerialService). Shipped 60,
    /// isolated (Hold) 70 and SHIP 50 are what the customer services write.
    /// </summary>
    public static class InvSerialStatus
    {
        public const int New = 10;
        public const int Shipped = 60;
        public const int WaitingShipping = 30;
        public const int WaitShipping = 40;
        public const int SHIP = 50;
        public const int Hold = 70;
        public const int Open = 80;
        public const int Freeze = 20;
    }
}
