/*
 * Double is 0 and the default; Single is 1.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum LocationCategory
    {
        Double,
        Single,
    }
}
