/*
 * Carrier interface proxy: Init takes a carrier interface id and a request, GetWayBill returns a
 * CarrierInterfaceResponse, and Print takes nothing. SetMultiPlatform and CreateECommercePlatAuth
 * round it out, along with GetThreeInterfaceResult, which takes an object list and a target url
 * and returns a string.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using System.Collections.Generic;
namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public interface IThreeCarrierInterfaceRemoteProxy
    {
        void Init(string carrierInterfaceId,ThreeCarrierInterfaceDTO request);

        /// <summary>
        /// 获取物流3.0 面单
        /// </summary>
        /// <returns></returns>
        CarrierInterfaceResponse GetWayBill();

        void Print();

        void SetMultiPlatform(MultiPlatformEditDTO multiPlatform);

        IThreeCarrierECommercePlatformAuth CreateECommercePlatAuth();

        string GetThreeInterfaceResult(List<object> data, string targerUrl);
    }
}
