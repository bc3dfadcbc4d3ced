/*
 * Request bodies that the proxy clients in this namespace send to TMS and WMS endpoints. The TMS
 * group derives from a base that holds only a session token. The WMS group derives from a base
 * that carries domain, token and warehouse id, so each request object brings its own credentials
 * and warehouse scope. In the shown callers, token is filled from the user session id and whgid
 * from the client's warehouse before the object is pushed. The shipping-order query nests its
 * search criteria one level deep through ApiSearchParamsters.
 */
using Quantum.Framework.Core.StandardLib.EFEx.DynamicSearch.OpenApiModel;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.UserSession;
using SCM.TMS7.DTO.Api.Order.TALBELIO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.LORROVEX;
using SCM.WMS7.DTO.CustomsDeclaration.DiplomaticBag;
using SCM.WMS7.DTO.CustomsDeclaration.AlreLia;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Enums;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SCM.WMS7.Proxy.ThirdParty
{

    #region TMS Api
    /// <summary>
    /// Base for TMS request bodies; callers set token themselves, and ShippingDataToTms, for
    /// example, fills it with the current user session id.
    /// </summary>
    public class TmsApiClientParameters
    {
        public string token { get; set; }
    }

    /// <summary>
    /// TMS取消运单接口参数
    /// </summary>
    public class DORVARO_CancelOrderParameters : TmsApiClientParameters
    {
        public string C_ORDER_NO { get; set; }
        public string DOMAIN_NAME { get; set; }
        public string ORDER_TYPE { get; set; }
        public string TRANSPORT_REMARK { get; set; }
    }

    /// <summary>
    /// 客服条码 获取客户编号—TMS
    /// </summary>
    public class DORVAROGetCustomerIdParameters : TmsApiClientParameters
    {
        public string PackageRemark { get; set; }
    }

    
    /// <summary>
    /// Built by TMSWebApiServiceClient.ShippingDataToTms from the external order id and the shipped
    /// items for that order.
    /// </summary>
    public class ShippingDataToTmsParameters : TmsApiClientParameters
    {
        public string EXTERNAL_ORDER_ID { get; set; }

        public List<ShipItem> ITEMS { get; set; }
    }

    #endregion

    #region WMS Api

    /// <summary>
    /// Base for WMS request bodies. WMSWebApiServiceClient fills token and whgid from the session
    /// and warehouse it was constructed with, and none of its methods set domain.
    /// </summary>
    public class WmsApiClientParameters
    {
        public string domain { get; set; }
        public string token { get; set; }
        public string whgid { get; set; }
    }

    public class WmsShipQueryParameters : WmsApiClientParameters
    {
        /// <summary>
        /// Serial numbers to look up; sent by GetShippingSerialDetailHistory.
        /// </summary>
        public List<string> serialList { get; set; }
    }

    /// <summary>
    /// GetShippingOrderListByQuery参数
    /// </summary>
    public class WmsShipOrderQueryParameters : WmsApiClientParameters
    {
        /// <summary>
        /// Wraps the search one level deep, so the body carries queryparamsters.Search rather than
        /// the search parameters directly.
        /// </summary>
        public ApiSearchParamsters queryparamsters { get; set; }
    }

    public class WmsWaveStatusParameters : WmsApiClientParameters
    {
        public List<string> WaveIds { get; set; }
    }

    public class ContainerMethodDatasParameters : WmsApiClientParameters
    {
        public List<string> shippingContainerIds { get; set; }

        /// <summary>
        /// Passed through unchanged from the caller of ContainerMethodDatas.
        /// </summary>
        public bool IS_AUTO_CONVERGE { get; set; }
    }

    /// <summary>
    /// WMS查询参数
    /// </summary>
    public class ApiSearchParamsters
    {
        /// <summary>
        /// Same shape that SearchLocations and the move queries build inline as an anonymous object
        /// with a Search member.
        /// </summary>
        public SearchParameters Search { get; set; }
    }

    /// <summary>
    /// Holds the print settings, the Ids of the records to print and the UdfPrintDTO payload in
    /// Data; PrintCount is an int, so it defaults to 0 when unset.
    /// </summary>
    public class UdfPrintParameters : WmsApiClientParameters
    {
        /// <summary>
        /// 打印类型
        /// </summary>
        [DataMember]
        public string Type { get; set; }

        /// <summary>
        /// 按钮id
        /// </summary>
        [DataMember]
        public string ButtonId { get; set; }

        /// <summary>
        /// 打印ID
        /// </summary>
        [DataMember]
        public string PrintId { get; set; }

        /// <summary>
        /// 指针id
        /// </summary>
        [DataMember]
        public string PointId { get; set; }

        /// <summary>
        /// 打印份数
        /// </summary>
        [DataMember]
        public int PrintCount { get; set; }

        /// <summary>
        /// 打印份数来源字段
        /// </summary>
        [DataMember]
        public string PrintCountColumn { get; set; }

        /// <summary>
        /// 打印操作
        /// </summary>
        [DataMember]
        public bool PrintOperate { get; set; }

        /// <summary>
        /// 打印参数
        /// </summary>
        [DataMember]
        public UdfPrintDTO Data { get; set; }

        /// <summary>
        /// id
        /// </summary>
        [DataMember]
        public List<string> Ids { get; set; }

        /// <summary>
        /// 业务系统
        /// </summary>
        [DataMember]
        public string SysId { get; set; }
    }

    #endregion
}
