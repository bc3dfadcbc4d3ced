/*
 * A one-member enum; 复核 is 0 and the default value.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum SHIPPING_SERIAL_STATUS
    {
        复核,
    }
}
