/*
 * Seven settings numbered 0 to 6; Product is 0 and RESTRICT_TRACKING_PROPERTIES is 6.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ReplenishmentEditSetting
    {
        Product,
        FulfillmentUoM,
        TO_LOC,
        FROM_LPN,
        REPLENISHMENT_QUANTITY,
        PROHIBIT_EDIT,
        RESTRICT_TRACKING_PROPERTIES,
    }
}
