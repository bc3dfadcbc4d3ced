namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers. The code uses the members as int constants and also declares
    /// variables of this type, so it is a value type that converts to and from int.
    /// </summary>
    public struct DisassemblyOrderStatus
    {
        public const int New = 10;
        public const int PartAllocated = 15;
        public const int PartPicked = 25;
        public const int Allocated = 20;
        public const int PartDisassemlby = 35;
        public const int Picked = 30;
        public const int Closed = 150;
        public const int PartPutaway = 55;
        public const int Disassemlby = 40;
        public const int Canceled = 160;
        public const int OrderCreated = 50;
        public const int OrderVoided = 70;
        public const int OrderDisabled = 80;
        public const int OrderClosed = 90;
        public const int PutawayPart = 100;
        public const int Cancelled = 110;
        public const int Putaway = 60;

        private readonly int _value;

        public DisassemblyOrderStatus(int value)
        {
            _value = value;
        }

        public static implicit operator int(DisassemblyOrderStatus status) => status._value;

        public static implicit operator DisassemblyOrderStatus(int value) => new DisassemblyOrderStatus(value);

        public override string ToString() => _value.ToString();
    }
}
