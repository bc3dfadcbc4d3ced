/*
 * Names the target location kinds for SKU replenishment; members take the values zero to nine in
 * declared order.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum SkuReplenishmentToLocType
    {
        FullPallet,
        Pick,
        Specified,
        GetPlacehoder,
        Fixed,
        Rule,
        Tray,
        Dynamic,
        LocGroup,
        PICKZONE,
    }
}
