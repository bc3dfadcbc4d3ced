/*
 * Wx video waybill API: set the base url, get an access token from an app id and secret, then pass
 * the token and a delivery id to read accounts or print templates.
 */
using SCM.WMS7.DTO.Api.WxVideo;
using System.Collections.Generic;

namespace SCM.WMS7.Service.ThreeCarrierInterface.Interface
{
    /// <summary>
    /// 微信视频号 电子面单api接口
    /// </summary>
    public interface IWxVideoApi
    {
        void SetApiBaseUrlUrl(string apiBaseUrl);

        string GetAccessToken(string appId, string secret);

        List<WxVideoAccount> GetAcccount(string accessToken,string deliveryId);

        List<WxVideoPrintTotalTemplate> GetTemplate(string accessToken, string deliveryId);
    }
}
