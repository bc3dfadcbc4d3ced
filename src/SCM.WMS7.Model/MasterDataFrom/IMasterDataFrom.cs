/*
 * An interface with no members, so implementing it requires no methods.
 */
namespace SCM.WMS7.Model.MasterDataFrom
{
    public interface IMasterDataFrom
    {
    }
}
