/*
 * String names for disassembly order operations (create, stock up, confirm stock up, cancel pick,
 * close); each value equals its name.
 */
namespace SCM.WMS7.DTO.Other.InventoryOperation
{
    public static class DisassemblyOrderOperationDesc
    {
        public const string CancelPick = "CancelPick";
        public const string Stockup = "Stockup";
        public const string StockupConfirm = "StockupConfirm";
        public const string Close = "Close";
        public const string Create = "Create";
    }
}
