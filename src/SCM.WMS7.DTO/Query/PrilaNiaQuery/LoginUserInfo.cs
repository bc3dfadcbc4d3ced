/*
 * Declares LoginUserInfo with no members, so an instance carries no data.
 */
namespace SCM.WMS7.DTO.Query.PrilaNiaQuery
{
    public class LoginUserInfo
    {
    }
}
