/*
 * Requests an electronic shipping label from the Kuaidi100 waybill API for one packing and returns
 * the tracking number or numbers with the label content. A caller builds the object with the work
 * context and repositories, calls SetParam to load the order, carrier, owner, packing and
 * interface settings into fields, and then calls GetWayBill, which reads only those fields.
 * GetWayBill checks contact phones, has ProcessCarrierInterfaceSetting build the request template,
 * fills placeholders, signs it with MD5 and posts it as a form through doPostForm. The reply is
 * parsed in one of two ways, chosen by exact match on the endpoint URL; for one of them GetData
 * downloads the label HTML.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Net.WebSockets;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.Log;
using System.Net.Http.Headers;
using SCM.WMS7.DTO;
using SCM.WMS7.Service;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// 快递100
    /// </summary>
    public class CarrierApi_KuaiDi100 : BaseCarrierApi
    {
        #region 快递100电子面单字段

        /// <summary>
        /// 仓储系统
        /// </summary>
        private CrudRepositoryBase _crud;

        private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// 仓库配置
        /// </summary>
        private IWmsWorkContext _unity;

        /// <summary>
        /// Optional warehouse configuration; SetParam leaves it null unless given, and it is only
        /// forwarded to the request builder.
        /// </summary>
        private WHConfigQueryDTO _whModel;
        /// <summary>
        /// 自定义配置
        /// </summary>
        private UDFSettingDTO _udfSettingDto;
        /// <summary>
        /// 承运商
        /// </summary>
        private CarrierEditDTO _carrier;
        /// <summary>
        /// 发货单
        /// </summary>
        private ShippingOrderEditDTO _order;
        /// <summary>
        /// 装箱单
        /// </summary>
        private ShippingPackingDetailQueryDTO _packingDetail;
        /// <summary>
        /// 装箱明细集合
        /// </summary>
        private List<ShippingPackingDetailListQueryDTO> _packingDetailList;
        /// <summary>
        /// 货主
        /// </summary>
        private OwnerEditDTO _owner;
        /// <summary>
        /// 接口设置
        /// </summary>
        private CarrierInterfaceEditDTO _carrierInterface;
        /// <summary>
        /// 箱重
        /// </summary>
        private decimal _cartonWeight;
        /// <summary>
        /// 是否为波次
        /// </summary>
        private bool _isWave;

        /// <summary>
        /// Forwarded unchanged to the request builder; may be null.
        /// </summary>
        private UDFSettingDTO _reportValueInfo;

        private int _processDataCount;

        private VWavePickTaskDetailList _pickTaskModel = null;

        private string _customArea;

        private ShippingOrderEditDTO _somaker = null;

        private bool _multiplatformname;

        private interface_setting _interfaceModel;

        private string _standardPrintingUrl;

        private string _customizeUrl;

        private string _requestUrl;

        private Dictionary<string, Dictionary<string, string>> _carrierdic;

        /// <summary>
        /// Number of cases in the shipment; values up to 1 request a single label, larger values
        /// request child waybill numbers.
        /// </summary>
        private int _caseCount;

        /// <summary>
        /// When true, the eorderapi reply is read as a list of label URLs rather than a single
        /// template.
        /// </summary>
        private bool _isParentchildMonogram;

        #endregion
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="unitOfWork"></param>
        /// <param name="crud"></param>
        public CarrierApi_KuaiDi100(IWmsWorkContext unity, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitOfWork)
        {
            // Only stores the dependencies; all order data arrives later through SetParam, which
            // must run before GetWayBill.
            this._unity = unity;
            this._crud = crud;
            this._unitofWork = unitOfWork;
        }

        /// <summary>
        /// 传输参数 
        /// </summary>
        public void SetParam(CarrierEditDTO carrier, ShippingOrderEditDTO order, ShippingPackingDetailQueryDTO packingDetail, List<ShippingPackingDetailListQueryDTO> packingDetailList,
            OwnerEditDTO owner, CarrierInterfaceEditDTO carrierInterface, UDFSettingDTO udfSettingDto, decimal cartonWeight, bool isWave, int caseCount,
            UDFSettingDTO reportValueInfo = null, WHConfigQueryDTO whModel = null, bool isParentchildMonogram = false)
        {
            // Each call overwrites every field, so one instance serves one packing at a time; the
            // optional arguments fall back to null or false.
            this._carrier = carrier;
            this._order = order;
            this._packingDetail = packingDetail;
            this._packingDetailList = packingDetailList;
            this._owner = owner;
            this._carrierInterface = carrierInterface;
            this._udfSettingDto = udfSettingDto;
            this._cartonWeight = cartonWeight;
            this._isWave = isWave;
            this._reportValueInfo = reportValueInfo;
            this._whModel = whModel;
            this._caseCount = caseCount;
            this._isParentchildMonogram = isParentchildMonogram;
        }

        /// <summary>
        /// 调用承运商的用来获取物流面单的接口
        /// </summary>
        /// <returns></returns>
        public Result<string> GetWayBill()
        {
            try
            {

                // Either the CUSTOMER_PHONE or the CUSTOMER_FAX field is enough; the request fails
                // only when both are blank.
                if (string.IsNullOrWhiteSpace(this._order.CUSTOMER_PHONE) && string.IsNullOrWhiteSpace(this._order.CUSTOMER_FAX))
                {
                    return Result<string>.CreateFail("收件人-电话与手机，必填一个!");
                }

                // Same rule for the sender: OWNER_PHONE1 or OWNER_PHONE2 must be filled.
                if (string.IsNullOrWhiteSpace(this._owner.OWNER_PHONE1) && string.IsNullOrWhiteSpace(this._owner.OWNER_PHONE2))
                {
                    return Result<string>.CreateFail("发件人-电话与手机，必填一个!");
                }

                string errMsg = "";
                //获取httppost需要的参数
                ProcessCarrierInterfaceSetting ProcessCarrierInterfaceInstance = new ProcessCarrierInterfaceSetting();
                // Hands all collected state to the builder, which produces the URL, key, password,
                // extra settings and the JSON request body.
                ProcessCarrierInterfaceInstance.SetParam(this._carrierInterface, this._order, this._carrier, this._packingDetailList, this._owner
                    , this._cartonWeight, this._packingDetail, this._whModel, this._reportValueInfo, this._multiPlatform);
                //处理数据成功，开始请求web service接口
                CarrierInterfaceCommonArgs commonArgs = ProcessCarrierInterfaceInstance.BuildCarrierInterfaceSetting();
                // A null builder result ends the call with a failure before any network traffic.
                if (!string.IsNullOrEmpty(errMsg) || commonArgs == null)
                {
                    return Result<string>.CreateFail(errMsg);
                }

                string requestUrl = commonArgs.InterfaceUrl;
                string timestamp = GetTimestamp();

                // The template ids come from CARRIER_UDF1 and CARRIER_UDF2, and are substituted
                // only when both placeholders are present; if just one is there, neither is
                // replaced.
                if ((commonArgs.RequestData).Contains("#tempid") && (commonArgs.RequestData).Contains("#childTempId"))
                {
                    commonArgs.RequestData = (commonArgs.RequestData).Replace("#tempid", this._carrier.CARRIER_UDF1).Replace("#childTempId", this._carrier.CARRIER_UDF2);
                }
                
                // Example: caseCount 0 or 1 gives count 1 and needChild 0; caseCount 3 gives count
                // 3 and needChild 1. Both placeholders must appear for either to be replaced.
                if (_caseCount <= 1)
                {
                    if ((commonArgs.RequestData).Contains("#Count") && (commonArgs.RequestData).Contains("#needChild"))
                    {
                        commonArgs.RequestData = (commonArgs.RequestData).Replace("#Count", 1.ToString()).Replace("#needChild", 0.ToString());
                    }
                }
                else
                {
                    if ((commonArgs.RequestData).Contains("#Count") && (commonArgs.RequestData).Contains("#needChild"))
                    {
                        commonArgs.RequestData = (commonArgs.RequestData).Replace("#Count", _caseCount.ToString()).Replace("#needChild", 1.ToString());
                    }
                }

                Dictionary<string, string> parms = new Dictionary<string, string>();
                // The signature is the MD5 of request body, timestamp, app key and password
                // concatenated in that order; the password itself is not among the posted fields.
                string DataSign = GetMD5(commonArgs.RequestData + timestamp + commonArgs.AppKey + commonArgs.CustomerPwd);

                // The method name comes from the interface settings when a "Method" entry exists,
                // otherwise getElecOrder is used.
                parms.Add("method", commonArgs.ObjectDic.ContainsKey("Method") ? commonArgs.ObjectDic["Method"] : "getElecOrder");
                parms.Add("key", commonArgs.AppKey);
                parms.Add("t", timestamp);
                parms.Add("sign", DataSign);
                parms.Add("param", commonArgs.RequestData);
                LogEx.LogInfo("快递100接口地址:" + requestUrl);
                LogEx.LogInfo("快递100接口参数:DataSign=" + DataSign + ",RequestData=" + commonArgs.RequestData);
                string result = doPostForm(requestUrl, parms);

                // Reply parsing depends on an exact URL match; any other endpoint falls through to
                // return null instead of a Result.
                if (requestUrl.Equals("http://poll.kuaidi100.com/eorderapi.do"))
                {
                    LogEx.LogInfo("快递100接口返回数据:" + result);
                    if (string.IsNullOrWhiteSpace(result))
                    {
                        return Result<string>.CreateFail("调用接口返回为空!;日志编号：" + LogEx.GetTransactionId());
                    }
                    JObject jresult = JObject.Parse(result);
                    // This endpoint reports success in a boolean "result" field and lists labels
                    // in a "data" array, of which only the first entry is read.
                    if (!jresult["result"].Value<bool>())
                    {
                        return Result<string>.CreateFail("调用接口返回错误:" + result + ";日志编号：" + LogEx.GetTransactionId());
                    }
                    string kuaidinum = jresult["data"][0]["kuaidinum"].Value<string>();
                    if (string.IsNullOrWhiteSpace(kuaidinum))
                    {
                        return Result<string>.CreateFail("调用接口返回快递单号为空:" + result + ";日志编号：" + LogEx.GetTransactionId());
                    }

                    string templateUrl = string.Empty;
                    // For parent-child labels, templateurl is a JSON array of strings joined with
                    // commas, e.g. ["a","b"] becomes "a,b"; otherwise the first entry of
                    // "template" is used.
                    if (this._isParentchildMonogram)
                    {
                        List<string> urllist = JsonConvert.DeserializeObject<List<string>>(jresult["data"][0]["templateurl"].ToString());
                        templateUrl = string.Join(",", urllist.ToArray());
                    }
                    else
                    {
                        templateUrl = jresult["data"][0]["template"][0].Value<string>();
                    }


                    // The signed request body is parsed again to learn what was asked for; with
                    // needChild "1" and count above 0, the child number is appended after a comma,
                    // giving "parent,child".
                    var htmlParam = JsonConvert.DeserializeObject<PrintHtmlParam>(commonArgs.RequestData);
                    if (htmlParam.needChild.Equals("1") && Convert.ToInt32(htmlParam.count) > 0)
                    {
                        string childkuaidinum = jresult["data"][0]["childNum"].Value<string>();
                        kuaidinum = kuaidinum + "," + childkuaidinum;
                    }
                    // The tracking number or numbers become the result value and the label content
                    // travels in msg.
                    Result<string> returnResult = Result<string>.CreateSuccess(kuaidinum);
                    returnResult.msg = templateUrl;
                    return returnResult;
                }
                else if (requestUrl.Equals("https://api.kuaidi100.com/label/order"))
                {
                    LogEx.LogInfo("快递100接口返回数据:" + result);
                    if (string.IsNullOrWhiteSpace(result))
                    {
                        return Result<string>.CreateFail("调用接口返回为空!;日志编号：" + LogEx.GetTransactionId());
                    }
                    JObject jresult = JObject.Parse(result);
                    // This endpoint reports success in a "success" flag and returns "data" as a
                    // single object.
                    if (!jresult["success"].Value<bool>())
                    {
                        return Result<string>.CreateFail("调用接口返回错误:" + result + ";日志编号：" + LogEx.GetTransactionId());
                    }
                    string kuaidinum = jresult["data"]["kuaidinum"].Value<string>();
                    if (string.IsNullOrWhiteSpace(kuaidinum))
                    {
                        return Result<string>.CreateFail("调用接口返回快递单号为空:" + result + ";日志编号：" + LogEx.GetTransactionId());
                    }
                    // Here child numbers are appended whenever caseCount exceeds 1, based on the
                    // stored count rather than on the request body.
                    if (this._caseCount > 1)
                    {
                        kuaidinum = kuaidinum + "," + jresult["data"]["childNum"].Value<string>();
                    }

                    string templateUrl = string.Empty;
                    string templateRecvUrl = jresult["data"]["label"].Value<string>();
                    if (string.IsNullOrWhiteSpace(templateRecvUrl))
                    {
                        return Result<string>.CreateFail("调用接口返回快递面单url为空:" + result + ";日志编号：" + LogEx.GetTransactionId());
                    }
                    // The label field must hold at least one URL; a comma-separated list is
                    // fetched page by page and the HTML pages are joined with "*", e.g. two URLs
                    // give "html1*html2".
                    if (templateRecvUrl.Contains("http://") || templateRecvUrl.Contains("https://"))
                    {
                        var templateRecvList = templateRecvUrl.Split(',').ToList<string>();
                        var templateList = new List<string>();
                        foreach (var item in templateRecvList)
                        {
                            string templateHtml = GetData(item);
                            templateList.Add(templateHtml);
                        }
                        templateUrl = String.Join("*", templateList);
                        var taskId = jresult["data"]["taskId"].Value<string>();
                        // A fetched page containing the task id followed by the fixed message text
                        // means the label could not be resolved, so the call fails.
                        if (templateUrl.Contains(taskId + "不存在"))
                        {
                            return Result<string>.CreateFail("调用接口返回快递面单url解析异常" + templateUrl + "，接口返回值：" + result + ";日志编号：" + LogEx.GetTransactionId());
                        }
                    }
                    else
                    {
                        return Result<string>.CreateFail("调用接口返回快递面单url异常：" + result + ";日志编号：" + LogEx.GetTransactionId());
                    }


                    // Fails when the fetched pages produce no HTML at all.
                    if (string.IsNullOrEmpty(templateUrl))
                    {
                        return Result<string>.CreateFail("调用接口返回快递面单url" + templateRecvUrl + "解析到的html面单源码为空：" + result + ";日志编号：" + LogEx.GetTransactionId());
                    }

                    Result<string> returnResult = Result<string>.CreateSuccess(kuaidinum);
                    returnResult.msg = templateUrl;
                    return returnResult;
                }
                return null;
            }
            catch (Exception ex)
            {
                // Any exception, including missing keys in the reply JSON or a failed label
                // download, is logged and returned as a failure carrying the transaction id.
                LogEx.LogInfo("快递鸟接口错误异常:" + JsonConvert.SerializeObject(ex));
                return Result<string>.CreateFail("调用电子面单接口发生错误:" + ex.Message + ";日志编号：" + LogEx.GetTransactionId());
            }
        }

        /// <summary>
        /// Fetches one label page with a synchronous GET and reads the whole body as UTF-8; errors
        /// are not caught here and surface in GetWayBill's handler.
        /// </summary>
        static string GetData(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create($"{url}");
            request.Method = "GET";
            request.ContentType = "text/html, application/xhtml+xml, */*";
            Stream stream = request.GetResponse().GetResponseStream();
            StreamReader reader = new StreamReader(stream, Encoding.UTF8);
            string str = reader.ReadToEnd();
            reader.Close();
            stream.Close();
            return str;
        }

        /// <summary>
        /// md5加密
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string GetMD5(string data)
        {
            // BitConverter.ToString yields uppercase pairs such as "AB-CD"; removing the dashes
            // leaves a 32-character uppercase hex digest.
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(data))).Replace("-", "");
            }
        }

        /// <summary>
        /// 时间戳
        /// </summary>
        /// <returns></returns>
        public string GetTimestamp()
        {
            // Milliseconds since the Unix epoch in UTC, e.g. one second after midnight 1 January
            // 1970 gives "1000".
            long ts = Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalMilliseconds);
            return ts.ToString();
        }

        /// <summary>
        /// 发送post请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public string doPostForm(string url, Dictionary<string, string> param)
        {
            // Creates a new HttpClient for each call and blocks on the async results; on any
            // exception the exception text is returned in place of a response body.
            try
            {
                using (var httpClient = new HttpClient())
                {
                    using (var content = new FormUrlEncodedContent(param))
                    {
                        // Writes the parameters to the console with the "key" entry left out; sign
                        // and param are still printed.
                        Console.WriteLine(JsonConvert.SerializeObject(param.Where(p => p.Key != "key").ToDictionary(p => p.Key, p => p.Value)));
                        string res = httpClient.PostAsync(url, content).Result.Content.ReadAsStringAsync().Result;

                        Console.WriteLine(res);
                        return res;
                    }
                }

            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }


        /// <summary>
        /// 实体类转dictionary
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public Dictionary<string, string> ObjectToMap(Object obj)
        {
            // Builds a name-to-string map from public instance properties with a public getter,
            // skipping properties whose value is null; a null obj throws at GetType.
            Dictionary<string, string> map = new Dictionary<string, string>();

            System.Type t = obj.GetType(); // 获取对象对应的类， 对应的类型

            PropertyInfo[] pi = t.GetProperties(BindingFlags.Public | BindingFlags.Instance); // 获取当前type公共属性

            foreach (PropertyInfo p in pi)
            {
                MethodInfo mi = p.GetGetMethod(); // 获取公共属性对应的get方法

                if (mi != null && mi.IsPublic)
                {
                    // The getter is invoked once for the null test and again for the value.
                    if (mi.Invoke(obj, new object[] { }) != null)
                    {
                        map.Add(p.Name, mi.Invoke(obj, new object[] { }).ToString()); // 向字典添加元素
                    }

                }
            }

            return map;
        }

        /// <summary>
        /// 返回自定义配置
        /// </summary>
        /// <returns></returns>
        public UDFSettingDTO GetUdfSettingDto()
        {
            // Returns the setting stored by SetParam, so it is null before the first SetParam
            // call.
            return this._udfSettingDto;
        }
    }
}
