/*
 * CloseDevicePutaway is 0, InvenotyPutaway 1 and NormalPutaway 2; CloseDevicePutaway is the
 * default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum LpnReturnLocTypeNew
    {
        CloseDevicePutaway,
        InvenotyPutaway,
        NormalPutaway,
    }
}
