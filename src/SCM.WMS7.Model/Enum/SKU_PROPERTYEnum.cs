/*
 * Enumerates one SKU property value, OK, numbered 0.
 */
namespace SCM.WMS7.Model.Enum
{
    public enum SKU_PROPERTYEnum
    {
        OK,
    }
}
