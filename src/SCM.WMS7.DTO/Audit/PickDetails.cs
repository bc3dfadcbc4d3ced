/*
 * A static class with no members, so it holds nothing and cannot be instantiated.
 */
namespace SCM.WMS7.DTO.Audit
{
    public static class PickDetails
    {
    }
}
