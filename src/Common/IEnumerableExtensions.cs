/*
 * Declares IEnumerableExtensions, an interface with no members to implement.
 */
namespace SCM.WMS7.Service.Common
{
    public interface IEnumerableExtensions
    {
    }
}
