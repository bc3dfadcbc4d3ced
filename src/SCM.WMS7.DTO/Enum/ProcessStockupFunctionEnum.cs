/*
 * Fourteen functions numbered 0 to 13; Default is 3, yet default(ProcessStockupFunctionEnum) is
 * LEGACY_CREATE_HOLD at 0, so an unset field does not read as Default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ProcessStockupFunctionEnum
    {
        LEGACY_CREATE_HOLD,
        AllocateUpdateAvailableQtyNoTask,
        SkuBookStock,
        Default,
        ALLOCATION,
        AllocateVinventory,
        OutboundAllocate,
        TRANSFER_OUT,
        InvTransferAllocate,
        SubtractStockupQty,
        EditIp,
        Out,
        LockStockup,
        InventoryQuery,
    }
}
