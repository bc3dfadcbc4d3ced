/*
 * A static class with no members, so it offers nothing to call.
 */
namespace SCM.WMS7.DTO.VAS.DriveInLOC
{
    public static class ExecList
    {
    }
}
