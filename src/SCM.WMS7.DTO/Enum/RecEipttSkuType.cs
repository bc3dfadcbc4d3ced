/*
 * GENERAL_GOODS is 0 and the default; SKU_PROPERTY_OK is 1.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum RecEipttSkuType
    {
        GENERAL_GOODS,
        SKU_PROPERTY_OK,
    }
}
