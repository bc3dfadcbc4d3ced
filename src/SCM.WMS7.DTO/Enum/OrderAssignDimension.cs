/*
 * Area is 0 and the default; 按区 is 1.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum OrderAssignDimension
    {
        Area,
        按区,
    }
}
