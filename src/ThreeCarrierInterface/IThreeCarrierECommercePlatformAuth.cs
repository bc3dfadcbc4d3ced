/*
 * One parameterless, void AuthorizeToken call for an e-commerce platform.
 */
namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// 电商平台授权接口
    /// </summary>
    public interface IThreeCarrierECommercePlatformAuth
    {
        void AuthorizeToken();
    }
}
