/*
 * An empty class with no members, so its instances carry no data.
 */
namespace SCM.WMS7.DTO.Table
{
    public class UserIdentity
    {
    }
}
