/*
 * Declares a remote proxy for a carrier interface. Init binds an interface id and a request. The
 * proxy then fetches a waybill, prints, sets multi-platform data, creates a platform auth helper,
 * or sends data to a target URL and returns the raw string.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.ThreeCarrierInterface.Interface;
using System.Collections.Generic;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// 服务商接口,远程代理
    /// </summary>
    public interface IThreeCarrierInterfaceRemoteProxy
    {
        void Init(string carrierInterfaceId,ThreeCarrierInterfaceDTO request);

        //获取物流面单
        CarrierInterfaceResponse GetWayBill();

        /// <summary>
        /// 打印
        /// </summary>
        void Print();

        /// <summary>
        /// 设置多平台
        /// </summary>
        void SetMultiPlatform(MultiPlatformEditDTO multiPlatform);

        //创建平台授权
        IThreeCarrierECommercePlatformAuth CreateECommercePlatAuth();

        //自定义接口模式用请求类型(post、get、put、delete)请求目标地址获取结果
        string GetThreeInterfaceResult(List<object>data,string targerUrl);


    }
}
