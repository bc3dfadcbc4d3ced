/*
 * Forwards warehouse-side appointment and dock operations to the AMS service through two
 * transports. Some methods post with ApiClient.AmsPost, passing the AMS base URL and the current
 * user's session ID. On failure they either return null or throw BusinessException carrying the
 * server message. The others build a Qt2Api from the logged-in user and return its Call result
 * directly. The two search methods set the sort to CreatedDate descending when no sort field is
 * given, and the time-window search writes the server's paging back into the caller's parameters.
 */
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO;
using System.Collections.Generic;
using SCM.WMS7.Proxy.ApiDataDTO;
using SCM.WMS7.Proxy.ApiClientEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Cloud.DTO.CommonData;
using SCM.Message.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.RENLAVIA;
using SCM.WMS7.DTO.CustomsDeclaration.RALBENO;

namespace SCM.WMS7.Proxy.ThirdParty
{
    /// <summary>
    /// AMS接口连接类，业务部分
    /// </summary>
    public class SCMAMSClinet
    {
        /// <summary>
        /// Built once when the type is initialized; every caller of GetInstance receives this same
        /// object, and the class has no other fields to share.
        /// </summary>
        private static readonly SCMAMSClinet instance = new SCMAMSClinet();

        /// <summary>
        /// Private so the static field is the only place an instance can come from.
        /// </summary>
        private SCMAMSClinet() { }

        public static SCMAMSClinet GetInstance()
        {
            return instance;
        }


        #region AMS程序专用接口
        /// <summary>
        ///  根据SysID创建MSG,并获取系统Token
        /// </summary>
        /// <param name="ssid"></param>
        /// <returns></returns>
        public AMSTokentDTO GetTokenBySsid(string ssid)
        {
            // The OMS URL is used whenever it is non-null; the AMS URL is only a fallback for
            // null, so an empty OMS URL would still be chosen. The ssid is sent both inside the
            // body object and as the last argument.
            var result = ApiClient.AmsGetTokenPost<AMSTokentDTO, object>(PublicConst.SCMOMSApiUrl?? PublicConst.SCMAMSApiUrl, "SCMBaseService/GetTokenBySsid", new { ssid },ssid );
            // A failed call yields null rather than an exception, so callers have to check the
            // result.
            if (result.Success)
                return result.v;
            else
                return null;
        }

        /// <summary>
        /// 获取月台信息
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<AMSDockQuertDTO> GetDockList(SearchParameters seachParameters)
        {
            // PageInfo must not be null here. With no sort field the query is ordered newest-first
            // by CreatedDate; a caller-supplied field keeps its own direction. The default is
            // written into the caller's own object, so it persists after the call.
            if (string.IsNullOrEmpty(seachParameters.PageInfo.SortField))
            {
                seachParameters.PageInfo.SortField = "CreatedDate";
                seachParameters.PageInfo.SortDirection = "DESC";
            }
            // The Qt2Api is bound to the logged-in user when created, and only ListValue of the
            // returned page is handed back, so the server's paging data is not passed on.
            Qt2Api api = new Qt2Api(UserContext.GetLoginUser());
            return api.Call<SearchParameters, PageResult<AMSDockQuertDTO>>("SCMAppointmentService/GetDockList", seachParameters, 6000).ListValue;
        }

