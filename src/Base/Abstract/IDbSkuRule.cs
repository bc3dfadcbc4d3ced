/*
 * Declares IDbSkuRule, an interface with no members to implement.
 */
namespace SCM.WMS7.Service.Base.Abstract
{
    public interface IDbSkuRule
    {
    }
}
