using SCM.WMS7.DTO.Api.WxVideo;
using System.Collections.Generic;

namespace SCM.WMS7.Service.ThreeCarrierInterface.Interface
{
    /// <summary>
    /// 微信视频号服务商电子面单服务
    /// </summary>
    public interface IWxVideoApi
    {
        /// <summary>
        /// Set before other calls; GetAccessToken's result is the token the other two methods take.
        /// </summary>
        void SetApiBaseUrlUrl(string apiBaseUrl);
        /// <summary>
        /// 获取电子面单账号接口 获取accessToken
        /// </summary>
        string GetAccessToken(string appId, string secret);

        /// <summary>
        /// 获取电子面单账号接口
        /// </summary>
        List<WxVideoAccount> GetAcccount(string accessToken, string deliveryId);

        /// <summary>
        /// 获取打印物流面单 标准模板接口
        /// </summary>
        List<WxVideoPrintTotalTemplate> GetTemplate(string accessToken, string deliveryId);
    }
}