        /// <summary>
        /// 查询预约信息
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<AMSDockWindowDetailQuertDTO> GetTimeWindowDetailList(SearchParameters seachParameters)
        {
            // Same default ordering rule as GetDockList.
            if (string.IsNullOrEmpty(seachParameters.PageInfo.SortField))
            {
                seachParameters.PageInfo.SortField = "CreatedDate";
                seachParameters.PageInfo.SortDirection = "DESC";
            }
            // Posted with the current session ID rather than through Qt2Api.
            var result = ApiClient.AmsPost<PageResult<AMSDockWindowDetailQuertDTO>, SearchParameters>(PublicConst.SCMAMSApiUrl, "/SCMAppointmentService/GetTimeWindowDetailList", UserContext.GetUserSessionID(), seachParameters);
            if (result.Success)
            {
                // The server's page info replaces the caller's, so afterwards the caller's
                // SearchParameters carries the paging returned for this query. On failure it is
                // left untouched and null is returned.
                seachParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            else
                return null;
        }

        /// <summary>
        ///  更改装车状态信息专用接口
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        public ChangeAmsOrderDetailStatusResult ChangeAmsOrderDetailStatus(ChangeAmsOrderDetailStatusArgs dto)
        {
            // A failed call surfaces as a BusinessException with the server's message instead of a
            // null return.
            var result = ApiClient.AmsPost<ChangeAmsOrderDetailStatusResult, ChangeAmsOrderDetailStatusArgs>(PublicConst.SCMAMSApiUrl, "SCMAppointmentService/ChangeAmsOrderDetailStatus", UserContext.GetUserSessionID(), dto);
            if (result.Success)
                return result.v;
            else
                throw new BusinessException(result.msg);
        }

        /// <summary>
        ///  更新专用业务状态信息专用接口
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        public ChangeAmsOrderDetailDataResult ChangeAmsOrderDetailData(ChangeAmsOrderDetailDataArgs dto)
        {
            // Posts to the ChangeAppointmentDetailTransport endpoint and handles failure the same
            // way as ChangeAmsOrderDetailStatus.
            var result = ApiClient.AmsPost<ChangeAmsOrderDetailDataResult, ChangeAmsOrderDetailDataArgs>(PublicConst.SCMAMSApiUrl, "SCMAppointmentService/ChangeAppointmentDetailTransport", UserContext.GetUserSessionID(), dto);
            if (result.Success)
                return result.v;
            else
                throw new BusinessException(result.msg);
        }

        /// <summary>
        /// 清除卸货口信息专用接口
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        public ChangeAmsOrderDetailStatusResult AodUnThrowOrder(ChangeAmsOrderDetailStatusArgs dto)
        {
            // Shares the argument and result types of ChangeAmsOrderDetailStatus and its
            // exception-on-failure handling.
            var result = ApiClient.AmsPost<ChangeAmsOrderDetailStatusResult, ChangeAmsOrderDetailStatusArgs>(PublicConst.SCMAMSApiUrl, "SCMAppointmentService/AodUnThrowOrder", UserContext.GetUserSessionID(), dto);
            if (result.Success)
                return result.v;
            else
                throw new BusinessException(result.msg);
        }


        /// <summary>
        /// 清除装货口信息专用接口
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        public ChangeAmsOrderDetailStatusResult AodUnUnload(ChangeAmsOrderDetailStatusArgs dto)
        {
            // Same pattern as AodUnThrowOrder, against the AodUnUnload endpoint.
            var result = ApiClient.AmsPost<ChangeAmsOrderDetailStatusResult, ChangeAmsOrderDetailStatusArgs>(PublicConst.SCMAMSApiUrl, "SCMAppointmentService/AodUnUnload", UserContext.GetUserSessionID(), dto);
            if (result.Success)
                return result.v;
            else
                throw new BusinessException(result.msg);
        }

        /// <summary>
        /// 取消预约单
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public BatchResult CancelAppointmentOrder(BatchArgs args)
        {
            Qt2Api api = new Qt2Api(UserContext.GetLoginUser());
            // No success check is made in this method; whatever Call returns is handed back as the
            // BatchResult.
            return api.Call<BatchArgs, ChangeAmsOrderDetailStatusResult>("SCMAppointmentService/CancelAppointmentOrder", args, 6000);
        }

        /// <summary>
        /// 调用AMS保存预约单及明细信息，用于自动新增预约单给WMS使用
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public SaveAppointmentOrderResult SaveAppointmentOrderWithDetail(AppointmetOrderWithDetailDto order)
        {
            // Passes 30000 to Call, where the query methods in this class pass 6000.
            Qt2Api api = new Qt2Api(UserContext.GetLoginUser());
            return api.Call<AppointmetOrderWithDetailDto, SaveAppointmentOrderResult>("SCMAppointmentService/SaveAppointmentOrderWithDetail", order, 30000);
        }

        /// <summary>
        /// 调用AMS保存车辆出门记录
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public AmsSaveVehicleOutResultDTO RalbenoSaveVehicleOutRecord(AmsSaveVehicleOutRecordDTO order)
        {
            Qt2Api api = new Qt2Api(UserContext.GetLoginUser());
            return api.Call<AmsSaveVehicleOutRecordDTO, AmsSaveVehicleOutResultDTO>("SCMAppointmentService/RalbenoSaveVehicleOutRecord", order, 30000);
        }

        /// <summary>
        /// 关闭一个队列（让门队列，如果门被占用，就会变成让车状态)
        /// </summary>
        /// <param name="equipmentId">设备ID</param>
        /// <param name="queueDockId">队列ID</param>
        /// <returns></returns>
        public object RENLAVIAAppointmentQueueComplete(string equipmentId, string queueDockId)
        {
            Qt2Api api = new Qt2Api(UserContext.GetLoginUser());
            // Both IDs travel in one anonymous object whose property names come from the parameter
            // names, so renaming a parameter also renames that property.
            return api.Call<object, object>("SCMAppointmentService/RENLAVIA_AppointmentQueueComplete", new { equipmentId, queueDockId }, 6000);
        }


        /// <summary>
        /// 通过查询条件查询车辆
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns></returns>
        public List<AppointmentQueueDTO> SearchDocks(SearchParameters seachParameters)
        {
            // Unlike GetDockList, no default sort is applied before the call, and only ListValue
            // is returned.
            Qt2Api api = new Qt2Api(UserContext.GetLoginUser());
            return api.Call<SearchParameters, PageResult<AppointmentQueueDTO>>("SCMAppointmentService/RENLAVIA_GetAppointmentQueueList", seachParameters, 6000).ListValue;
        }
        #endregion




    }
}
