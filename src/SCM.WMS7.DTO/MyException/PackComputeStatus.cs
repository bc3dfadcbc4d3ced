/*
 * Two status values: xjts is 0 and the default, and GetDBStatus is 1.
 */
namespace SCM.WMS7.DTO.MyException
{
    public enum PackComputeStatus
    {
        xjts,
        GetDBStatus,
    }
}
