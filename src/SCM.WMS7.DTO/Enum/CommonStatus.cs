namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers. The code uses the members as int constants and also declares
    /// variables of this type, so it is a value type that converts to and from int.
    /// Open is read as a shipping container's open status beside PartialPicked 25 and Picked 30 (the
    /// container's 10, ShippingContainerStatus.Open) and Available as a free consolidation location (the
    /// location's "10 空闲"), so both are 10.
    /// </summary>
    public struct CommonStatus
    {
        public const int Cancelled = 160;
        public const int New = 10;
        public const int Closed = 150;
        public const int WaitAudit = 20;
        public const int Submited = 40;
        public const int Picked = 30;
        public const int PartialPicked = 25;
        public const int Open = 10;
        public const int Available = 10;

        private readonly int _value;

        public CommonStatus(int value)
        {
            _value = value;
        }

        public static implicit operator int(CommonStatus status) => status._value;

        public static implicit operator CommonStatus(int value) => new CommonStatus(value);

        public override string ToString() => _value.ToString();
    }
}
