/*
 * Declares an empty static class with no members.
 */
namespace SCM.WMS7.DTO.Edit
{
    public static class UnitofWorkWrap
    {
    }
}
