/*
 * Six property types numbered 0 to 5; Normal is 0 and the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum SkuPropertyType
    {
        Normal,
        Hold,
        Damaged,
        Qualified,
        Unqualified,
        Common,
    }
}
