/*
 * Requests a JD-style waybill number for one shipping order and records the carrier's routing
 * details for it. SetParam must be called first: it stores the order, carrier, packing and
 * interface settings in fields that GetWayBill reads. GetWayBill builds the request body from
 * those settings and fills in a branch code from the per-carrier table that CarrierInit builds in
 * the constructor. It then posts a signed form to create the waybill, and posts a second signed
 * form with the new number to query its routing codes. Those codes are copied into a UDF settings
 * object, which GetUdfSettingDto hands back to the caller.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.RoleManage.DTO;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Extension.Extends;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public class CarrierApi_JDOld
    {
        private readonly CrudRepositoryBase _crud;
        private readonly UnitOfWork<scmwmsContext> _unitofWork;
        private readonly IWmsWorkContext _unity;

        public CarrierApi_JDOld(IWmsWorkContext unity, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitOfWork)
        {
            _unity = unity;
            _crud = crud;
            _unitofWork = unitOfWork;
            // GetWayBill looks up carriers in _carrierdic, so it must be filled before any call.
            // Only ZTO, DORVARO and 中国邮政 are known; other carriers fail as unconfigured.
            CarrierInit();
        }

        private WHConfigQueryDTO _whModel;
        /// <summary>
        /// Can come in as null from SetParam; GetWayBill then creates one once the routing query
        /// succeeds, so GetUdfSettingDto may still return null after a failed call.
        /// </summary>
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
        private int _processDataCount;//订单数
        private VWavePickTaskDetailList _pickTaskModel;
        private string _customArea;
        private ShippingOrderEditDTO _somaker;
        private bool _multiplatformname;
        private interface_setting _interfaceModel;
        private string _standardPrintingUrl;
        private string _customizeUrl;

        /// <summary>
        /// Only stores references; nothing is validated here, so a null order or carrier shows up
        /// later as a failed result from GetWayBill.
        /// </summary>
        public void SetParam(string standardPrintingUrl, string customizeUrl, interface_setting interfaceModel, bool multiplatformname, int processDataCount, VWavePickTaskDetailList pickTaskModel, ShippingOrderEditDTO somaker, CarrierEditDTO carrier, ShippingOrderEditDTO order, ShippingPackingDetailQueryDTO packingDetail, List<ShippingPackingDetailListQueryDTO> packingDetailList, OwnerEditDTO owner, CarrierInterfaceEditDTO carrierInterface, UDFSettingDTO udfSettingDto, decimal cartonWeight, bool isWave, UDFSettingDTO reportValueInfo = null, WHConfigQueryDTO whModel = null)
        {
            _standardPrintingUrl = standardPrintingUrl;
            _customizeUrl = customizeUrl;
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
            _whModel = whModel;
            _pickTaskModel = pickTaskModel;
            _somaker = somaker;
            _multiplatformname = multiplatformname;
            _interfaceModel = interfaceModel;
        }

        /// <summary>
        /// Any exception inside, including null fields left by a missing SetParam call, is caught
        /// and returned as a fail result with the message prefixed, so callers must check the
        /// result rather than catch.
        /// </summary>
        public Result<string> GetWayBill()
        {
            try
            {
                //收件人-电话与手机，必填一个
                if (string.IsNullOrWhiteSpace(_order.CUSTOMER_PHONE) && string.IsNullOrWhiteSpace(_order.CUSTOMER_FAX))
                {
                    return Result<string>.CreateFail("收件人-电话与手机，必填一个!");
                }

                string msg = string.Empty;
                string error = "";
                // When the multi-platform flag is set, the interface setting's URL replaces the
                // carrier's own; both calls below use this one URL.
                string requestUrl = _multiplatformname ? _interfaceModel.INTERFACE_URL : _carrier.INTERFACE_URL;
                ProcessCarrierInterfaceSetting processSetting = new ProcessCarrierInterfaceSetting();
                processSetting.SetParam(_carrierInterface, _order, _carrier, _packingDetailList, _owner, _cartonWeight,
                    _packingDetail, _whModel, _reportValueInfo);
                // The request body comes back as text holding a @branchCode@ placeholder, which
                // the branch code from the carrier table replaces.
                CarrierInterfaceCommonArgs mailNo = processSetting.BuildCarrierInterfaceSetting();
                string requestXmlData = mailNo.RequestData;
                // FirstOrDefault on a dictionary yields a default pair with a null Value when the
                // key is absent, which is how an unknown CARRIER_ID is detected.
                KeyValuePair<string, Dictionary<string, string>> keyValuePair = _carrierdic.FirstOrDefault(x => x.Key == _carrier.CARRIER_ID);
                if (keyValuePair.Value == null)
                {
                    throw new Exception("承运商" + _carrier.CARRIER_ID + "未配置");
                }
                // The 加盟型 code is tried before 直营型; each entry built in CarrierInit holds just one
                // of them, and if neither is present the placeholder is left in the body.
                if (keyValuePair.Value.ContainsKey("加盟型"))
                {
                    requestXmlData = mailNo.RequestData.Replace("@branchCode@", keyValuePair.Value["加盟型"]);
                }
                else if (keyValuePair.Value.ContainsKey("直营型"))
                {
                    requestXmlData = mailNo.RequestData.Replace("@branchCode@", keyValuePair.Value["直营型"]);
                }

                if (!string.IsNullOrEmpty(error) || mailNo == null)
                {
                    return Result<string>.CreateFail(error);
                }

                LogEx.LogInfo("京东接口请求地址:" + requestUrl); //请求URL地址
                LogEx.LogInfo("京东接口请求参数:" + requestXmlData); //请求JSON数据

                //设置表单POST数据
                Dictionary<string, string> dicString = new Dictionary<string, string>();
                // Only content is business data; the other fields are the gateway's common
                // parameters, and all of them take part in the signature.
                dicString.Add("content", requestXmlData);//业务数据
                dicString.Add("v", "2.0");//API协议版本，可选值:2.0。
                dicString.Add("method", "jingdong.ldop.alpha.waybill.receive");//API接口名称。
                dicString.Add("access_token", "YOUR_ACCESS_TOKEN");//（32位）
                dicString.Add("app_key", "YOUR_APP_KEY");//（32位）应用App Key。
                dicString.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));//时间戳，时区为GMT+8 （如：2013-08-30 13:42:59），
                // The signature is computed before sign is added, so it covers every other field
                // but not itself.
                string sign = SignJdRequest(dicString, "YOUR_APP_SECRET");
                dicString.Add("sign", sign);

                string responseText = GetWebResponse(requestUrl, dicString, true);
                LogEx.LogInfo("京东接口成功返回数据:" + responseText);

                responsedata resData = Newtonsoft.Json.JsonConvert.DeserializeObject<responsedata>(responseText);
                // A reply without data is treated as a failure; its raw text and the log
                // transaction id become the error message.
                if (resData.data == null)
                {
                    throw new Exception(responseText + "日志编号:" + LogEx.GetTransactionId());
                }
                // Only the first code in waybillCodeList is used; an empty list throws here and
                // ends up as a fail result.
                string wayBillNo = resData.data.waybillCodeList[0];
                //设置表单POST数据
                Dictionary<string, string> dicString1 = new Dictionary<string, string>();
                dicString1.Add("waybillCode", wayBillNo);
                // Sent as the carrier's own ID.
                dicString1.Add("providerCode", _carrier.CARRIER_ID);
                dicString1.Add("v", "2.0");//API协议版本，可选值:2.0。
                dicString1.Add("method", "jingdong.ldop.alpha.vendor.bigshot.query");//API接口名称。
                dicString1.Add("access_token", "YOUR_ACCESS_TOKEN");//（32位）
                dicString1.Add("app_key", "YOUR_APP_KEY");//（32位）应用App Key。
                dicString1.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));//时间戳，时区为GMT+8 （如：2013-08-30 13:42:59），
                string sign1 = SignJdRequest(dicString1, "YOUR_APP_SECRET");
                dicString1.Add("sign", sign1);
                // The routing query goes to the same URL, and its reply is parsed into the
                // jingdong wrapper classes below.
                string responseText2 = GetWebResponse(requestUrl, dicString1, true);
                jingdong data = (jingdong)Newtonsoft.Json.JsonConvert.DeserializeObject(responseText2, typeof(jingdong));
                // A reply missing any level of this chain throws a NullReferenceException, which
                // the catch block turns into a fail result.
                datas info = data.jingdong_ldop_alpha_vendor_bigshot_query_responce.resultInfo.data;
                if (info == null)
                {
                    throw new Exception(data + "日志编号:" + LogEx.GetTransactionId());
                }

                if (_udfSettingDto == null)
                {
                    _udfSettingDto = new UDFSettingDTO();
                }

                // UDF1 to UDF9 are overwritten in this fixed order, from bigShotCode through
                // waybillCode, on whichever object was supplied, or on a new one.
                _udfSettingDto.UDF1 = info.bigShotCode;
                _udfSettingDto.UDF2 = info.bigShotName;
                _udfSettingDto.UDF3 = info.fromBranchName;
                _udfSettingDto.UDF4 = info.gatherCenterCode;
                _udfSettingDto.UDF5 = info.gatherCenterName;
                _udfSettingDto.UDF6 = info.secondSectionCode;
                _udfSettingDto.UDF7 = info.thirdSectionCode;
                _udfSettingDto.UDF8 = info.toBranchName;
                _udfSettingDto.UDF9 = info.waybillCode;



                if (_isWave) // 判断波次打印取标准报表
                {
                    // For wave printing, PrintReportID2 is chosen when it is non-empty, and
                    // PrintReportID otherwise.
                    mailNo.PrintReportID = string.IsNullOrEmpty(mailNo.PrintReportID2) ? mailNo.PrintReportID : mailNo.PrintReportID2;
                }

                Result<string> resultMessage = Result<string>.CreateSuccess(wayBillNo);
                resultMessage.msg = msg;
                return resultMessage;
            }
            catch (Exception ex)
            {
                return Result<string>.CreateFail("调用【创建订单】-获取运单号接口发生错误:" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the object that GetWayBill filled, so it should be read after a successful
        /// GetWayBill call.
        /// </summary>
        public UDFSettingDTO GetUdfSettingDto()
        {
            return _udfSettingDto;
        }

        /// <summary>
        /// Newtonsoft maps these classes to the routing query reply by property name, so each
        /// property must keep the exact spelling of its JSON key.
        /// </summary>
        public class jingdong
        {
            public getbigshot jingdong_ldop_alpha_vendor_bigshot_query_responce { get; set; }
        }

        public class getbigshot
        {
            public string code { get; set; }

            public resultInfos resultInfo { get; set; }
        }

        public class resultInfos
        {
            public datas data { get; set; }

            public string statusMessage { get; set; }
        }

        public class datas
        {
            /// <summary>
            /// 目的地网点名称
            /// </summary>
            public string toBranchName { get; set; }

            public string secondSectionCode { get; set; }

            /// <summary>
            /// 运单号
            /// </summary>
            public string waybillCode { get; set; }

            /// <summary>
            /// 发货网点名称
            /// </summary>
            public string fromBranchName { get; set; }

            public string thirdSectionCode { get; set; }

            /// <summary>
            /// 集货仓代码
            /// </summary>
            public string gatherCenterCode { get; set; }

            /// <summary>
            /// 目的地大件外单标识
            /// </summary>
            public string bigShotName { get; set; }

            /// <summary>
            /// 集货仓名称
            /// </summary>
            public string gatherCenterName { get; set; }

            /// <summary>
            /// 发件地的大件外单标识
            /// </summary>
            public string bigShotCode { get; set; }
        }

        /// <summary>
        /// Shape of the waybill receive reply; only data.waybillCodeList is read.
        /// </summary>
        public class responsedata
        {
            public resdata data { get; set; }
            public string statusMessage { get; set; }
            public int statusCode { get; set; }
        }

        public class resdata
        {
            public string platformOrderNo { get; set; }
            public List<string> waybillCodeList { get; set; }
        }

        /// <summary>
        /// Encodes the dictionary as a form string and sends it through the string overload below.
        /// </summary>
        public static string GetWebResponse(string url, Dictionary<string, string> dicParam, bool isPost = false,
            string contentType = "application/x-www-form-urlencoded;charset=utf-8")
        {
            string parametersString = PostDataToString(dicParam);
            return GetWebResponse(url, parametersString, isPost, contentType);
        }

        /// <summary>
        /// Produces key=value pairs joined by &amp;, with each value URL-encoded as UTF-8; for
        /// example { a: "x y", b: "" } becomes a=x+y. Pairs with a blank key or value are dropped.
        /// </summary>
        private static string PostDataToString(Dictionary<string, string> dicParam, params string[] excludeParams)
        {
            List<string> parameterList = new List<string>();
            List<string> _excludeParams = new List<string>();
            foreach (var item in dicParam)
            {
                string key = item.Key;
                string value = item.Value;
                // This blank test uses IsNullOrWhiteSpace, while SignJdRequest only skips null or
                // empty values.
                if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value) && !_excludeParams.Contains(key))
                {
                    parameterList.Add(key + "=" + System.Web.HttpUtility.UrlEncode(value, System.Text.Encoding.UTF8));
                }
            }
            // Pairs are joined in the dictionary's enumeration order; unlike the signature, no
            // sorting is done here.
            string parametersString = string.Join("&", parameterList.ToArray());
            return parametersString;
        }

        public static string GetWebResponse(string url, string strData, bool isPost = false,
            string contentType = "application/x-www-form-urlencoded;charset=utf-8")
        {
            // For GET the encoded data goes into the query string; for POST it is written as the
            // request body.
            if (!isPost)
            {
                url = url + "?" + strData;
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = isPost ? "POST" : "GET";
            request.KeepAlive = true;
            request.ContentType = contentType;
            // The timeout is 1000 × 10 × 60 = 600000 milliseconds, which is ten minutes.
            request.Timeout = 1000 * 10 * 60;

            if (isPost)
            {
                byte[] strRequestBytes = System.Text.Encoding.UTF8.GetBytes(strData);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(strRequestBytes, 0, strRequestBytes.Length);
                    stream.Close();
                }
            }
            // GetResponse throws WebException for error status codes, and callers let it
            // propagate.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            string ret = string.Empty;
            // The body is decoded with the response's declared charset, or with UTF-8 when none is
            // given.
            using (StreamReader strResponse = new StreamReader(response.GetResponseStream(), string.IsNullOrEmpty(response.CharacterSet) ? System.Text.Encoding.UTF8 : System.Text.Encoding.GetEncoding(response.CharacterSet)))
            {
                ret = strResponse.ReadToEnd();
                strResponse.Close();
            }
            return ret;
        }

        /// <summary>
        /// Calls the three-argument overload with qhs true, so the secret is added at both ends.
        /// </summary>
        public static string SignJdRequest(IDictionary<string, string> parameters, string secret)
        {
            return SignJdRequest(parameters, secret, true);
        }

        /// <summary>
        /// Builds secret + key1value1 + key2value2 + … (+ secret when qhs is true) with keys
        /// sorted, then returns the MD5 hash as 32 uppercase hex characters.
        /// </summary>
        public static string SignJdRequest(IDictionary<string, string> parameters, string secret, bool qhs)
        {
            // Copying into SortedDictionary orders the pairs by key with its default string
            // comparer, whatever order the caller added them in.
            IEnumerator<KeyValuePair<string, string>> dem = new System.Collections.Generic.SortedDictionary<string, string>(parameters).GetEnumerator();
            StringBuilder query = new StringBuilder(secret);
            while (dem.MoveNext())
            {
                string key = dem.Current.Key;
                string value = dem.Current.Value;
                // Pairs with a null or empty key or value are skipped, so they add nothing to the
                // signed string.
                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                {
                    query.Append(key).Append(value);
                }
            }

            // When qhs is false the secret appears only at the start of the string.
            if (qhs)
            {
                query.Append(secret);
            }

            byte[] bytes = System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(query.ToString()));
            StringBuilder md5 = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                // Format X gives a single digit for bytes below 16, so a leading zero is added;
                // for example 0x0A becomes "A" and then "0A", which keeps every byte at two
                // characters.
                string hex = bytes[i].ToString("X");
                if (hex.Length == 1)
                {
                    md5.Append("0");
                }
                md5.Append(hex);
            }

            return md5.ToString();
        }

        /// <summary>
        /// Maps a carrier id to a table holding one branch type and its code; GetWayBill looks up
        /// entries by the carrier's CARRIER_ID.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _carrierdic;

        /// <summary>
        /// Builds a new dictionary each time it is called, so calling it again resets the table to
        /// these three entries rather than adding duplicates.
        /// </summary>
        public void CarrierInit()
        {
            _carrierdic = new Dictionary<string, Dictionary<string, string>>();

            _carrierdic.Add("ZTO", new Dictionary<string, string>()
            {
                { "加盟型","51320"}
            });

            _carrierdic.Add("DORVARO", new Dictionary<string, string>()
            {
                { "直营型","32068203352000"}
            });

            _carrierdic.Add("中国邮政", new Dictionary<string, string>()
            {
                { "直营型","81100119851636"}
            });
        }
    }
}
