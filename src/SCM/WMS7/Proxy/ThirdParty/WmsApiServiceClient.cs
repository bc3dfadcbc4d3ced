/*
 * Request parameter types for the WMS web API and a client that calls it. Every parameter type
 * inherits domain, token and whgid from WmsApiClientParameters. WMSWebApiServiceClient reaches the
 * web API by taking the configured "SCM.WMS7.Apis" URL and replacing that segment with
 * "SCM.WMS7.WebApi". Its Push unwraps ApiResult replies and turns flag = false into a
 * BusinessException. PrintDataSetConvertBinaryString instead calls an address supplied by the
 * caller through a plain ServiceClient.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Proxy.ThirdParty
{
    public class WmsApiClientParameters
    {
        public string domain { get; set; }
        public string token { get; set; }
        public string whgid { get; set; }
    }

    public class WmsShipQueryParameters : WmsApiClientParameters
    {
        public List<string> serialList { get; set; }
    }

    public class WmsShipOrderQueryParameters : WmsApiClientParameters
    {
        public ApiSearchParamsters queryparamsters { get; set; }
    }

    public class WmsWaveStatusParameters : WmsApiClientParameters
    { 
        public List<string> WaveIds { get; set; }
    }

    public class ContainerMethodDatasParameters : WmsApiClientParameters
    {
        public List<string> shippingContainerIds { get; set; }

        public bool IS_AUTO_CONVERGE { get; set; }
    }

    /// <summary>
    /// Wraps SearchParameters under Search, so the request body nests it one level down, as
    /// queryparamsters.Search.
    /// </summary>
    public class ApiSearchParamsters
    {
        public SearchParameters Search { get; set; }
    }

    /// <summary>
    /// Print request; PrintCount and PrintOperate are value types, so when not set they are sent as
    /// 0 and false rather than omitted.
    /// </summary>
    public class UdfPrintParameters : WmsApiClientParameters
    {
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string ButtonId { get; set; }
        [DataMember]
        public string PrintId { get; set; }
        [DataMember]
        public string PointId { get; set; }
        [DataMember]
        public int PrintCount { get; set; }
        [DataMember]
        public string PrintCountColumn { get; set; }
        [DataMember]
        public bool PrintOperate { get; set; }
        [DataMember]
        public UdfPrintDTO Data { get; set; }
        [DataMember]
        public List<string> Ids { get; set; }
        [DataMember]
        public string SysId { get; set; }
    }

    /// <summary>
    /// WMSWebApi
    /// </summary>
    public class WMSWebApiServiceClient : ServiceClient
    {
        readonly string ssId;
        readonly string whGid;

        /// <summary>
        /// ctor 构造方法
        /// </summary>
        public WMSWebApiServiceClient(string whGid)
            : this(Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID(), whGid)
        { }

        /// <summary>
        /// ctor 构造方法
        /// </summary>
        public WMSWebApiServiceClient(string ssId, string whGid)
            : base(QuantumFrameWorkCoreConfig.GetApiUrl("SCM.WMS7.Apis").Replace("SCM.WMS7.Apis", "SCM.WMS7.WebApi"))
        {
            this.ssId = ssId;
            this.whGid = whGid;
        }

        /// <summary>
        /// push
        /// </summary>
        /// <typeparam name="Response"></typeparam>
        /// <typeparam name="Request"></typeparam>
        /// <param name="relatedUrl"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public override Response Push<Response, Request>(string relatedUrl, Request request)
        {
            // Expects ApiResult<Response>; flag false throws a BusinessException with msg, and
            // otherwise data is returned.
            var rst = base.Push<ApiResult<Response>, Request>(relatedUrl, request);
            if (!rst.flag)
            {
                throw new BusinessException(rst.msg);
            }

            return rst.data;
        }

        /// <summary>
        /// 打印数据XML转二进制-string ConvertDataSetToBinaryString(string printDataXml)的新方法
        /// </summary>
        /// <param name="printDataXml"></param>
        public string PrintDataSetConvertBinaryString(string printDataXml,string curl)
        {
            // Builds a new ServiceClient on curl instead of using this client, so the call goes to
            // curl, skips the ApiResult unwrapping of the override above, and takes the reply as a
            // plain string.
            var _client = new ServiceClient(curl);
            return _client.Push<string, string>("api/DataSetConvert/ConvertDataSetToBinaryString", printDataXml);
        }
    }
}
