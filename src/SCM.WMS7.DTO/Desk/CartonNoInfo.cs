/*
 * Declares CartonNoInfo with no members, so an instance carries no data.
 */
namespace SCM.WMS7.DTO.Desk
{
    public class CartonNoInfo
    {
    }
}
