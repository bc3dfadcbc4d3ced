/*
 * Requests a shipping waybill from a carrier's order-creation API and turns the reply into a
 * waybill number plus label fields. SetParam must run first, because it stores the order, carrier,
 * packing and interface data that every other method reads. GetWayBill builds the request from
 * configured settings, signs it with an MD5 digest and posts it. For a multi-parcel order it also
 * keeps the reply's full waybill list as JSON in SUB_ORDER. GetIsWayBill checks stored
 * carrier_waybill records for that JSON, and SetSubOrderNo reads it back to hand out the next
 * sub-waybill number in sequence. Both GetWayBill and SetSubOrderNo write label data into the
 * shared UDFSettingDTO that GetUdfSettingDto returns.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Runtime.Serialization;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// Holds per-call state in instance fields, so one instance serves one order at a time and
    /// SetParam must precede GetWayBill, GetIsWayBill and SetSubOrderNo.
    /// </summary>
    public class CarrierApi_SFQF
    {
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _punitOfWork;
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private IWmsWorkContext _unity;
            
        /// <summary>
        /// Starts as the container's instance; SetParam replaces it only when a non-null whModel is
        /// passed.
        /// </summary>
        private RoleManage.DTO.WHConfigQueryDTO _whModel;

        public CarrierApi_SFQF(IWmsWorkContext unity)
        {
            this._unity = unity;
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this._punitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            this._crud = unity.Resolve<CrudRepositoryBase>();
            this._unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            this._whModel = unity.Resolve<RoleManage.DTO.WHConfigQueryDTO>();
        }
        private UDFSettingDTO _udfSettingDto;

        /// <summary>
        /// Everything from here down is filled by SetParam; the waybill methods read these fields
        /// rather than taking arguments.
        /// </summary>
        private CarrierEditDTO _carrier;
        private ShippingOrderEditDTO _order;
        private ShippingPackingDetailQueryDTO _packingDetail;
        private List<ShippingPackingDetailListQueryDTO> _packingDetailList;
        private OwnerEditDTO _owner;
        private CarrierInterfaceEditDTO _carrierInterface;
        private decimal _cartonWeight;
        private Boolean _isWave;
        private UDFSettingDTO _reportValueInfo;
        /// <summary>
        /// Number of parcels in the shipment; it fills the #parcelQty placeholder and is the total
        /// shown in UDF7, and any value other than 1 makes GetWayBill keep SUB_ORDER.
        /// </summary>
        private int _processDataCount;
        /// <summary>
        /// When true, the request URL comes from the interface setting rather than from the carrier
        /// record.
        /// </summary>
        private Boolean _multiplatformname;
        private interface_setting _interfaceModel;

        /// <summary>Keeps the order, packing, carrier and interface data the waybill calls read.</summary>
        public void SetParam(interface_setting interfaceModel, bool multiplatformname, int processDataCount, CarrierEditDTO carrier, ShippingOrderEditDTO order,
            ShippingPackingDetailQueryDTO packingDetail, List<ShippingPackingDetailListQueryDTO> packingDetailList, OwnerEditDTO owner,
            CarrierInterfaceEditDTO carrierInterface, UDFSettingDTO udfSettingDto, decimal cartonWeight, bool isWave,
            UDFSettingDTO reportValueInfo = null, RoleManage.DTO.WHConfigQueryDTO whModel = null)
        {
            _interfaceModel = interfaceModel;
            _multiplatformname = multiplatformname;
            _processDataCount = processDataCount;
            _carrier = carrier;
            _order = order;
            _packingDetail = packingDetail;
            _packingDetailList = packingDetailList;
            _owner = owner;
            _carrierInterface = carrierInterface;
            _udfSettingDto = udfSettingDto;
            _cartonWeight = cartonWeight;
            _isWave = isWave;
            _reportValueInfo = reportValueInfo;
            _whModel = whModel ?? _whModel;
        }

        /// <summary>
        /// Returns the label fields written by the last GetWayBill or SetSubOrderNo. When SetParam
        /// received a non-null udfSettingDto, this is that same object with its properties
        /// overwritten.
        /// </summary>
        public UDFSettingDTO GetUdfSettingDto()
        {
            return _udfSettingDto;
        }

        
        public Result<string> GetWayBill()
        {
            try
            {
                // Fails before any request is built when both recipient contact number fields are
                // blank.
                if (String.IsNullOrWhiteSpace(_order.CUSTOMER_PHONE) &&
                    String.IsNullOrWhiteSpace(_order.CUSTOMER_FAX))
                {
                    return Result<string>.CreateFail("收件人-电话与手机，必填一个!");
                }

                var msg = String.Empty;
                var wyCode = "";

                var url = _multiplatformname ? _interfaceModel.INTERFACE_URL : _carrier.INTERFACE_URL;
                var processCarrierInterfaceSetting = new ProcessCarrierInterfaceSetting();

                processCarrierInterfaceSetting.SetParam(_carrierInterface, _order, _carrier, _packingDetailList, _owner, _cartonWeight, _packingDetail, _whModel, _reportValueInfo);

                // The settings object supplies AppKey, AppSecret, CustomerType, RequestData and
                // the print report ids used below.
                var carrierInterfaceCommonArgs = processCarrierInterfaceSetting.BuildCarrierInterfaceSetting();

                // wyCode is still empty here, so this branch is taken only when no settings were
                // built, and it returns a failure with an empty message.
                if (!String.IsNullOrEmpty(wyCode) || carrierInterfaceCommonArgs == null)
                {
                    return Result<string>.CreateFail(wyCode);
                }
                
                // AppKey is the signing key for msgDigest below.
                if (string.IsNullOrEmpty(carrierInterfaceCommonArgs.AppKey))
                {
                    return Result<string>.CreateFail("顺丰丰桥下单接口，校验码【AppKey】不能为空！");
                }
                
                // AppSecret travels as the partnerID header.
                if (string.IsNullOrEmpty(carrierInterfaceCommonArgs.AppSecret))
                {
                    return Result<string>.CreateFail("顺丰丰桥下单接口，客户编码【AppSecret】不能为空！");
                }
                
                //顺丰快递类型
                var expressTypeId = 1;//标快
                // CustomerType stores pairs separated by '&', so swapping them for commas gives a
                // JSON object. For example, {"A":247&"B":1} becomes {"A":247,"B":1}. A null
                // CustomerType throws here and ends in the catch block.
                var CustomerType = carrierInterfaceCommonArgs.CustomerType.Replace("&", ",");
                LogEx.LogInfo("顺丰丰桥参数:" + CustomerType);

                // When no key equals the carrier name, FirstOrDefault yields a default pair whose
                // Value is 0. The next line turns that 0 into type 1. Invalid JSON throws and ends
                // in the catch block.
                expressTypeId = JsonConvert.DeserializeObject<Dictionary<String, int>>(CustomerType).Where(x => x.Key == _carrier.CARRIER_NAME).FirstOrDefault().Value;
                expressTypeId = expressTypeId == 0 ? 1 : expressTypeId;
                // Each of these two values falls back to the second phone or contact field when
                // the first one is empty.
                var CARRIER_PHONE = string.IsNullOrEmpty(_carrier.CARRIER_PHONE1) ? _carrier.CARRIER_PHONE2 : _carrier.CARRIER_PHONE1;
                var CARRIER_CONTACT = string.IsNullOrEmpty(_carrier.CARRIER_CONTACT1) ? _carrier.CARRIER_CONTACT2 : _carrier.CARRIER_CONTACT1;

                // The replaced token includes its quotes, so the template's "#expressTypeId"
                // string becomes a bare JSON number. With three parcels and type 247, #parcelQty
                // becomes 3 and "#expressTypeId" becomes 247.
                var requestData = carrierInterfaceCommonArgs.RequestData.Replace("#parcelQty", _processDataCount.ToString()).Replace("\"#expressTypeId\"", expressTypeId.ToString()).Replace("#CARRIER_PHONE", CARRIER_PHONE).Replace("#CARRIER_CONTACT", CARRIER_CONTACT);
                LogEx.LogInfo("顺丰丰桥请求参数:" + requestData);

                var timestamp = GetTimeStamp();
                // The digest covers the exact request text, the same timestamp sent in the header
                // and the key. Changing any of them, or their order, yields a different signature.
                var msgDigest = MD5ToBase64String(UrlEncode(requestData + timestamp + carrierInterfaceCommonArgs.AppKey));

                LogEx.LogInfo("顺丰丰桥接口请求地址:" + url);
                var vHeaderParameter = new Dictionary<string, string>();
                vHeaderParameter.Add("partnerID", carrierInterfaceCommonArgs.AppSecret);
                // A fresh GUID is generated for every request, so a retry never reuses a request
                // id.
                vHeaderParameter.Add("requestID", Guid.NewGuid().ToString());
                vHeaderParameter.Add("serviceCode", "EXP_RECE_CREATE_ORDER");
                vHeaderParameter.Add("timestamp", timestamp);
                vHeaderParameter.Add("msgDigest", msgDigest);
                vHeaderParameter.Add("msgData", requestData);

                var returnORderJsonString = HttpRequestHelper.GetWebResponse(url, vHeaderParameter, true);
                LogEx.LogInfo("顺丰丰桥接口返回数据:" + returnORderJsonString);

                var orderResponse = JsonConvert.DeserializeObject<OrderResponse>(returnORderJsonString);
                // apiResultData arrives as a JSON string nested inside the outer JSON, so it is
                // parsed a second time. This happens before apiErrorMsg is checked, and any
                // exception here is turned into a failure by the catch block.
                var apiResultDataobj = JsonConvert.DeserializeObject<apiResultData>(orderResponse.apiResultData);

                if (!string.IsNullOrEmpty(orderResponse.apiErrorMsg))
                {
                    return Result<string>.CreateFail("调用接口返回错误:" + orderResponse.apiErrorMsg + "日志ID：" + LogEx.GetTransactionId());
                }

                if (!apiResultDataobj.success)
                {
                    return Result<string>.CreateFail("调用接口返回错误:" + apiResultDataobj.errorMsg + "日志ID：" + LogEx.GetTransactionId());
                }


                if (apiResultDataobj.success)
                {
                    // The first entry in the list is treated as the master waybill.
                    var waybillNo = apiResultDataobj.msgData.waybillNoInfoList[0].waybillNo;
                    if (_isWave)
                    {
                        // For wave shipments PrintReportID2 takes precedence whenever it is set.
                        carrierInterfaceCommonArgs.PrintReportID = string.IsNullOrEmpty(carrierInterfaceCommonArgs.PrintReportID2) ? carrierInterfaceCommonArgs.PrintReportID : carrierInterfaceCommonArgs.PrintReportID2;
                    }
                    if (!string.IsNullOrEmpty(carrierInterfaceCommonArgs.PrintReportID))
                    {
                        // The returned value packs the report id after a comma. For example,
                        // waybill W1 with report R2 gives "W1,R2".
                        waybillNo = waybillNo + "," + carrierInterfaceCommonArgs.PrintReportID;
                    }

                    if (_udfSettingDto == null)
                    {
                        _udfSettingDto = new UDFSettingDTO();
                    }

                    if (apiResultDataobj.msgData.waybillNoInfoList.Count != 0)
                    {
                        // Only the first route label is read, and the same label data is reused
                        // for every sub-parcel in SetSubOrderNo.
                        _udfSettingDto.UDF1 = apiResultDataobj.msgData.routeLabelInfo[0].routeLabelData.destRouteLabel;
                        _udfSettingDto.UDF2 = apiResultDataobj.msgData.routeLabelInfo[0].routeLabelData.codingMapping;
                        _udfSettingDto.UDF3 = apiResultDataobj.msgData.routeLabelInfo[0].routeLabelData.twoDimensionCode;
                        _udfSettingDto.UDF4 = apiResultDataobj.msgData.routeLabelInfo[0].routeLabelData.proName;
                        _udfSettingDto.UDF5 = apiResultDataobj.msgData.routeLabelInfo[0].routeLabelData.codingMappingOut;
                        _udfSettingDto.UDF6 = apiResultDataobj.msgData.routeLabelInfo[0].routeLabelData.proCode;
                        // waybillNo here already carries any appended report id. With three
                        // parcels this gives "1/3 母单号 " followed by that value.
                        _udfSettingDto.UDF7 = $"1/{_processDataCount} 母单号 {waybillNo}";
                        // Marks this parcel as number 1. SetSubOrderNo continues the count from
                        // the highest CW_UDF10 found on stored records.
                        _udfSettingDto.UDF10 = "1";

                        if (_processDataCount != 1)
                        {
                            // Multi-parcel orders keep the whole reply, with every waybill number,
                            // so later parcels can be numbered without another API call.
                            _udfSettingDto.SUB_ORDER = JsonConvert.SerializeObject(apiResultDataobj.msgData);
                        }

                    }
                    

                    var result = Result<string>.CreateSuccess(waybillNo);
                    result.msg = msg;

                    return result;
                }

                return Result<string>.CreateFail("调用接口返回错误:" + apiResultDataobj.errorMsg + "日志ID：" + LogEx.GetTransactionId());
            }
            catch (Exception ex)
            {
                return Result<string>.CreateFail("调用【创建订单】-获取运单号接口发生错误:" + ex.Message + "日志ID：" + LogEx.GetTransactionId());
            }
        }

        /// <summary>
        /// Returns true when no stored record for this carrier and order carries SUB_ORDER, which
        /// means SetSubOrderNo would have no saved reply to read from.
        /// </summary>
        public Boolean GetIsWayBill()
        {
            if (_repo.GetByQuery<carrier_waybill>(p => p.CARRIER_ID == _carrier.CARRIER_ID && p.SHIPPING_ORDER_ID == _order.SHIPPING_ORDER_ID).Where(x => x.SUB_ORDER != null).FirstOrDefault() == null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Requires a stored record that has SUB_ORDER and at least one numeric CW_UDF10. Otherwise
        /// waybillInfo is null or Max finds an empty sequence, and the exception propagates because
        /// this method has no catch block. Worked example with three parcels: the master stored
        /// with "1" gives index 1, UDF7 "2/3 …" and UDF10 "2"; the next call gives index 2 and "3/3
        /// …".
        /// </summary>
        public Result<string> SetSubOrderNo()
        {
            var msg = string.Empty;
            var waybillList = _repo.GetByQuery<carrier_waybill>(x => x.CARRIER_ID == _carrier.CARRIER_ID && x.SHIPPING_ORDER_ID == _order.SHIPPING_ORDER_ID);
            var waybillInfo = waybillList.Where(x => x.SUB_ORDER != null).FirstOrDefault();

            // CW_UDF10 is text, so each stored value is parsed before taking the highest one.
            // int.Parse throws if a stored value is not numeric.
            var maxWayBillNo = waybillList.AsEnumerable().Where(x => x.CW_UDF10 != null).Max(x => int.Parse(x.CW_UDF10));
            var msgData = JsonConvert.DeserializeObject<msgData>(waybillInfo.SUB_ORDER);
            // Takes the waybill at this parcel's sequence position, the master being first in the
            // list; the count in UDF7 shows which parcel it stands for.
            var waybillNo = msgData.waybillNoInfoList[maxWayBillNo].waybillNo;

            if (_udfSettingDto == null)
            {
                _udfSettingDto = new UDFSettingDTO();
            }
            _udfSettingDto.UDF1 = msgData.routeLabelInfo[0].routeLabelData.destRouteLabel;
            _udfSettingDto.UDF2 = msgData.routeLabelInfo[0].routeLabelData.codingMapping;
            // The saved QR content names the master waybill, so that number is swapped for this
            // parcel's waybill number.
            _udfSettingDto.UDF3 = msgData.routeLabelInfo[0].routeLabelData.twoDimensionCode.Replace(waybillInfo.WAYBILL_NO, waybillNo);
            _udfSettingDto.UDF4 = msgData.routeLabelInfo[0].routeLabelData.proName;
            _udfSettingDto.UDF5 = msgData.routeLabelInfo[0].routeLabelData.codingMappingOut;
            _udfSettingDto.UDF6 = msgData.routeLabelInfo[0].routeLabelData.proCode;
            _udfSettingDto.UDF7 = $"{maxWayBillNo + 1}/{_processDataCount} 母单号 {waybillInfo.WAYBILL_NO}";
            LogEx.LogInfo("当前子单信息:"+ _udfSettingDto.UDF7);
            _udfSettingDto.UDF10 = (maxWayBillNo + 1).ToString();

            var result = Result<string>.CreateSuccess(waybillNo);
            result.msg = msg;

            return result;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of str with MD5 and returns the 16-byte result as a 24-character
        /// Base64 string.
        /// </summary>
        private static string MD5ToBase64String(string str)
        {
            var md5 = new MD5CryptoServiceProvider();
            return Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(str)));
        }

        private static string GetTimeStamp()
        {
            // Uses local DateTime.Now, not UTC, counted from 1970-01-01. Convert.ToInt64 rounds
            // the fractional seconds to the nearest whole second.
            var span = DateTime.Now - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return Convert.ToInt64(span.TotalSeconds).ToString();
        }

        /// <summary>
        /// Encodes one character at a time and upper-cases only the results longer than one
        /// character. For example, '{' becomes "%7B", a space stays "+" and letters stay as they
        /// are.
        /// </summary>
        private static string UrlEncode(string str)
        {
            var builder = new StringBuilder();
            foreach (var ch in str)
            {
                var encoded = HttpUtility.UrlEncode(ch.ToString());
                if (encoded.Length > 1)
                {
                    builder.Append(encoded.ToUpper());
                }
                else
                {
                    builder.Append(encoded);
                }
            }
            return builder.ToString();
        }


        //顺丰快递类型
        public enum expressTypeIdEnum
        {
            /// <summary>
            /// Value 1 is the type GetWayBill falls back to when CustomerType has no entry for the
            /// carrier.
            /// </summary>
            顺丰标快 = 1,
            顺丰即日 = 6,
            顺丰次晨 = 5,
            标准零担 = 155,
            顺丰干配 = 111,
            特惠专配 = 208,
            极速包裹 = 199,
            顺丰微小件 = 202,
            冷运特惠 = 201,
            国际特惠 = 23,
            陆运包裹 = 231,
            丰网速运 = 242,
            电商标快 = 247
        }      

        #region 顺丰下单返回结果

        /// <summary>
        /// Outer reply envelope. A non-empty apiErrorMsg is reported as a failure before the inner
        /// success flag is checked.
        /// </summary>
        [DataContract]
        public class OrderResponse
        {
            [DataMember]
            public string apiErrorMsg { get; set; }

            [DataMember]
            public string apiResponseID { get; set; }

            [DataMember]
            public string apiResultCode { get; set; }

            [DataMember]
            public string apiResultData { get; set; }
        }

        /// <summary>
        /// Parsed from the OrderResponse.apiResultData string. When success is false, errorMsg
        /// becomes the failure text.
        /// </summary>
        [DataContract]
        public class apiResultData
        {
            [DataMember]
            public bool success { get; set; }

            [DataMember]
            public string errorCode { get; set; }

            [DataMember]
            public string errorMsg { get; set; }

            [DataMember]
            public msgData msgData { get; set; }
        }

        /// <summary>
        /// The whole object is serialized into SUB_ORDER for multi-parcel orders, and SetSubOrderNo
        /// deserializes it from there.
        /// </summary>
        [DataContract]
        public class msgData
        {

            [DataMember]
            public string orderId { get; set; }

            [DataMember]
            public string originCode { get; set; }

            [DataMember]
            public string destCode { get; set; }

            [DataMember]
            public List<waybillNoInfoLists> waybillNoInfoList { get; set; }

            [DataMember]
            public List<routeLabelInfo> routeLabelInfo { get; set; }
        }

        /// <summary>
        /// Entry 0 is read as the master waybill, and SetSubOrderNo indexes later entries by parcel
        /// sequence.
        /// </summary>
        [DataContract]
        public class waybillNoInfoLists
        {
            /// <summary>
            /// 运单类型
            /// </summary>
            [DataMember]
            public int waybillType { get; set; }

            /// <summary>
            /// 运单号
            /// </summary>
            [DataMember]
            public string waybillNo { get; set; }
        }

        /// <summary>
        /// Only the first element of this list is read in either waybill path.
        /// </summary>
        [DataContract]
        public class routeLabelInfo
        {
            /// <summary>
            /// 路由标签数据
            /// </summary>
            [DataMember]
            public routeLabelData routeLabelData { get; set; }
        }

        /// <summary>
        /// These six values are copied into UDF1 to UDF6 in the order destRouteLabel,
        /// codingMapping, twoDimensionCode, proName, codingMappingOut, proCode.
        /// </summary>
        [DataContract]
        public class routeLabelData
        {
            /// <summary>
            /// 目的地路由标签
            /// </summary>
            [DataMember]
            public string destRouteLabel { get; set; }

            /// <summary>
            /// 目的地网点路由代码
            /// </summary>
            [DataMember]
            public string codingMapping { get; set; }

            /// <summary>
            ///（仅大客户使用）原寄地网点路由代码 
            /// </summary>
            [DataMember]
            public string proName { get; set; }

            /// <summary>
            /// 二维码内容
            /// </summary>
            [DataMember]
            public string twoDimensionCode { get; set; }

            /// <summary>
            /// 仅大客户使用）	目的地网点路由代码编码来源方
            /// </summary>
            [DataMember]
            public string codingMappingOut { get; set; }

            /// <summary>
            ///（仅大客户使用）原寄地网点路由代码
            /// </summary>
            [DataMember]
            public string proCode { get; set; }
        }

        #endregion
    }
   
}
