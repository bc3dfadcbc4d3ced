/*
 * Single-member enum; Double has value 0, which is the enum default.
 */
namespace SCM.WMS7.DTO.Api
{
    public enum LOC_TYPE_SC
    {
        Double,
    }
}
