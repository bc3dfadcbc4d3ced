/*
 * Declares a platform authorization step with one parameterless AuthorizeToken call that returns
 * nothing.
 */
using SCM.WMS7.DTO.Client.ECommercePlatform;
using SCM.WMS7.DTO.Client.PlatformAuth;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public interface IThreeCarrierECommercePlatformAuth
    {
        void AuthorizeToken();
    }
}
