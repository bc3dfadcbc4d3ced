/*
 * Declares a static class with no constants, so it cannot be instantiated.
 */
namespace SCM.WMS7.DTO.Query.RWTasks
{
    public static class OrderTypeConst
    {
    }
}
