/*
 * Six source types numbered 0 to 5; Shipping is 0 and the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum FromOrderType
    {
        Shipping,
        Warehouse,
        CREATE_ORDER,
        TOB_PURCHASE,
        COSO,
        COTN,
    }
}
