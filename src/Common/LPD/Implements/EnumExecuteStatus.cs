/*
 * Declares EnumExecuteStatus, an enum whose single member Confirmed has value zero.
 */
namespace SCM.WMS7.Service.Common.LPD.Implements
{
    public enum EnumExecuteStatus
    {
        Confirmed,
    }
}
