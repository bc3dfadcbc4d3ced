/*
 * PICKING is 0 and the default; the last three members have non-ASCII names.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum AssignLocConvergeMode
    {
        PICKING,
        A,
        AssignAtwaveAdd,
        客户自动加单成功合流口,
        波次自定义合流口,
        客户自定义合流口,
    }
}
