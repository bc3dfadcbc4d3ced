/*
 * NOT_SET is 7, not 0, so an unset field of this type reads as OrderDetail rather than NOT_SET.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum AllocatedLevel
    {
        OrderDetail,
        Inaction,
        LevelCustomer,
        Order,
        Customer,
        StoreId,
        ByBottomHeightLevelBatch,
        NOT_SET,
    }
}
