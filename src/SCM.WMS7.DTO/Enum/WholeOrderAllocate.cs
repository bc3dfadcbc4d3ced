/*
 * Names whole-order allocation choices, including removing orders, continuing stockup and full
 * distribution.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum WholeOrderAllocate
    {
        allocate,
        allocateButRemoveOrder,
        onlyRemoveOrder,
        onlyAllocate,
        CarryOnStockup,
        FullDistributionAllocated,
    }
}
