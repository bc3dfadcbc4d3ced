namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a packing carton (shipping_packing_detail.CARTON_STATUS, stored as numbers; the code
    /// uses the members as int constants), as the code's own status text reads them: '10' 空箱 (New),
    /// '20' 装箱中 (Processing, 工作中), '30' 已封箱 (Complete; the handover also compares a step's
    /// PROCESS_STATUS, complete at 30, with it), '42' 称重 (Weight), '50' 交接 (Hands).
    /// </summary>
    public static class CartonStatus
    {
        public const int New = 10;
        public const int Processing = 20;
        public const int Complete = 30;
        public const int Weight = 42;
        public const int Hands = 50;
    }
}
