/*
 * A static class with no members, so it cannot be instantiated.
 */
namespace SCM.WMS7.DTO.Base.Output
{
    public static class DALVEREX
    {
    }
}
