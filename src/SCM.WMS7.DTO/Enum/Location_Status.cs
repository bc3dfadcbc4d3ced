/*
 * A one-member enum; OK is 0 and the default value.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum Location_Status
    {
        OK,
    }
}
