using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Response;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.RoleManage.DTO;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Carrier waybill and route calls. Use the SetParam overloads and flags first, then
    /// GetWayBill, which takes no arguments.
    /// </summary>
    public interface IThreeCarrierInterfaceService
    {
        #region 属性

        #endregion

        #region 方法
        /// <summary>
        /// 设置参数
        /// </summary>
        /// <param name="packingId">包号</param>
        /// <param name="cartonNo">箱号</param>
        /// <param name="carrierId">承运商ID</param>
        /// <param name="orderId">订单ID</param>
        /// <param name="cartonWeight">包重量</param>
        /// <param name="waveId">波次ID</param>
        /// <param name="isWave">是否按波次</param>
        void SetParam(string packingId, string cartonNo, string carrierId, string orderId, decimal cartonWeight,string waveId, bool isWave,bool isProcessWaybillInfo = true);

        /// <summary>
        /// Stores wave pick data on the instance for a later waybill request.
        /// </summary>
        void SetWavePickCount(int processDataCount, VWavePickTaskDetailList pickTaskModel, DTO.Edit .ShippingOrderEditDTO somaker);

        /// <summary>
        /// Sets all parameters from a single DTO instead of separate values.
        /// </summary>
        void SetParam(ThreeCarrierInterfaceDTO param);

        /// <summary>
        /// whModel and reportVal are optional and stay null when they are not given.
        /// </summary>
        void SetParam(
            CarrierEditDTO carrierModel,
            ShippingOrderEditDTO orderModel,
            OwnerEditDTO ownerModel,
            CarrierInterfaceEditDTO carrierInterface,
            WHConfigQueryDTO whModel = null,
            UDFSettingDTO reportVal = null
            );
        /// <summary>
        /// 获取运单
        /// </summary>
        /// <returns></returns>
        CarrierInterfaceResponse GetWayBill();

        /// <summary>
        /// 获取路由
        /// </summary>
        /// <param name="trackingNumber">面单号</param>
        /// <param name="carrierId">承运商ID</param>
        /// <param name="phone">电话（ZJS要求传电话）</param>
        /// <returns></returns>
        List<RouteItem> GetRoute(string trackingNumber, string carrierId, string phone);
        /// <summary>
        /// 设置是否波次或者单号
        /// </summary>
        /// <param name="IsWaveOrOrder"></param>
        void SetIsWaveOrOrder(bool IsWaveOrOrder);

        /// <summary>
        /// 转化为返回JSON对象
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        WayBillResponseDTO ToWayBillResponse(CarrierInterfaceResponse response);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 触发三方接口
        /// </summary>
        /// <param name="data"></param>
        /// <param name="targerUrl"></param>
        /// <returns></returns>
        string GetThreeInterfaceResult(List<object> data, string targerUrl);
#endif

        /// <summary>
        /// 设置是否记录运单号
        /// </summary>
        /// <param name="isRecoredWaybillNo"></param>
        void SetIsRecoredWaybillNo(bool isRecoredWaybillNo);
        #endregion
    }
}
