/*
 * Declares an enum with no named members, so its default value 0 has no name.
 */
namespace SCM.WMS7.DTO.ShipOut
{
    public enum WmsEnum
    {
    }
}
