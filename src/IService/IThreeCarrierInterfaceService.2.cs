/*
 * Declares access to third-party carrier interfaces: waybill requests, route tracking and raw
 * calls to a target URL. Parameters arrive through three SetParam overloads and several flag
 * setters, none of which return anything. GetWayBill takes no arguments, so the SetParam and flag
 * calls have to come first on the same instance. ToWayBillResponse converts the
 * CarrierInterfaceResponse that GetWayBill returns into a WayBillResponseDTO.
 */
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Response;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IThreeCarrierInterfaceService
    {
        /// <summary>
        /// 设置参数（活动）
        /// </summary>
        /// <param name="packingId"></param>
        /// <param name="cartonNo"></param>
        /// <param name="carrierId"></param>
        void SetParam(string packingId, string cartonNo, string carrierId, string orderId, decimal cartonWeight, string waveId, bool isWave, bool isProcessWaybillInfo = true);
        /// <summary>
        /// 设置波次拣货捡货的总数量
        /// </summary>
        /// <param name="processDataCount"></param>
        /// <param name="pickTaskModel"></param>
        /// <param name="somaker"></param>
        void SetWavePickCount(int processDataCount, VWavePickTaskDetailList pickTaskModel, ShippingOrderEditDTO somaker);
        /// <summary>
        /// 设置参数（运单信息接口）【已忽略属性：OwnerId】
        /// </summary>
        /// <param name="param"></param>
        void SetParam(ThreeCarrierInterfaceDTO param);

        /// <summary>
        /// This overload takes carrier, order, owner and carrier-interface edit DTOs; the warehouse
        /// config and the report UDF settings default to null.
        /// </summary>
        void SetParam(CarrierEditDTO carrierModel, ShippingOrderEditDTO orderModel, OwnerEditDTO ownerModel, CarrierInterfaceEditDTO carrierInterface, WHConfigQueryDTO whModel =null, UDFSettingDTO reportVal=null);

        /// <summary>
        /// Has no inputs of its own, so set the parameters first.
        /// </summary>
        CarrierInterfaceResponse GetWayBill();

        /// <summary>
        /// 追踪路由
        /// </summary>
        /// <param name="trackingNumber">运单号</param>
        /// <param name="carrierId">承运商Id</param>
        /// <param name="phone">手机号</param>
        /// <returns></returns>
        List<RouteItem> GetRoute(string trackingNumber, string carrierId, string phone);
        /// <summary>
        /// A flag setter with no return value; the parameter name is used as declared.
        /// </summary>
        void SetIsWaveOrOrder(bool IsWaveOrOrder);

        WayBillResponseDTO ToWayBillResponse(CarrierInterfaceResponse response);

        /// <summary>
        /// Takes a list of objects and a target URL and returns the result as a string; the
        /// parameter name is used as declared.
        /// </summary>
        string GetThreeInterfaceResult(List<object> data, string targerUrl);
        /// <summary>
        /// Another flag setter that affects only later calls on this instance.
        /// </summary>
        void SetIsRecoredWaybillNo(bool isRecoredWaybillNo);
    }
}
