namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// A disassembly line's DISASSEMBLY_DETAIL_STATUS, a code of the system code DisassemblyDetailStatus
    /// (text): a new line is stored as "10" (PutawayStatus.New), so the line's codes are the order's
    /// (DisassemblyOrderStatus): disassembled 70, closed 150.
    /// </summary>
    public static class DisassemblyDetailStatus
    {
        public const int Disassembly = DisassemblyOrderStatus.Disassemlby;
        public const int Closed = DisassemblyOrderStatus.Closed;
    }
}
