/*
 * Requests waybill numbers from the STO express service and sends labels to its cloud printing
 * service. Both calls post a form-encoded body that is signed with an MD5-and-Base64 digest of the
 * content plus the app secret. GetWayBill is a standalone path: SetParam must fill the fields
 * first, the request template comes from ProcessCarrierInterfaceSetting, and errors come back as a
 * failed Result. GetWebResponse is the override the print proxy base calls: it builds its request
 * from args, writes the returned waybill data onto packing-detail rows and leaves the first row in
 * args.Tag. Print later reads that row from args.Tag to fill the label.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using SCM.Contract.ConvertValue;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;

using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

using SCM.RoleManage.DTO;
using IS.WMS7.Service.ThreeCarrierInterface;
using System.Net;
using Panda.IS.WuliuMiddleware.Core.Common;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public class CarrierApi_STO : ThreeCarrierInterfaceAPIPrintProxy
    {
        private CrudRepositoryBase _crud;

        private UnitOfWork<scmwmsContext> _unitofWork;

        private Quantum.Framework.IWmsWorkContext _unity;


        private WHConfigQueryDTO _whModel = null;

        private UDFSettingDTO _udfSettingDto = null;

        private CarrierEditDTO _carrier = null;

        private ShippingOrderEditDTO _order = null;

        private ShippingPackingDetailQueryDTO _packingDetail = null;

        /// <summary>
        /// 绑定面单数据
        /// </summary>
        private List<ShippingPackingDetailListQueryDTO> _packingDetailList = null;

        private OwnerEditDTO _owner = null;

        private CarrierInterfaceEditDTO _carrierInterface = null;


        private decimal _cartonWeight = 0.0m;

        private bool _isWave = false;

        private UDFSettingDTO _reportValueInfo = null;


        /// <summary>
        /// Exposes the waybill held by the base class's resResponse, wrapped in atl&lt;string&gt;,
        /// as the response object.
        /// </summary>
        public override object ResponseData => new atl<string>(resResponse.WayBill);

        /// <summary>
        /// These three overrides are the base proxy's signing choices; the requests in this class
        /// are signed by CalculateDigest instead.
        /// </summary>
        protected override SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt.EncryptType EncryptType => SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt.EncryptType.MD5;

        protected override SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode.EncodeType EncodeType => SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode.EncodeType.Hex;

        protected override SCM.WMS7.Service.ThreeCarrierInterface.TS.TSType TSType => SCM.WMS7.Service.ThreeCarrierInterface.TS.TSType.DateTime;

        public CarrierApi_STO(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
            _unity = unity;

            // Copies the unit of work that the base constructor provides.
            this._unitofWork = this.unitOfWork;

        }

        /// <summary>
        /// Only stores references. GetWayBill reads _order, _carrier and the other fields without
        /// null checks, so this must run first; otherwise the NullReferenceException is caught and
        /// returned as a failed Result.
        /// </summary>
        public void SetParam(CarrierEditDTO carrier, ShippingOrderEditDTO order, ShippingPackingDetailQueryDTO packingDetail, List<ShippingPackingDetailListQueryDTO> packingDetailList, 
            OwnerEditDTO owner, CarrierInterfaceEditDTO carrierInterface, 
            UDFSettingDTO udfSettingDto, decimal cartonWeight, bool isWave, UDFSettingDTO reportValueInfo = null, WHConfigQueryDTO whModel = null)
        {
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

            _whModel = whModel;

        }

        public Result<string> GetWayBill()
        {
            try
            {
                //收货地址验证
                if (string.IsNullOrWhiteSpace(_order.CUSTOMER_PHONE) && string.IsNullOrWhiteSpace(_order.CUSTOMER_FAX))
                {
                    return Result<string>.CreateFail("收件人-电话与手机，必填一个!");
                }
                var successMsg = string.Empty;

                string PackingDetail = "";

                string url = _carrier.INTERFACE_URL;//接口地址;

                ProcessCarrierInterfaceSetting psc = new ProcessCarrierInterfaceSetting();

                // Hands the order, carrier, packing and owner data to the settings builder, which
                // returns the AppKey, AppSecret, CustomerType, request template and report IDs
                // used below.
                psc.SetParam(_carrierInterface, _order, _carrier, _packingDetailList, _owner, _cartonWeight, _packingDetail, _whModel, _reportValueInfo);

                var settings = psc.BuildCarrierInterfaceSetting();

                if (!string.IsNullOrEmpty(PackingDetail) || settings == null) { return Result<string>.CreateFail(PackingDetail); }

                // AppKey is sent as the sender key and AppSecret is the signing secret, so both
                // must be non-empty before any request is made.
                if (string.IsNullOrEmpty(settings.AppKey))
                {
                    return Result<string>.CreateFail("申通下单接口，校验码【AppKey】不能为空！");
                }
                if (string.IsNullOrEmpty(settings.AppSecret))
                {
                    return Result<string>.CreateFail("申通下单接口，客户编码【AppSecret】不能为空！");
                }

                var stoExpresType = 1;//申通订单类型

                //向申通获取订单面单信息，所以无法走生产多个打印组件处理
                var receiveArg = settings.CustomerType.Replace("&", ",");//所有客户类型区分

                LogEx.LogInfo("申通参数:" + receiveArg);
                // Looks up the entry keyed by the carrier name. If there is no match,
                // FirstOrDefault yields a default pair whose Value is 0.
                var keyValue = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, int>>(receiveArg).Where(x => x.Key == _carrier.CARRIER_NAME).FirstOrDefault();

                stoExpresType = keyValue.Value;//客户类型

                // A missing or zero customer type falls back to 1, so an unmatched carrier name
                // still sends express type 1.
                stoExpresType = stoExpresType == 0 ? 1 : stoExpresType;

                #region 构造电话参数

                // The first phone and contact are preferred, and the second ones are used when the
                // first is null or empty.
                var CARRIER_PHONE = string.IsNullOrEmpty(_carrier.CARRIER_PHONE1) ? _carrier.CARRIER_PHONE2 : _carrier.CARRIER_PHONE1;
                var CARRIER_CONTACT = string.IsNullOrEmpty(_carrier.CARRIER_CONTACT1) ? _carrier.CARRIER_CONTACT2 : _carrier.CARRIER_CONTACT1;
                #endregion

                // The placeholder is replaced together with its quotes, so "\"#expressTypeId\"" in
                // the template becomes a bare number, such as 2, in the JSON.
                var parameter = settings.RequestData.Replace("\"#expressTypeId\"", stoExpresType.ToString())
                    .Replace("#CARRIER_PHONE", CARRIER_PHONE)
                    .Replace("#CARRIER_CONTACT", CARRIER_CONTACT);

                LogEx.LogInfo("申通请求参数:" + parameter);

                byte[] result = null;

                #region 调用接口

                // UploadValues throws on transport or HTTP errors. The outer catch turns that into
                // a failed Result carrying the log transaction ID.
                using (WebClient client = new WebClient())
                {
                    NameValueCollection value = new NameValueCollection();

                    //form表单参数如：
                    string content = CalculateDigest(parameter, settings.AppSecret);

                    value.Add("content", parameter);
                    value.Add("data_digest", content);
                    value.Add("api_name", "OMS_EXPRESS_ORDER_CREATE");
                    value.Add("from_appkey", settings.AppKey);
                    value.Add("from_code", settings.AppKey);
                    value.Add("to_appkey", "sto_oms");
                    value.Add("to_code", "sto_oms");
                    client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                    result = client.UploadValues(url, "POST", value);
                }

                //返回json格式参数，读取请求获取到的数据
                var JSONContent = Encoding.UTF8.GetString(result);

                LogEx.LogInfo("申通接口返回数据:" + JSONContent);

                #region 返回结果字段处理
                // The reply is parsed into STOResponse, and data is read only when success is
                // true.
                var resultData = Newtonsoft.Json.JsonConvert.DeserializeObject<STOResponse>(JSONContent);


                if (!resultData.success)
                {
                    return Result<string>.CreateFail("调用接口返回错误:" + resultData.errorMsg +
                        "日志ID：" + LogEx.GetTransactionId());
                }

                if (resultData.success)
                {
                    string stoCode = resultData.data.waybillNo;
                    if (_isWave)
                    {
                        // For wave picking, PrintReportID2 replaces PrintReportID when it is set;
                        // otherwise the original report ID is kept.
                        settings.PrintReportID = string.IsNullOrEmpty(settings.PrintReportID2) ? settings.PrintReportID : settings.PrintReportID2;
                    }

                    if (!string.IsNullOrEmpty(settings.PrintReportID))
                    {
                        // The caller receives the waybill and report ID joined by a comma. For
                        // example, waybill 7730 and report R1 give "7730,R1"; with no report ID
                        // the result is just "7730".
                        stoCode = stoCode + "," + settings.PrintReportID;
                    }

                    // Makes sure GetUdfSettingDto returns a non-null object after a successful
                    // call.
                    _udfSettingDto ??= new UDFSettingDTO();

                    var successResult = Result<string>.CreateSuccess(stoCode);
                    // successMsg is still empty here, so the success Result carries an empty
                    // message.
                    successResult.msg = successMsg;
                    return successResult;
                }

                return Result<string>.CreateFail("调用接口返回错误:" + resultData.errorMsg +
                    "日志ID：" + LogEx.GetTransactionId());
                #endregion
                #endregion
            }
            catch (Exception ex)
            {
                return Result<string>.CreateFail("调用【创建订单】-获取运单号接口发生错误:" + ex.Message +
                    "日志ID：" + LogEx.GetTransactionId());
            }
        }

        /// <summary>
        /// Appends the secret to the content, hashes the UTF-8 bytes with MD5 and returns the
        /// 16-byte hash as Base64. For example, content "{}" with secret "k" hashes the string
        /// "{}k".
        /// </summary>
        public static string CalculateDigest(string content, string secretKey)
        {
            string result;
            string text = content + secretKey;
            MD5 mD = MD5.Create();
            byte[] bytes = Encoding.GetEncoding("utf-8").GetBytes(text);
            result = Convert.ToBase64String(mD.ComputeHash(bytes));
            return result;
        }

        /// <summary>
        /// 获取udf设置的值
        /// </summary>
        /// <returns></returns>
        public UDFSettingDTO GetUdfSettingDto()
        {
            // Returns whatever SetParam supplied, or the empty object created after a successful
            // GetWayBill.
            return _udfSettingDto;
        }

        public override void Print()
        {
            // args.Tag holds the packing-detail row that GetWebResponse stored through
            // UpdatePackDetailUDF; the cast yields null if the tag is any other type.
            var tagData = args.Tag as shipping_packing_detail;
            //把消息记录设置到面单的UDF变量上
            AddReplaceObjs("BACKDATA", new Lazy<object>(() => tagData));
            BuildPrintArgs();

            // The reply string from the cloud print call is not used here.
            Print(PrintArgs.Data, PrintArgs.Common.AppSecret, PrintArgs.Common.AppKey, CarrierInterface?.CARRIER_INTERFACE_URL);
        }

        /// <summary>
        /// Uses the same form and digest scheme as the order call, but with the batch print API
        /// name and the merchant target. It returns the raw response text without checking it.
        /// </summary>
        public string Print(string content, string secretKey,string appkey, string url)
        {
            byte[] result = null;
            using (WebClient client = new WebClient())
            {
                NameValueCollection value = new NameValueCollection();

                //form表单参数如：
                string sign = CalculateDigest(content, secretKey);

                value.Add("content", content);
                value.Add("data_digest", sign);
                value.Add("api_name", "WUYOU_CLOUD_PRINTING_BATCH_PRINT_TASKS");
                value.Add("from_appkey", appkey);
                value.Add("from_code", appkey);
                value.Add("to_appkey", "sto_merchant");
                value.Add("to_code", "sto_merchant");


                // Logs the whole form, including the digest, before it is sent.
                LogEx.LogInfo("申通云打印接口请求数据:" + Newtonsoft.Json.JsonConvert.SerializeObject(value));
                client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                result = client.UploadValues(url, "POST", value);
            }

            //返回json格式参数，读取请求获取到的数据
            var JSONContent = Encoding.UTF8.GetString(result);

            LogEx.LogInfo("申通云打印接口返回数据:" + JSONContent);

            return JSONContent;
        }

        /// <summary>
        /// Returns an empty string; signing happens inside the form posts rather than through the
        /// base class's signature strings.
        /// </summary>
        protected override string GetOriginalPrintSignStr(Args args)
        {
            return "";
        }

        protected override string GetWebResponse(Args args, Dictionary<string, string> bodyParam, string url = "")
        {
            try
            {
                #region 查询数据
                // When SetParam was not called, the order and carrier are filled from the base
                // class's order cache and Carrier entity.
                if (_order == null)
                {
                    _order = orderCache.BuildOrderDTO();
                }


                if (_carrier == null)
                {
                    _carrier = WmsAutoMapper.Mapper.Map<carrier, CarrierEditDTO>(Carrier);
                }
                #endregion

                //收货地址验证
                if (string.IsNullOrWhiteSpace(_order.CUSTOMER_PHONE) && string.IsNullOrWhiteSpace(_order.CUSTOMER_FAX))
                {
                    throw new Exception("收件人-电话与手机，必填一个!");
                }

                string PackingDetail = "";

                // The URL comes from args.HttpInfo, and any url argument passed in is overwritten.
                url = args.HttpInfo.Url;
                if (args == null)
                {
                    throw new Exception(PackingDetail);
                }

                if (string.IsNullOrEmpty(args.Common.AppKey))
                {
                    throw new Exception("申通下单接口，校验码【AppKey】不能为空！");
                }
                if (string.IsNullOrEmpty(args.Common.AppSecret))
                {
                    throw new Exception("申通下单接口，客户编码【AppSecret】不能为空！");
                }

                #region 构造电话参数

                var CARRIER_PHONE = string.IsNullOrEmpty(_carrier.CARRIER_PHONE1) ? _carrier.CARRIER_PHONE2 : _carrier.CARRIER_PHONE1;
                var CARRIER_CONTACT = string.IsNullOrEmpty(_carrier.CARRIER_CONTACT1) ? _carrier.CARRIER_CONTACT2 : _carrier.CARRIER_CONTACT1;
                #endregion

                // Unlike GetWayBill, only the phone and contact placeholders are replaced;
                // args.Data is expected to already hold the express type.
                var parameter = args.Data.Replace("#CARRIER_PHONE", CARRIER_PHONE)
                    .Replace("#CARRIER_CONTACT", CARRIER_CONTACT);

                LogEx.LogInfo("申通请求参数:" + parameter);

                byte[] result = null;

                #region 调用接口
                using (WebClient client = new WebClient())
                {
                    NameValueCollection value = new NameValueCollection();

                    //form表单参数如：
                    string content = CalculateDigest(parameter, args.Common.AppSecret);

                    value.Add("content", parameter);
                    value.Add("data_digest", content);
                    value.Add("api_name", "OMS_EXPRESS_ORDER_CREATE");
                    value.Add("from_appkey", args.Common.AppKey);
                    value.Add("from_code", args.Common.AppKey);
                    value.Add("to_appkey", "sto_oms");
                    value.Add("to_code", "sto_oms");
                    client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                    result = client.UploadValues(url, "POST", value);
                }
                #endregion


                //返回json格式参数，读取请求获取到的数据
                var JSONContent = Encoding.UTF8.GetString(result);

                LogEx.LogInfo("申通接口返回数据:" + JSONContent);

                #region 返回结果字段处理
                STOResponse response = Newtonsoft.Json.JsonConvert.DeserializeObject<STOResponse>(JSONContent);


                // Every failure in this method is thrown. The outer catch wraps it again, so the
                // message carries the prefix and the transaction ID.
                if (!response.success)
                {
                    throw new Exception("调用接口返回错误:" + response.errorMsg +
                        "日志ID：" + LogEx.GetTransactionId());
                }

                if (response.success)
                {
                    var waybillNo = response.data.waybillNo;
                    // The carton number is taken from the request, falling back to its packing
                    // detail when the request's own value is empty.
                    string CartonNo = string.IsNullOrEmpty(interfaceRequest.CARTON_NO) ? interfaceRequest.PackingDetail?.CARTON_NO : interfaceRequest.CARTON_NO;
                    

                    // The stored row is what Print later reads from args.Tag.
                    args.Tag= UpdatePackDetailUDF(CartonNo, response.data);

                    return waybillNo;
                }

                throw new Exception("调用接口返回错误:" + response.errorMsg +
                    "日志ID：" + LogEx.GetTransactionId());
                #endregion
            }
            catch (Exception ex)
            {
                throw new Exception("调用【创建订单】-获取运单号接口发生错误:" + ex.Message +
                    "日志ID：" + LogEx.GetTransactionId());
            }
        }

        /// <summary>
        /// Finds all rows whose carton number or shipping order ID equals carno, copies the waybill
        /// and the five reply fields into them, and commits once after every row is updated.
        /// </summary>
        public shipping_packing_detail UpdatePackDetailUDF(string carno, OrderCreateResponse response)
        {
            var packingDetails = this.repo.GetByQuery<shipping_packing_detail>(d => d.CARTON_NO == carno || d.SHIPPING_ORDER_ID == carno, true, false);

            packingDetails.ForEach(packingDeail =>
            {
                packingDeail.WAYBILL_NO = response.waybillNo;

                // UDF slots are fixed: orderNo to UDF5, sourceOrderId to UDF4, safeNo to UDF3,
                // packagePlace to UDF2, bigWord to UDF1.
                packingDeail.SPD_UDF5 = response.orderNo;
                packingDeail.SPD_UDF4 = response.sourceOrderId;
                packingDeail.SPD_UDF3 = response.safeNo;
                packingDeail.SPD_UDF2 = response.packagePlace;
                packingDeail.SPD_UDF1 = response.bigWord;

                this.repo.Update(packingDeail);
            });

            unitOfWork.Commit(true);

            // First throws InvalidOperationException when no row matched; in GetWebResponse that
            // becomes a wrapped exception after the commit.
            return packingDetails.First();
        }

        protected override Dictionary<string, string> BuilderPrintBodyParam(Args args)
        {
            // Returns an empty body, because Print builds its form itself.
            return new Dictionary<string, string>();
        }



        #region 私有方法
        protected override string GetOriginalSignStr(Args args)
        {
            return "";
        }

        protected override Dictionary<string, string> BuilderBodyParam(Args args)
        {
            // Returns an empty body; GetWebResponse builds its form itself rather than relying on
            // this hook.
            return new Dictionary<string, string>();
        }



        protected override Result<string> ParseWebResponse(string response)
        {
            // Does no parsing and returns a new empty Result.
            return new Result<string>();
        }
        #endregion

        public void AuthorizeToken()
        {
        }
    }

    /// <summary>
    /// 响应参数
    /// </summary>
    public class STOResponse
    {
        public bool success { get; set; }
        public string errorCode { get; set; }
        public string errorMsg { get; set; }
        public OrderCreateResponse data { get; set; }
    }

    /// <summary>
    /// Waybill details from a successful order. waybillNo is returned to callers, and all six
    /// fields are written to packing-detail rows by UpdatePackDetailUDF.
    /// </summary>
    public class OrderCreateResponse
    {
        public string orderNo { get; set; }
        public string waybillNo { get; set; }
        public string bigWord { get; set; }
        public string packagePlace { get; set; }
        public string sourceOrderId { get; set; }
        public string safeNo { get; set; }
    }
}
