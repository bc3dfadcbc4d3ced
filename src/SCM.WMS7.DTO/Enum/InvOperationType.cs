/*
 * Inventory operation codes held as const strings equal to their names; const values are compiled
 * into callers, so changing one needs those callers rebuilt.
 */
namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Codes stored as text; the code uses the members as string constants.
    /// </summary>
    public static class InvOperationType
    {
        public const string PutawayTask = "PutawayTask";
        public const string Putaway = "Putaway";
        public const string Allocate = "Allocate";
        public const string MoveConfirm = "MoveConfirm";
        public const string ReceiptReceiving = "ReceiptReceiving";
        public const string Shipping = "Shipping";
        public const string Pick = "Pick";
        public const string MoveAllocate = "MoveAllocate";
        public const string Move = "Move";
        public const string TransferAllocate = "TransferAllocate";
        public const string TransferConfirm = "TransferConfirm";
        public const string Adj = "Adj";
        /// <summary>
        /// Transfer, TransferAllocate, TransferConfirm and TransferPickConfirm share a stem, so a
        /// StartsWith or Contains test on Transfer matches all four; compare whole strings.
        /// </summary>
        public const string Transfer = "Transfer";
        public const string Received = "Received";
        public const string Hold = "Hold";
        public const string TransferPickConfirm = "TransferPickConfirm";
    }
}
