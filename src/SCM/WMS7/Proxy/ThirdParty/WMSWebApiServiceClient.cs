/*
 * Client for the WMS WebApi, scoped to one session id and one warehouse id captured at
 * construction. The base address is the configured WMS Apis URL with its segment changed to
 * WebApi. The endpoint calls send ssId as token and whGid as whgid in the body. Print is the
 * exception, since its body comes from the caller, and so is the data-set conversion, which goes
 * to a separate address. Requests go through the overridden Push, which unwraps an ApiResult<T>
 * and throws BusinessException when flag is false. The methods cover shipping queries, wave pick
 * tasks, receipt flags, load matching, printing and location or move queries.
 */
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract;
using SCM.Contract.Cloud;
using SCM.Contract.Configration;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.Mobile;
using SCM.Contract.RoleManage;
using SCM.Contract.TMS7;
using SCM.Contract.WebApi;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Order;
using SCM.WMS7.DTO.Api.Order.Import;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Communications;
using SCM.WMS7.DTO.CustomsDeclaration.AlreLia;
using SCM.WMS7.DTO.Log;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Proxy.ApiClientEx;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace SCM.WMS7.Proxy.ThirdParty
{
    public class WMSWebApiServiceClient : ServiceClient
    {
        private readonly string ssId;
        private readonly string whGid;
        /// <summary>
        /// Reads the session id from the current user context once, at construction; the readonly
        /// field keeps that value for the life of the instance.
        /// </summary>
        public WMSWebApiServiceClient(string whGid)
            : this(UserContext.GetUserSessionID(), whGid)
        { }

        public WMSWebApiServiceClient(string ssId, string whGid)
            : base(QuantumFrameWorkCoreConfig.GetApiUrl("SCM.WMS7.Apis").Replace("SCM.WMS7.Apis", "SCM.WMS7.WebApi"))
        {
            this.ssId = ssId;
            this.whGid = whGid;
        }
        public List<ShippingSerialDetailHistoryQueryDTO> GetShippingSerialDetailHistory(List<string> serialList)
        {
            return Push<List<ShippingSerialDetailHistoryQueryDTO>, WmsShipQueryParameters>("WMS/GetShippingSerialDetailHistory",
                        new WmsShipQueryParameters { token = ssId, whgid = whGid, serialList = serialList });
        }

        public List<ShippingOrderQueryDTO> GetShippingOrder(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            // Wrapped in ApiSearchParamsters so the endpoint receives the search as
            // queryparamsters.Search.
            var queryparamsters = new ApiSearchParamsters();
            queryparamsters.Search = searchParameters;
            return Push<List<ShippingOrderQueryDTO>, WmsShipOrderQueryParameters>("WMS/GetShippingOrderListByQuery",
                        new WmsShipOrderQueryParameters { token = ssId, whgid = whGid, queryparamsters = queryparamsters });
        }

        public override Response Push<Response, Request>(string relatedUrl, Request request)
        {
            var result = base.Push<Quantum.FrameWorkCore.BaseClass.ApiResult<Response>, Request>(relatedUrl, request);
            if (!result.flag)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(result.msg);
            }
            return result.data;
        }

        /// <summary>
        /// 批量创建波次拣货任务
        /// </summary>
        /// <param name="waveIds">波次ID</param>
        /// <returns></returns>
        public List<SyncResult> CreatePickTask(List<string> waveIds)
        {
            // Sets a 60-minute timeout on this client before the batch call.
            SetTimeoutMinutes(60);
            return Push<List<SyncResult>, WmsWaveStatusParameters>("WMSGarbetro/CreatePickTask", new WmsWaveStatusParameters { token = ssId, whgid = whGid, WaveIds = waveIds });
        }

        /// <summary>
        /// 取消波次拣货任务
        /// </summary>
        /// <param name="waveId"></param>
        public void CancelPickTask(string waveId)
        {
            Push<string, Object>("WMSGarbetro/CancelPickTask", new { token = ssId, whgid = whGid, waveId = waveId });
        }

        /// <summary>
        /// 批量检查容器可回传方式
        /// </summary>
        /// <param name="shippingContainerIds"></param>
        /// <returns></returns>
        public List<SyncResult> ContainerMethodDatas(List<string> shippingContainerIds, bool IsAutoConverge)
        {
            // Same 60-minute timeout as CreatePickTask, set before the batch check over all given
            // containers.
            SetTimeoutMinutes(60);
            return Push<List<SyncResult>, ContainerMethodDatasParameters>("WMSGarbetro/CheckContainerMethodDatas", new ContainerMethodDatasParameters { token = ssId, whgid = whGid, shippingContainerIds = shippingContainerIds, IS_AUTO_CONVERGE = IsAutoConverge });
        }

        /// <summary>
        /// Hold, urgent and must-go all post to the same SignFlag endpoint and differ only in
        /// flagName; sourceIds carries the receipt ids.
        /// </summary>
        public List<SyncResult> TorleRoHold(List<string> receiptIds)
        {
            return Push<List<SyncResult>, Object>("WMSTorleRo/SignFlag", new { token = ssId, whgid = whGid, sourceIds = receiptIds, flagName = "HOLD" });
        }

        public List<SyncResult> TorleRoUnHold(List<string> receiptIds)
        {
            // Same body as TorleRoHold, plus bAddorRemove = true. That flag is the only difference
            // between unhold and hold.
            return Push<List<SyncResult>, Object>("WMSTorleRo/SignFlag", new { token = ssId, whgid = whGid, sourceIds = receiptIds, flagName = "HOLD", bAddorRemove = true });
        }

        public List<SyncResult> TorleRoUrgent(List<string> receiptIds)
        {
            return Push<List<SyncResult>, Object>("WMSTorleRo/SignFlag", new { token = ssId, whgid = whGid, sourceIds = receiptIds, flagName = "URGENT" });
        }

        public List<SyncResult> TorleRoMustGo(List<string> receiptIds)
        {
            // The flag name contains a space and is sent exactly as MUST GO.
            return Push<List<SyncResult>, Object>("WMSTorleRo/SignFlag", new { token = ssId, whgid = whGid, sourceIds = receiptIds, flagName = "MUST GO" });
        }

        /// <summary>
        /// 取消出货单扫描
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="serialOptions"></param>
        public void ShippingOrderCancelReview(string orderId, SerialOptions serialOptions)
        {
            Push<string, Object>("WMS/ShippingOrderCancelReview", new { token = ssId, whgid = whGid, orderId = orderId, serialOptions = serialOptions, flagName = "URGENT" });
        }

        /// <summary>
        /// Same endpoint as SolnorenMatchLoadOrderAndSealingPacking, but without loadId.
        /// </summary>
        public void MatchLoadOrderAndSealingPacking(string shippingContainerId)
        {
            Push<string, Object>("WMSSolnoRen/MatchLoadOrderAndSealingPacking", new { token = ssId, whgid = whGid, shippingContainerId = shippingContainerId });
        }

        /// <summary>
        /// Returns the load ids linked to a container; a caller can choose one of them and pass it
        /// to SolnorenMatchLoadOrderAndSealingPacking.
        /// </summary>
        public List<string> SolnorenSearchLoadIdsByContainer(string shippingContainerId)
        {
            return Push<List<string>, Object>("WMSSolnoRen/SearchLoadIdsByContainer", new { token = ssId, whgid = whGid, shippingContainerId = shippingContainerId });
        }

        public void SolnorenMatchLoadOrderAndSealingPacking(string shippingContainerId, string loadId)
        {
            Push<string, Object>("WMSSolnoRen/MatchLoadOrderAndSealingPacking", new { token = ssId, whgid = whGid, shippingContainerId = shippingContainerId, loadId = loadId });
        }

        public void SolnorenCheckLoadOrderPackingCompleted(string loadId)
        {
            // Takes only the load id; a business failure on the server surfaces as a
            // BusinessException from Push.
            Push<string, Object>("WMSSolnoRen/CheckLoadOrderPackingCompleted", new { token = ssId, whgid = whGid, loadId = loadId });
        }

        /// <summary>
        /// 打印数据集转字符串
        /// </summary>
        /// <param name="printDataXml"></param>
        /// <returns></returns>
        public string PrintDataSetConvertBinaryString(string printDataXml, string curl)
        {
            // Uses a plain ServiceClient at the given address, so this class's flag check and
            // ApiResult unwrapping do not apply, and no token or whgid is added to the body.
            var client = new ServiceClient(curl);
            return client.Push<string, string>("api/DataSetConvert/ConvertDataSetToBinaryString", printDataXml);
        }

        /// <summary>
        /// 打印接口
        /// </summary>
        /// <param name="printRequest"></param>
        /// <returns></returns>
        public string Print(UdfPrintParameters printRequest)
        {
            // The caller's object is sent unchanged, so its token and whgid must already be set.
            return Push<string, Object>("WMS/Print", printRequest);
        }

        /// <summary>
        /// 查询库位信息
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<LocationQueryDTO> SearchLocations(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search)
        {
            // includeSummary is always sent as true, and the search is nested as search.Search,
            // the same shape as ApiSearchParamsters.
            return Push<List<LocationQueryDTO>, Object>("WMS/GetLocationList", new { token = ssId, whgid = whGid, search = new { Search = search }, includeSummary = true });
        }

        /// <summary>
        /// 查询移位信息
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<InvMoveQueryDTO> SearchInvMoves(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search)
        {
            // isLocFilter is always sent as false for this query.
            return Push<List<InvMoveQueryDTO>, Object>("WMS/GetInvMoveListByQuery", new { token = ssId, whgid = whGid, isLocFilter = false, search = new { Search = search } });
        }

        /// <summary>
        /// 查询移位详情
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<InvMovePickDetailQueryDTO> SearchInvMovePicks(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search)
        {
            // lang is always sent as LOT.ATTRIBUTE for this query.
            return Push<List<InvMovePickDetailQueryDTO>, Object>("WMS/GetMovePickDetailListByQuery", new { token = ssId, whgid = whGid, lang = "LOT.ATTRIBUTE", search = new { Search = search } });
        }

        /// <summary>
        /// 生成移位单对应的TR拣货单
        /// </summary>
        /// <param name="request"></param>
        public void CreateInvMoveTROrder(TRInvMoveRequestDTO request)
        {
            // Reads only SourceWhGid and MoveId from the request, so a null request throws before
            // anything is sent.
            Push<string, Object>("WMS/CreateInvMoveTROrder", new { token = ssId, whgid = whGid, sourceWhgid = request.SourceWhGid, moveId = request.MoveId });
        }
    }
}
