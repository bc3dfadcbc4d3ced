/*
 * Declares an empty static class that defines no members.
 */
namespace SCM.WMS7.DTO.Command.PackInfo
{
    public static class OrderDetail
    {
    }
}
