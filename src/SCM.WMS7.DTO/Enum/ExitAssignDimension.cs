/*
 * Five dimensions numbered 0 to 4; Route is 0 and the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ExitAssignDimension
    {
        Route,
        Wave,
        Task,
        Customer,
        Order,
    }
}
