/*
 * The two members have non-ASCII names and values 0 and 1; the first one is the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum AssignPortResult
    {
        阻断,
        强制放行,
    }
}
