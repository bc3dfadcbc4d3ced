/*
 * 执行完成 is 0 and 未比对 is 1, so the default is 执行完成.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum InvCompareStatus
    {
        执行完成,
        未比对,
    }
}
