/*
 * A one-member enum; 已出库 is 0 and the default value.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum SERIAL_STATUS
    {
        已出库,
    }
}
