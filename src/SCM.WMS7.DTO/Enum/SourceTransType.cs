/*
 * Lists source transaction codes as string constants. Each value equals its member name, and most
 * come in Add and Sub pairs; AdjAdd has no Sub partner. Because they are const fields, the values
 * are copied into calling code at compile time, so a changed value reaches callers only after
 * those callers are rebuilt.
 */
namespace SCM.WMS7.DTO.Enum
{
    /// <summary>The source transaction types of inventory transactions (inv_trans.SOURCE_TRANS_TYPE, e.g. "ReceiptAdd").</summary>
    public static class SourceTransType
    {
        public const string AssemblyAdd = "AssemblyAdd";
        public const string AssemblySub = "AssemblySub";
        public const string ShippingAdd = "ShippingAdd";
        public const string RPickSub = "RPickSub";
        public const string RPickAdd = "RPickAdd";
        public const string MoveSub = "MoveSub";
        public const string MoveAdd = "MoveAdd";
        public const string AdjAdd = "AdjAdd";
        public const string DisassemblyAdd = "DisassemblyAdd";
        public const string DisassemblySub = "DisassemblySub";
        /// <summary>
        /// The casing differs from DisassemblyAdd above, and ordinal string comparison is
        /// case-sensitive, so these two codes never match each other.
        /// </summary>
        public const string RDisAssemblyAdd = "RDisAssemblyAdd";
        public const string RDisAssemblySub = "RDisAssemblySub";
        public const string HoldSub = "HoldSub";
        public const string HoldAdd = "HoldAdd";
        public const string ReceiptSub = "ReceiptSub";
        public const string ReceiptAdd = "ReceiptAdd";
        public const string ShippingSub = "ShippingSub";
        public const string TransferSub = "TransferSub";
        public const string TransferAdd = "TransferAdd";
        public const string OTransferSub = "OTransferSub";
        public const string OTransferAdd = "OTransferAdd";
        public const string VASSub = "VASSub";
        public const string VASAdd = "VASAdd";
    }
}
