/*
 * Declares an empty static class, so it cannot be instantiated and holds nothing.
 */
namespace SCM.WMS7.DTO.Other
{
    public static class OtherHandler
    {
    }
}
