/*
 * A public class that declares no members and holds no data.
 */
namespace SCM.WMS7.Proxy.RFModel
{
    public class UserAllRoleInfo
    {
    }
}
