/*
 * Seven inventory query groupings; ByItem is 0 and each later member counts up by one.
 */
namespace SCM.Contract.WMS7.Enum
{
    public enum InventoryQueryTypeEnum
    {
        ByItem,
        ByItemLoc,
        ByItemLot,
        ByItemKeyLot,
        ByLoc_Lot,
        ByLPN,
        ByLOC_LPN,
    }
}
