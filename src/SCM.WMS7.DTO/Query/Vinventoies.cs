/*
 * Declares an empty static class, which cannot be instantiated and has no members.
 */
namespace SCM.WMS7.DTO.Query
{
    public static class Vinventoies
    {
    }
}
