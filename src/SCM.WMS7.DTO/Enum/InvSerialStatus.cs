namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class InvSerialStatus
    {
        public const int New = 10;
        public const int Shipped = 60;
        public const int SerialActive = 20;
        public const int WaitingShipping = 30;
        public const int WaitShipping = 40;
        public const int SHIP = 50;
        public const int Hold = 70;
        public const int Open = 80;
        public const int Freeze = 90;
        public const int 正常 = 100;
    }
}
