/*
 * Requests waybill numbers from a courier's order API and keeps the label routing data that comes
 * back for printing. GetWayBill and GetWebResponse fill carrier contact placeholders into a JSON
 * request template and post it through placeOrder, which adds sendAppId, timestamp and sign
 * headers. They then parse the reply, whose waybill list arrives as a JSON string nested inside
 * the result. GetWebResponse also copies label fields into the UDF columns of the matching
 * packing-detail rows and commits. For multi-parcel orders, GetIsWayBill and SetSubOrderNo read
 * stored carrier_waybill rows to take the next sub-waybill from the saved master response and fill
 * _udfSettingDto, which GetUdfSettingDto exposes. State such as _order, _carrier and
 * _processDataCount must be set before these calls; only GetWebResponse builds _order and _carrier
 * itself when they are null.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.ServiceModel.Channels;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode;
using SCM.WMS7.Service.ThreeCarrierInterface.TS;
using AutoMapper;
using SCM.Contract.WMS7;
using SCM.WMS7.Service.ThreeCarrierInterface.WaveGroup;
using static SCM.WMS7.DTO.Api.ThreeCarrierInterfaceDTO;
namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public class CarrierApi_SFKDGJ : ThreeCarrierInterfaceAPIPrintProxy
    {
        /// <summary>
        /// _repo and _crud both hold the base repository, and _punitOfWork and _unitofWork both
        /// hold the base unit of work; the constructor assigns each pair from the same source.
        /// </summary>
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _punitOfWork;
        private readonly CrudRepositoryBase _crud;
        private readonly UnitOfWork<Model.Models.scmwmsContext> _unitofWork;
        private readonly IWmsWorkContext _unity;
        private WHConfigQueryDTO _whModel;
        private UDFSettingDTO _udfSettingDto;
        private CarrierEditDTO _carrier;
        private ShippingOrderEditDTO _order;
        private ShippingPackingDetailQueryDTO _packingDetail;
        private List<ShippingPackingDetailListQueryDTO> _packingDetailList;
        private OwnerEditDTO _owner;
        private CarrierInterfaceEditDTO _carrierInterface;
        private decimal _cartonWeight;
        private bool _isWave;
        private UDFSettingDTO _reportValueInfo;
        /// <summary>
        /// Parcel count: it replaces #parcelQty in the request and is the denominator of the
        /// "n/total" text written by SetSubOrderNo.
        /// </summary>
        private int _processDataCount;
        /// <summary>
        /// When true, GetWayBill posts to _interfaceModel.INTERFACE_URL instead of the carrier's
        /// own INTERFACE_URL.
        /// </summary>
        private bool _multiplatformname;
        private interface_setting _interfaceModel;

        /// <summary>
        /// Pulls repo and unitOfWork from the base class after base(unity) has run, so these fields
        /// alias the base members rather than creating new ones.
        /// </summary>
        public CarrierApi_SFKDGJ(IWmsWorkContext unity) : base(unity)
        {
            _unity = unity;
            _repo = this.repo;
            _crud = this.repo;
            _unitofWork = this.unitOfWork;
            _punitOfWork = this.unitOfWork;
        }
        #region 顺丰快递管家下单接口
        //请求消息结构体
        [DataContract]
        public class OrderResponse
        {
            [DataMember]
            public string succ { get; set; }
            [DataMember]
            public string msg { get; set; }
            [DataMember]
            public msgData result { get; set; }

        }

        /// <summary>
        /// Mirrors the result object of the order reply. SetSubOrderNo also deserializes a stored
        /// SUB_ORDER JSON text into this type.
        /// </summary>
        [DataContract]
        public class msgData
        {
            [DataMember]
            public string errMsg { get; set; }
            [DataMember]
            public string twoDimensionCode2 { get; set; }
            [DataMember]
            public string remark { get; set; }
            [DataMember]
            public string limitTypeCode { get; set; }
            [DataMember]
            public string sourceCityCode { get; set; }
            [DataMember]
            public string destPortCode { get; set; }
            [DataMember]
            public string destCityCode { get; set; }
            [DataMember]
            public string newAbflag { get; set; }
            [DataMember]
            public string newIcon { get; set; }
            [DataMember]
            public string destTeamCode { get; set; }
            [DataMember]
            public string filter_result { get; set; }
            [DataMember]
            public string goodsNumber { get; set; }
            [DataMember]
            public string printIcon { get; set; }
            [DataMember]
            public string sourceTeamCode { get; set; }
            [DataMember]
            public string destDeptCodeMapping { get; set; }
            [DataMember]
            public string abFlag { get; set; }
            [DataMember]
            public string printFlag { get; set; }
            [DataMember]
            public string currencySymbol { get; set; }
            [DataMember]
            public string sourceDeptCode { get; set; }
            [DataMember]
            public string goodsValueTotal { get; set; }
            [DataMember]
            public string cargoTypeCode { get; set; }
            [DataMember]
            public string destCountry { get; set; }
            [DataMember]
            public string destDeptCode { get; set; }
            [DataMember]
            public string sourceTransferCode { get; set; }
            [DataMember]
            public string destTransferCode { get; set; }
            [DataMember]
            public string destTeamCodeMapping { get; set; }
            [DataMember]
            public string expressTypeCode { get; set; }
            [DataMember]
            public string xbFlag { get; set; }
            [DataMember]
            public string destPostCode { get; set; }
            [DataMember]
            public string orderId { get; set; }
            [DataMember]
            public string origincode { get; set; }
            [DataMember]
            public string destcode { get; set; }
            /// <summary>
            /// Arrives as a JSON array encoded inside a string, so it is deserialized a second time
            /// into waybillNoInfoList1.
            /// </summary>
            [DataMember]
            public string waybillNoInfoList { get; set; }
            /// <summary>
            /// Never filled by the service itself; the callers set it after parsing
            /// waybillNoInfoList, and it must be filled before anything indexes it.
            /// </summary>
            [DataMember]
            public List<waybillNoInfoLists> waybillNoInfoList1 { get; set; }
            /// <summary>
            /// SetSubOrderNo reads routeLabelData from the first entry only.
            /// </summary>
            [DataMember]
            public List<routeLabelInfo> routeLabelInfo { get; set; }
            [DataMember]
            public string destRouteLabel { get; set; }
            [DataMember]
            public string codingMapping { get; set; }
            [DataMember]
            public string proName { get; set; }
            [DataMember]
            public string twoDimensionCode { get; set; }
            [DataMember]
            public string codingMappingOut { get; set; }
            [DataMember]
            public string proCode { get; set; }
        }

        [DataContract]
        public class waybillNoInfoLists
        {
            [DataMember]
            public int waybillType { get; set; } //运单类型
            [DataMember]
            public string waybillNo { get; set; } //运单号
        }

        #endregion
        /// <summary>
        /// Maps product names to the expressTypeId values sent in the request; GetWayBill falls
        /// back to 1 when the configured mapping has no usable entry.
        /// </summary>
        public enum expressTypeIdEnum
        {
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


        /// <summary>
        /// Exposes resResponse.WayBill wrapped in atl&lt;string&gt;.
        /// </summary>
        public override object ResponseData => new atl<string>(resResponse.WayBill);

        #region 自定义属性
        /// <summary>
        /// MD5, Hex and DateTime settings apply to the inherited signing hooks; placeOrder builds
        /// its own SHA-512 sign independently of them.
        /// </summary>
        protected override EncryptType EncryptType => Sign.Encrypt.EncryptType.MD5;

        protected override EncodeType EncodeType => Sign.Encode.EncodeType.Hex;

        protected override TSType TSType => TS.TSType.DateTime;


        public UDFSettingDTO GetUdfSettingDto()
        {
            return _udfSettingDto;
        }

        #endregion


        /// <summary>
        /// Validates the recipient phone and the interface setting, resolves the product id, posts
        /// the order, and returns the master waybill, optionally followed by a comma and the print
        /// report id. Every exception is turned into a failed Result instead of being thrown.
        /// </summary>
        public Result<string> GetWayBill()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_order.CUSTOMER_PHONE) && string.IsNullOrWhiteSpace(_order.CUSTOMER_FAX))
                {
                    return Result<string>.CreateFail("收件人-电话与手机，必填一个!", null);
                }
                var resMsg = string.Empty;
                var message = "";
                // _multiplatformname picks between the platform-wide interface URL and the
                // carrier's own URL.
                var url = _multiplatformname ? _interfaceModel.INTERFACE_URL : _carrier.INTERFACE_URL;
                ProcessCarrierInterfaceSetting psetting = new ProcessCarrierInterfaceSetting();
                psetting.SetParam(_carrierInterface, _order, _carrier, _packingDetailList, _owner, _cartonWeight,
                    _packingDetail, _whModel, _reportValueInfo, null);
                // The setting is built from the instance fields, so those fields must be assigned
                // before this call.
                var setting = psetting.BuildCarrierInterfaceSetting();
                if (!string.IsNullOrEmpty(message) || setting == null)
                {
                    return Result<string>.CreateFail(message, null);
                }
                if (string.IsNullOrEmpty(setting.AppKey))
                {
                    return Result<string>.CreateFail("顺丰快递管家下单接口，校验码【AppKey】不能为空！", null);
                }
                if (string.IsNullOrEmpty(setting.AppSecret))
                {
                    return Result<string>.CreateFail("顺丰快递管家下单接口，客户编码【AppSecret】不能为空！", null);
                }
                #region 产品信息ID
                int ExpressId = 1;
                // The stored mapping uses "&" between pairs, so it is turned into JSON first. For
                // example {"A":1&"B":6} becomes {"A":1,"B":6}.
                string CustomerType = setting.CustomerType.Replace("&", ",");
                LogEx.LogInfo("顺丰快递管家参数:" + CustomerType);
                // Looks up the current carrier name in the mapping. A missing name yields the
                // default pair, whose Value is 0. A null CustomerType or invalid JSON throws and
                // ends in the catch below.
                ExpressId = JsonConvert.DeserializeObject<Dictionary<string, int>>(CustomerType).FirstOrDefault(x => x.Key == _carrier.CARRIER_NAME).Value;
                // Value 0 means not found (or mapped to 0), so the standard product id 1 is used
                // instead.
                ExpressId = ExpressId == 0 ? 1 : ExpressId;
                #endregion
                var phone = string.IsNullOrEmpty(_carrier.CARRIER_PHONE1) ? _carrier.CARRIER_PHONE2 : _carrier.CARRIER_PHONE1;
                var contact = string.IsNullOrEmpty(_carrier.CARRIER_CONTACT1) ? _carrier.CARRIER_CONTACT2 : _carrier.CARRIER_CONTACT1;
                // The quotes around "#expressTypeId" are removed with the placeholder, so the id
                // becomes a JSON number. For example "expressTypeId":"#expressTypeId" turns into
                // "expressTypeId":6.
                var data = setting.RequestData
                    .Replace("#parcelQty", _processDataCount.ToString())
                    .Replace(@"""#expressTypeId""", ExpressId.ToString())
                    .Replace("#CARRIER_PHONE", phone)
                    .Replace("#CARRIER_CONTACT", contact);
                LogEx.LogInfo("顺丰快递管家请求参数:" + data);
                LogEx.LogInfo("顺丰快递管家接口请求地址:" + url);
                // The request is signed with args.Common's AppKey and AppSecret. The setting
                // values checked above are not passed here.
                var strResult = placeOrder(url, args.Common.AppKey, args.Common.AppSecret, data);
                LogEx.LogInfo("顺丰快递管家接口返回数据:" + strResult);
                var response = JsonConvert.DeserializeObject<OrderResponse>(strResult);
                // Must run before the waybill is read at index 0, since waybillNoInfoList1 only
                // exists after this second parse.
                response.result.waybillNoInfoList1 = JsonConvert.DeserializeObject<List<waybillNoInfoLists>>(response.result.waybillNoInfoList);
                //处理返回数据
                if (!string.IsNullOrEmpty(response.succ) && response.succ != "ok")
                {
                    return Result<string>.CreateFail("调用接口返回错误:" + response.msg + "日志ID：" + LogEx.GetTransactionId(), null);
                }
                // The first list entry is taken as the master waybill number.
                var wayBill = response.result.waybillNoInfoList1[0].waybillNo;
                if (_isWave)
                {
                    // Wave printing prefers PrintReportID2 and keeps PrintReportID when the second
                    // one is empty.
                    setting.PrintReportID = string.IsNullOrEmpty(setting.PrintReportID2) ? setting.PrintReportID : setting.PrintReportID2;
                }
                if (!string.IsNullOrEmpty(setting.PrintReportID))//新增面单报表
                {
                    // For example waybill "W1" and report "R1" give "W1,R1". Callers must split on
                    // the comma.
                    wayBill = $"{wayBill},{setting.PrintReportID}";
                }
                if (_udfSettingDto == null)
                {
                    _udfSettingDto = new UDFSettingDTO();
                }

                var result = Result<string>.CreateSuccess(wayBill);
                result.msg = resMsg;
                return result;
            }
            catch (Exception ex)
            {
                return Result<string>.CreateFail("调用【创建订单】-获取运单号接口发生错误:" + ex.Message + "日志ID：" + Quantum.FrameWorkCore.Log.LogEx.GetTransactionId(), null);
            }
        }



        /// <summary>
        /// 判断该笔订单是否需要子单
        /// </summary>
        /// <returns></returns>
        public bool GetIsWayBill()
        {
            // Returns true when no stored waybill row for this carrier and order carries a
            // SUB_ORDER value, meaning no master response has been saved yet.
            if (_repo.GetByQuery<carrier_waybill>(p => p.CARRIER_ID == _carrier.CARRIER_ID && p.SHIPPING_ORDER_ID == _order.SHIPPING_ORDER_ID)
            .Where(x => x.SUB_ORDER != null).FirstOrDefault() == null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 获取下一个子单号
        /// </summary>
        /// <returns></returns>
        public Result<string> SetSubOrderNo()
        {
            var resMsg = string.Empty;
            // All waybill rows already stored for this carrier and order. The row with SUB_ORDER
            // holds the master reply, and CW_UDF10 numbers each row.
            var list = _repo.GetByQuery<carrier_waybill>(x => x.CARRIER_ID == _carrier.CARRIER_ID && x.SHIPPING_ORDER_ID == _order.SHIPPING_ORDER_ID);

            // If no row has SUB_ORDER, query is null and the deserialization below throws a
            // NullReferenceException.
            var query = list.Where(x => x.SUB_ORDER != null).FirstOrDefault();
            // CW_UDF10 holds the sequence number of each stored waybill; the highest plus one
            // numbers the next sub-waybill. Values are compared as numbers, null values are
            // skipped, and a non-numeric value makes int.Parse throw.
            var number = list.Where(x => x.CW_UDF10 != null).Max(x => int.Parse(x.CW_UDF10));
            //查到母单
            var saveString = JsonConvert.DeserializeObject<msgData>(query.SUB_ORDER);
            // The entry of the saved waybill list at the next sequence position is used as the
            // sub-waybill number.
            var waybillno = saveString.waybillNoInfoList1[number].waybillNo;
            if (_udfSettingDto == null)
            {
                _udfSettingDto = new UDFSettingDTO();
            }
            // Label fields come from the master reply's first route label, so every sub-waybill
            // prints the same routing data.
            _udfSettingDto.UDF1 = saveString.routeLabelInfo[0].routeLabelData.destRouteLabel;
            _udfSettingDto.UDF2 = saveString.routeLabelInfo[0].routeLabelData.codingMapping;
            // The two-dimension code text of the master is reused with the master waybill number
            // swapped for the sub-waybill number.
            _udfSettingDto.UDF3 = saveString.routeLabelInfo[0].routeLabelData.twoDimensionCode.Replace(query.WAYBILL_NO, waybillno);
            _udfSettingDto.UDF4 = saveString.routeLabelInfo[0].routeLabelData.proName;
            _udfSettingDto.UDF5 = saveString.routeLabelInfo[0].routeLabelData.codingMappingOut;
            _udfSettingDto.UDF6 = saveString.routeLabelInfo[0].routeLabelData.proCode;
            // For example, number 1 and _processDataCount 3 give "2/3 母单号" followed by the master
            // waybill number.
            _udfSettingDto.UDF7 = $"{number + 1}/{_processDataCount} 母单号 {query.WAYBILL_NO}";
            LogEx.LogInfo("当前子单信息:" + _udfSettingDto.UDF7);
            // Stores the new sequence value in the same text form that CW_UDF10 is parsed from
            // above.
            _udfSettingDto.UDF10 = (number + 1).ToString();

            var result = Result<string>.CreateSuccess(waybillno);
            result.msg = resMsg;
            return result;
        }

        /// <summary>
        /// MD5后Base64 
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private static string MD5ToBase64String(string str)
        {
            // Hashes the UTF-8 bytes with MD5 and returns the 16-byte digest as Base64, which is
            // 24 characters with padding.
            var md5 = new MD5CryptoServiceProvider();
            var result = md5.ComputeHash(Encoding.UTF8.GetBytes(str));
            return Convert.ToBase64String(result);
        }

        /// <summary> 
        /// 获取当前时间戳(秒) 的字符串形式
        /// </summary> 
        /// <returns></returns> 
        private static string GetTimeStamp()
        {
            // Whole seconds between local DateTime.Now and the 1970 epoch, with no time zone
            // conversion; Convert.ToInt64 rounds the fractional seconds.
            long ts = Convert.ToInt64((DateTime.Now - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds);
            return ts.ToString();
        }

        /// <summary>
        /// Percent-encodes character by character and uppercases the escapes, so "a/b" becomes
        /// "a%2Fb". A space encodes to the one-character "+", so it is kept as a raw space.
        /// </summary>
        private static string UrlEncode(string str)
        {
            StringBuilder builder = new StringBuilder();
            foreach (char c in str)
            {
                if (HttpUtility.UrlEncode(c.ToString()).Length > 1)
                {
                    builder.Append(HttpUtility.UrlEncode(c.ToString()).ToUpper());
                }
                else
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// 获取HTTP请求返回的报文
        /// </summary>
        /// <param name="args"></param>
        /// <param name="url">请求地址</param>
        /// <returns>HTTP报文</returns>
        protected override string GetWebResponse(Args args, Dictionary<string, string> bodyParam, string url = "")
        {
            try
            {
                // Builds _order and _carrier lazily from the cached order and the Carrier entity
                // when they were not set.
                if (_order == null)
                {
                    _order = orderCache.BuildOrderDTO();
                }
                if (_carrier == null)
                {
                    _carrier = WmsAutoMapper.Mapper.Map<carrier, CarrierEditDTO>(Carrier);
                }

                if (string.IsNullOrWhiteSpace(_order.CUSTOMER_PHONE) && string.IsNullOrWhiteSpace(_order.CUSTOMER_FAX))
                {
                    throw new Exception("收件人-电话与手机，必填一个!");
                }
                var resMsg = string.Empty;
                var message = "";
                url = args.HttpInfo.Url;
                if (args == null)
                {
                    throw new Exception(message);
                }
                if (string.IsNullOrEmpty(args.Common.AppKey))
                {
                    throw new Exception("顺丰快递管家下单接口，校验码【AppKey】不能为空！");
                }
                if (string.IsNullOrEmpty(args.Common.AppSecret))
                {
                    throw new Exception("顺丰快递管家下单接口，客户编码【AppSecret】不能为空！");
                }

                var phone = string.IsNullOrEmpty(_carrier.CARRIER_PHONE1) ? _carrier.CARRIER_PHONE2 : _carrier.CARRIER_PHONE1;
                var contact = string.IsNullOrEmpty(_carrier.CARRIER_CONTACT1) ? _carrier.CARRIER_CONTACT2 : _carrier.CARRIER_CONTACT1;
                // Only the carrier phone and contact placeholders are filled here; the rest of
                // args.Data is posted as given.
                var data = args.Data.Replace("#CARRIER_PHONE", phone).Replace("#CARRIER_CONTACT", contact);

                LogEx.LogInfo("顺丰快递管家请求参数:" + data);
                var strResult = placeOrder(url, args.Common.AppKey, args.Common.AppSecret, data);
                LogEx.LogInfo("顺丰快递管家接口返回数据:" + strResult);
                var response = JsonConvert.DeserializeObject<OrderResponse>(strResult);
                // Stricter than GetWayBill: success requires succ to equal "ok" and a non-null
                // result. Anything else throws.
                if (response?.succ == "ok" && response.result != null)
                {
                    response.result.waybillNoInfoList1 = JsonConvert.DeserializeObject<List<waybillNoInfoLists>>(response.result.waybillNoInfoList);
                    var wayBill = response.result.waybillNoInfoList1[0].waybillNo;
                    // Uses the request's CARTON_NO, or the packing detail's carton number when
                    // that is empty. The value may end up null.
                    var carno = string.IsNullOrEmpty(interfaceRequest.CARTON_NO) ? interfaceRequest.PackingDetail?.CARTON_NO : interfaceRequest.CARTON_NO;
                    LogEx.LogInfo("顺丰快递管家开始更新箱号信息:" + carno);
                    UpdatePackDetailUDF(carno, response);
                    return wayBill;
                }
                else
                {
                    throw new Exception("调用接口返回错误:" + response.msg + "日志ID：" + LogEx.GetTransactionId());
                }
            }
            catch (Exception ex)
            {
                // Every error above is wrapped again, so the message of an inner failure shows up
                // inside this outer text together with the log ID.
                throw new Exception("调用【创建订单】-获取运单号接口发生错误:" + ex.Message + "日志ID：" + LogEx.GetTransactionId());
            }

        }

        /// <summary>
        /// 更新箱单表的UDF 以让打印更方便
        /// </summary>
        /// <param name="carno"></param>
        public void UpdatePackDetailUDF(string carno, OrderResponse response)
        {
            // Matches rows whose CARTON_NO or SHIPPING_ORDER_ID equals carno. Each row gets eight
            // label fields and is marked for update; when nothing matches, only the commit runs.
            repo.GetByQuery<shipping_packing_detail>(d => d.CARTON_NO == carno || d.SHIPPING_ORDER_ID == carno, true, false).ForEach(packingDeail =>
            {
                packingDeail.SPD_UDF8 = response.result.destTeamCode;
                packingDeail.SPD_UDF7 = response.result.codingMappingOut;
                packingDeail.SPD_UDF6 = response.result.proName;
                packingDeail.SPD_UDF5 = response.result.twoDimensionCode;
                packingDeail.SPD_UDF4 = response.result.codingMapping;
                packingDeail.SPD_UDF3 = response.result.destRouteLabel;
                packingDeail.SPD_UDF2 = response.result.destcode;
                packingDeail.SPD_UDF1 = response.result.origincode;
                _repo.Update(packingDeail);
            });

            // A single commit after the loop persists all the updated rows together.
            unitOfWork.Commit(true);
        }

        #region 开发接口加密方式,先用Second接口测试验证看是否签名验证OK



        /// <summary>
        /// MD5 over the UTF-8 text of content followed by secretKey, returned as Base64. For
        /// example, content "a" and key "b" hash "ab".
        /// </summary>
        public static string CalculateDigest(String content, String secretKey)
        {
            var encryptText = content + secretKey;
            var md5 = MD5.Create();
            var keyBytes = Encoding.GetEncoding("utf-8").GetBytes(encryptText);
            var digestBytes = md5.ComputeHash(keyBytes);
            return Convert.ToBase64String(digestBytes);
        }

        /// <summary>
        /// These inherited hooks return empty values because the body and sign for this carrier are
        /// built in GetWebResponse and placeOrder.
        /// </summary>
        protected override Dictionary<string, string> BuilderPrintBodyParam(Args args) => new Dictionary<string, string>();

        protected override string GetOriginalSignStr(Args args)
        {
            return "";
        }

        protected override Dictionary<string, string> BuilderBodyParam(Args args)
        {
            return new Dictionary<string, string>();
        }

        protected override Result<string> ParseWebResponse(string response)
        {
            return new Result<string>();
        }

        protected override string GetOriginalPrintSignStr(Args args)
        {
            return "";
        }

        #endregion
        #region 顺丰快递管家下单接口
        /// <summary>
        /// Posts body as JSON with a 15-second timeout and no redirects. The sign is computed from
        /// the exact body written and the same timestamp sent in the header.
        /// </summary>
        public static string placeOrder(string url, string appId, string sk, string body)
        {
            var WebReq = (HttpWebRequest)HttpWebRequest.Create(url);
            WebReq.Method = "POST";
            WebReq.ContentType = "application/json;charset=utf-8";
            WebReq.Accept = "*/*";
            WebReq.Timeout = 15000;
            WebReq.AllowAutoRedirect = false;
            WebReq.Headers.Add("sendAppId", appId);

            // Computed once so the timestamp header and the signed text carry the same value.
            var timestamp = Timestamp();
            WebReq.Headers.Add("timestamp", timestamp);

            var sign = GenSign(sk, timestamp, body);
            WebReq.Headers.Add("sign", sign);
            WebResponse WebRes = null;
            var data = (string)null;
            try
            {
                var writer = new StreamWriter(WebReq.GetRequestStream());
                writer.Write(body);
                writer.Close();
                // GetResponse throws a WebException for error HTTP statuses; the catch rethrows it
                // unchanged, so callers receive it.
                WebRes = WebReq.GetResponse();
                if (WebRes != null)
                {
                    StreamReader streamReader = new StreamReader(WebRes.GetResponseStream(), Encoding.UTF8);
                    data = streamReader.ReadToEnd();
                    streamReader.Close();
                }


            }
            catch (Exception)
            {


                throw;
            }
            finally
            {
                WebReq = null;
                WebRes = null;
            }
            // Stays null when no response object was returned.
            return data;

        }
        public static string GenSign(string sk, string timestamp, string body)
        {
            StringBuilder w = new StringBuilder();
            w.Append(body);
            w.Append("&sk=").Append(sk);
            w.Append("&timestamp=").Append(timestamp);
            // The signed text is the raw body, then "&sk=" and the secret, then "&timestamp=" and
            // the same value sent in the timestamp header; the receiver can only match the sign if
            // body, secret and timestamp are byte-identical to what is sent.
            var s = System.Convert.ToBase64String(SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes(w.ToString())));
            // Makes the Base64 URL-safe and drops the padding by turning "=" into spaces and
            // trimming them. A SHA-512 digest is 64 bytes, which is 88 Base64 characters with
            // "==", so the result has 86 characters.
            return s.Replace('+', '-').Replace('/', '_').Replace('=', ' ').Trim();
        }
        /// <summary>
        /// Milliseconds (ticks divided by 10000) between local DateTime.Now and the 1970 epoch
        /// converted to local time.
        /// </summary>
        public static string Timestamp()
        {
            DateTime stime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1, 0, 0, 0, 0));
            long t = (DateTime.Now.Ticks - stime.Ticks) / 10000;
            return t.ToString();
        }
        #endregion
    }
}
