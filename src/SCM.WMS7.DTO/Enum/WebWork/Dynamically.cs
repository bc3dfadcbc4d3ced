/*
 * Declares an empty static class that has no fields or methods.
 */
namespace SCM.WMS7.DTO.Enum.WebWork
{
    public static class Dynamically
    {
    }
}
