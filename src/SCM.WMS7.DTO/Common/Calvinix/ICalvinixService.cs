/*
 * Declares an empty interface, so implementing it requires no members.
 */
namespace SCM.WMS7.DTO.Common.Calvinix
{
    public interface ICalvinixService
    {
    }
}
