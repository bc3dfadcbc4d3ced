namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers. The code uses the members as int constants and also declares
    /// variables of this type, so it is a value type that converts to and from int.
    /// The steps are the code's own: DisassemblyService.UpdateOrderStatus takes the step (allocate 30, pick 50,
    /// disassemble 70, putaway 90) and finds the order's status row of that code, and the order's status rows are made
    /// for every code but the part codes 20, 40, 60 and 80 (DisassemblyService.AddDisassemblyOrder2,
    /// DisassemblyOrderProcessService.GenerateStatus); a customer's query counts 70 and above as disassembled
    /// (LFService.13). OrderCreated ... OrderClosed, which nothing in the build reads, take codes of their own.
    /// </summary>
    public struct DisassemblyOrderStatus
    {
        public const int New = 10;
        public const int PartAllocated = 20;
        public const int PartPicked = 40;
        public const int Allocated = 30;
        public const int PartDisassemlby = 60;
        public const int Picked = 50;
        public const int Closed = 150;
        public const int PartPutaway = 80;
        public const int Disassemlby = 70;
        public const int Canceled = 160;
        public const int OrderCreated = 170;
        public const int OrderVoided = 180;
        public const int OrderDisabled = 190;
        public const int OrderClosed = 200;
        public const int PutawayPart = 100;
        public const int Cancelled = 110;
        public const int Putaway = 90;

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
