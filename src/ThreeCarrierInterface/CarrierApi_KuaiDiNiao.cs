/*
 * Obtains a courier tracking number through a remote electronic-waybill HTTP endpoint for one
 * shipping order or carton, returning it as a Result<string>. SetParam must be called first,
 * because GetWayBill reads the order, owner, carrier, interface and packing data that only
 * SetParam stores. GetWayBill calls GetInterfaceSetting to build a CarrierInterfaceArgs from
 * either the carrier's own settings or its linked carrier interface. GetInterfaceSetting parses
 * the comma-separated key=value settings and calls SetPropertyValue, which resolves @TABLE.COLUMN@
 * placeholders from the carrier, order, owner or _multiPlatform objects. GetWayBill then
 * serializes the request JSON, signs it with encrypt, posts it as a form and reads the tracking
 * number and print template from the JSON reply.
 */
using Castle.DynamicProxy.Internal;
using SCM.WMS7.Proxy.ApiClientEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// One waybill call per configured instance: the fields below act as per-call state, so an
    /// instance holds one order at a time and SetParam overwrites everything from the previous
    /// call.
    /// </summary>
    public class CarrierApi_KuaiDiNiao : BaseCarrierApi
    {
        /// <summary>
        /// Passed through to the system-setting cache lookup that can override the goods name.
        /// </summary>
        IWmsWorkContext _unity;
        /// <summary>
        /// Used by GetWayBill to read the first order detail line when the shipment comes from a
        /// wave.
        /// </summary>
        CrudRepositoryBase _crud;
        UnitOfWork<scmwmsContext> _unitofWork;

        private WHConfigQueryDTO _whModel;
        UDFSettingDTO _udfSettingDto;
        CarrierEditDTO _carrier;
        ShippingOrderEditDTO _order;
        ShippingPackingDetailQueryDTO _packingDetail;
        List<ShippingPackingDetailListQueryDTO> _packingDetailList;
        OwnerEditDTO _owner;
        CarrierInterfaceEditDTO _carrierInterface;
        /// <summary>
        /// Weight sent to the endpoint. Zero or negative values are replaced by 1 in GetWayBill.
        /// </summary>
        decimal _cartonWeight;
        /// <summary>
        /// When true, the goods name is taken from the first shipping order detail row instead of
        /// the packed SKUs.
        /// </summary>
        bool _isWave;

        UDFSettingDTO _reportValueInfo;

        /// <summary>
        /// Only stores the injected services; no order data exists until SetParam runs.
        /// </summary>
        public CarrierApi_KuaiDiNiao(IWmsWorkContext unity, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitOfWork)
        {
            _unity = unity;
            _crud = crud;
            _unitofWork = unitOfWork;
        }

        /// <summary>
        /// Plain assignment of every argument, including nulls, so a later call fully replaces
        /// earlier state; reportValueInfo and whModel default to null when omitted.
        /// </summary>
        public void SetParam(CarrierEditDTO carrier, ShippingOrderEditDTO order, ShippingPackingDetailQueryDTO packingDetail, List<ShippingPackingDetailListQueryDTO> packingDetailList, OwnerEditDTO owner, CarrierInterfaceEditDTO carrierInterface, UDFSettingDTO udfSettingDto, decimal cartonWeight, bool isWave, UDFSettingDTO reportValueInfo = null, WHConfigQueryDTO whModel = null)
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

        /// <summary>
        /// 是否是电子面单跨平台标志
        /// </summary>
        public bool IsMultiPlatformKuaidiniao
        {
            get
            {
                // All three conditions must hold; because && short-circuits, _carrierInterface is
                // only read when the carrier is flagged "Y" and _multiPlatform is set.
                return _carrier.IS_CROSS_PLATFORM == "Y" && _multiPlatform != null && _carrierInterface.PLATFORM_INTERFACE_ID == "kuaidiniao";
            }
        }

        /// <summary>
        /// 调用快递鸟接口获取快递公司运单号
        /// 文档地址：http://kdniao.com/help/content/%E8%BF%90%E5%8D%95%E8%AF%86%E5%88%AB#sz
        /// 文档地址：https://www.yuque.com/kdnjishuzhichi/bg33ry/artxke
        /// </summary>
        /// <returns></returns>
        public Result<string> GetWayBill()
        {
            // Every step sits inside this try, so callers always get a Result; thrown errors such
            // as a non-numeric PayType setting or a duplicate form key end up in the catch below
            // as a failure result.
            try
            {
                // The receiver check passes if either field is filled, while the request built in
                // GetInterfaceSetting copies only CUSTOMER_PHONE into Tel and Mobile.
                if (string.IsNullOrWhiteSpace(_order.CUSTOMER_PHONE) && string.IsNullOrWhiteSpace(_order.CUSTOMER_FAX))
                {
                    return Result<string>.CreateFail("收件人-电话与手机，必填一个!");
                }
                // Sender phones are checked before any configuration is read, so these messages
                // take priority over configuration errors.
                if (string.IsNullOrWhiteSpace(_owner.OWNER_PHONE1) && string.IsNullOrWhiteSpace(_owner.OWNER_PHONE2))
                {
                    return Result<string>.CreateFail("发件人-电话与手机，必填一个!");
                }

                string errorMsg = "";
                #region 承运商
                //读取快递鸟数据
                CarrierInterfaceArgs args = GetInterfaceSetting(_carrier, _order, _owner, out errorMsg);
                // GetInterfaceSetting returns null whenever it collects any error, and errorMsg
                // then holds every problem joined in one text.
                if (!string.IsNullOrEmpty(errorMsg) || args == null)
                {
                    return Result<string>.CreateFail(errorMsg);
                }

                // Form fields posted to the endpoint: first any extra settings keys, then the four
                // fixed fields added after signing.
                Dictionary<string, string> postParams = new Dictionary<string, string>();

                //参数整合
                if (args.ObjectDic != null && args.ObjectDic.Any())
                {
                    // ObjectDic holds settings keys that GetInterfaceSetting did not recognise;
                    // they are sent as extra form fields as-is.
                    foreach (KeyValuePair<string, string> item in args.ObjectDic)
                    {
                        // Dictionary.Add throws on a duplicate key, so an extra setting named
                        // RequestData, RequestType, DataSign or DataType makes the later Add fail
                        // and the call returns the catch's failure result.
                        postParams.Add(item.Key, item.Value);
                    }
                }

                // A waybill asked per order (not per carton) comes with no packing lines.
                _packingDetailList = _packingDetailList ?? new List<ShippingPackingDetailListQueryDTO>();
                // Distinct SKU names in packing order; empty when there are no packing lines.
                var packingDetailGroupBySkuName = _packingDetailList.GroupBy(s => new { SKU_NAME = s.SKU_NAME })
                    .Select(s => new { SKU_NAME = s.Key.SKU_NAME }).ToList();


                string goodsName = "";
                // Default weight of 1 when no positive carton weight was given; for example 0
                // becomes 1 and 2.5 stays 2.5.
                decimal cartonWeight = 1;
                if (_cartonWeight > 0)
                {
                    cartonWeight = _cartonWeight;
                }

                if (packingDetailGroupBySkuName != null)
                {
                    // Goods name precedence, lowest to highest: first SKU name, owner's OWNER_UDF1
                    // when there is more than one SKU, the wave's first detail line, then the
                    // owner-level system setting. For example SKUs "A" and "B" with OWNER_UDF1
                    // "Apparel" give "Apparel"; a single SKU "A" gives "A" even if OWNER_UDF1 is
                    // set.
                    if (packingDetailGroupBySkuName.Count > 1 && !string.IsNullOrEmpty(_owner.OWNER_UDF1))
                    {
                        //如果存在多个SKU，但是货主设置了快递鸟服务产品类别，则快递鸟服务产品类别优先
                        goodsName = _owner.OWNER_UDF1;
                    }

                    if (string.IsNullOrEmpty(goodsName) && packingDetailGroupBySkuName.Count > 0)
                    {
                        //没有设置快递鸟服务产品类型时，多个SKU取第一个
                        goodsName = packingDetailGroupBySkuName[0].SKU_NAME;
                    }
                }

                //波次/播种，取正文第一行的名称
                if (_isWave)
                {
                    // Overrides whatever was chosen above, even with null when the order has no
                    // detail rows; null later becomes an empty string through
                    // ReplaceSpecialString.
                    goodsName = _crud.GetQueryableByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == _order.SHIPPING_ORDER_ID).FirstOrDefault()?.SKU_NAME;
                }

                // A non-empty value of this owner-scoped setting replaces every goods name chosen
                // above.
                string kuaidiniao_goods_name = SCM.WMS7.Service.Common.Cache.CacheSysSetting.GetSettingValue(_unity, "SYS-10168", _owner.OWNER_ID);
                if (!string.IsNullOrEmpty(kuaidiniao_goods_name))
                {
                    goodsName = kuaidiniao_goods_name;
                }
                // The order code defaults to the order id and becomes the first packing line's
                // carton number when one exists, falling back to the packing detail's order id if
                // that carton number is empty.
                string orderCode = _order.SHIPPING_ORDER_ID;
                if (_packingDetailList.Count > 0)
                {
                    orderCode = string.IsNullOrEmpty(_packingDetailList[0].CARTON_NO) ? _packingDetail.SHIPPING_ORDER_ID : _packingDetailList[0].CARTON_NO;
                }

                //封装报文（调用接口实际用到的JSON报文）
                var req_data = new
                {
                    CustomerName = ReplaceSpecialString(args.CustomerName),
                    CustomerPwd = ReplaceSpecialString(args.CustomerPwd),
                    SendSite = ReplaceSpecialString(args.SendSite),//网点标识
                    MonthCode = ReplaceSpecialString(args.MonthCode),//月结账号
                    ShipperCode = ReplaceSpecialString(args.RequestData.ShipperCode),//快递公司编码
                    OrderCode = ReplaceSpecialString(orderCode),//订单编号
                    PayType = args.PayType, //1：现付、2：到付、3月结、4：第三方支付
                    ExpType = string.IsNullOrWhiteSpace(args.RequestData?.ExpType) ? "1" : args.RequestData?.ExpType,  //1标准快递，2顺丰特惠，3电商特惠，4电商速配，5京东惠配
                    Receiver = new
                    {
                        Name = ReplaceSpecialString(args.RequestData.Receiver.Name),//收件人姓名
                        Tel = ReplaceSpecialString(args.RequestData.Receiver.Tel),//收件人电话
                        Mobile = ReplaceSpecialString(args.RequestData.Receiver.Mobile),//收件人手机
                        ProvinceName = ReplaceSpecialString(args.RequestData.Receiver.ProvinceName),//省
                        CityName = ReplaceSpecialString(args.RequestData.Receiver.CityName),//市
                        ExpAreaName = ReplaceSpecialString(args.RequestData.Receiver.ExpAreaName),//区
                        Address = ReplaceSpecialString(args.RequestData.Receiver.Address),//地址
                        PostCode = ReplaceSpecialString(args.RequestData.Receiver.PostCode),//地区编码，比如深圳市南山区，

                    },
                    Sender = new
                    {
                        Name = ReplaceSpecialString(args.RequestData.Sender.Name),//发件人姓名
                        Tel = ReplaceSpecialString(args.RequestData.Sender.Tel),//发件人电话
                        Mobile = ReplaceSpecialString(args.RequestData.Sender.Mobile),//发件人手机
                        ProvinceName = ReplaceSpecialString(args.RequestData.Sender.ProvinceName),//省
                        CityName = ReplaceSpecialString(args.RequestData.Sender.CityName),//市
                        ExpAreaName = args.RequestData.Sender.ExpAreaName,//区
                        Address = ReplaceSpecialString(args.RequestData.Sender.Address),//地址
                        PostCode = ReplaceSpecialString(args.RequestData.Sender.PostCode),//地区编码，比如深圳市南山区，
                    },
                    Commodity = new List<object>()//商品信息
                    {
                        new
                        {
                            // Goods name goes through ReplaceSpecialString like the other text
                            // fields, so a null or empty name is sent as an empty string.
                            GoodsName=ReplaceSpecialString(goodsName),//商品名称，顺丰必须填写物品名称等敏感信息，否则不会返回物流面单
                            Goodsquantity=cartonWeight,
                        }
                    },
                    Weight = cartonWeight,
                    IsReturnPrintTemplate = args.IsAutoPrint == "Y" ? "1" : "0",//1返回（默认0为不返回）
                    args.RequestData.IsSubscribe,//订阅物流轨迹
                    Volume = 0,//物品体积，单位为立方厘米
                    TemplateSize = string.IsNullOrWhiteSpace(args.TemplateSize) ? "18001" : ReplaceSpecialString(args.TemplateSize),//面单类型：10010-105mm*100mm电子面单，10011-76mm电子面单，10012-20190821定制类型1,10013-20190821定制类型2,10014-76mm电子面单2,10015-76mm电子面单3,10016-20190821定制类型3(附带第二联),10017-20190821定制类型4(附带第二联)，10018-20190821定制类型5，10019-20190821定制类型6，10020-20190821定制类型7(附带第二联)，18001-B114标签面单（180mm*115mm无盲打），18002-B64标签面单（180mm*70mm无盲打），14002-快递鸟逸格标签面单（106mm*70mm）
                };

                // Most text fields pass through ReplaceSpecialString and so are never null; only
                // the unfiltered members, such as the sender's ExpAreaName and IsSubscribe, can be
                // dropped from the JSON by NullValueHandling.Ignore.
                string req_data_json = JsonConvert.SerializeObject(req_data,
                     new JsonSerializerSettings
                     {
                         NullValueHandling = NullValueHandling.Ignore,
                     }
                     );

                // The signature is computed over exactly the serialized string posted as
                // RequestData, so the JSON must not be rebuilt or reformatted after this line or
                // the sign will no longer match.
                string dataSign = encrypt(req_data_json, args.AppKey, "UTF-8");

                // The fixed fields are added after the extra settings fields, so their values are
                // not replaced by configuration; a clash throws instead.
                postParams.Add("RequestData", req_data_json);
                postParams.Add("RequestType", "1007");
                postParams.Add("DataSign", dataSign);
                postParams.Add("DataType", "2");

                LogEx.LogInfo("快递鸟接口地址:" + args.InterfaceUrl);
                LogEx.LogInfo("快递鸟接口参数:" + $"DataSign={dataSign},RequestData={req_data_json}");
                // Posted as a URL-encoded form; the boolean flags are passed straight through to
                // HttpRequestHelper.
                string resp_data = HttpRequestHelper.GetWebResponse(args.InterfaceUrl, postParams, true, true, "application/x-www-form-urlencoded;charset=utf-8");
                LogEx.LogInfo("快递鸟接口返回数据:" + resp_data);

                // An empty or whitespace reply is treated as a failure before any JSON parsing is
                // attempted.
                if (string.IsNullOrWhiteSpace(resp_data))
                {
                    return Result<string>.CreateFail("调用接口返回为空!");
                }

                JObject respJson = JObject.Parse(resp_data);
                // A false Success returns the whole raw reply in the message so the endpoint's own
                // reason is visible to the user.
                bool respSuccess = respJson.Value<bool>("Success");
                if (!respSuccess)
                {
                    return Result<string>.CreateFail("调用接口返回错误:" + resp_data);
                }

                // The tracking number is read from the nested path Order.LogisticCode; an empty
                // value is a failure even when Success is true.
                string trackingNumber = respJson.SelectToken("Order.LogisticCode").Value<string>();
                if (string.IsNullOrWhiteSpace(trackingNumber))
                {
                    return Result<string>.CreateFail("调用接口返回快递单号为空:" + resp_data);
                }

                string printTemplate = respJson.Value<string>("PrintTemplate");
                // A print report id, only set when the interface does not auto-print, is appended
                // after a comma; for example "SF123" with report "R01" gives "SF123,R01".
                if (!string.IsNullOrEmpty(args.PrintReportID))
                {
                    trackingNumber += "," + args.PrintReportID;
                }

                Result<string> fd = Result<string>.CreateSuccess(trackingNumber);
                // The print template is returned through msg rather than data; it can be null when
                // the request asked for no template.
                fd.msg = printTemplate;
                return fd;
                #endregion
            }
            catch (Exception ex)
            {
                // The exception is serialized in full to the info log and only its message is
                // returned to the caller.
                LogEx.LogInfo($"快递鸟接口错误异常:" + JsonConvert.SerializeObject(ex));
                return Result<string>.CreateFail("调用电子面单接口发生错误:" + ex.Message);
            }
        }

        /// <summary>
        /// 获取扩展参数
        /// </summary>
        /// <returns></returns>
        public UDFSettingDTO GetUdfSettingDto()
        {
            // Returns the settings object stored by SetParam, or null if SetParam has not been
            // called.
            return _udfSettingDto;
        }

        /// <summary>
        /// Masks characters that could break the form-encoded or JSON payload by replacing each of
        /// the nine characters listed below with replaceChar.
        /// </summary>
        private string ReplaceSpecialString(string oldStr, char replaceChar = '*')
        {
            // Null and empty input both give an empty string, so callers never pass null into the
            // request object through this method.
            if (string.IsNullOrEmpty(oldStr))
            {
                return string.Empty;
            }
            // Each character is replaced one for one, so the length is kept; for example "A&B's"
            // becomes "A*B*s".
            return oldStr.Replace('\'', replaceChar).Replace('"', replaceChar).Replace('#', replaceChar).Replace('&', replaceChar).Replace('+', replaceChar).Replace('<', replaceChar).Replace('>', replaceChar).Replace('%', replaceChar).Replace('\\', replaceChar);
        }
        /// <summary>
        /// 参数设置，得到各种参数的信息，并且进行组装
        /// </summary>
        /// <returns></returns>
        private CarrierInterfaceArgs GetInterfaceSetting(CarrierEditDTO carrier, ShippingOrderEditDTO order, OwnerEditDTO owner, out string errorMsg)
        {
            // Stays null when the carrier has no interface id and... is replaced in every branch
            // below; a null return always means errorMsg is non-empty.
            CarrierInterfaceArgs args = null;
            // Settings text in key=value pairs separated by commas; its source depends on the
            // branch taken below.
            string interfaceSetting = string.Empty;
            errorMsg = "";

            /* IS_CROSS_PLATFORM 为Y时候，走跨平台接口。为N时，走单接口。*/
            string tableName = "CARRIER";
            // In multi-platform mode the interface's settings are taken first and the message
            // below names the carrier interface table.
            if (IsMultiPlatformKuaidiniao)
            {
                interfaceSetting = _carrierInterface.CARRIER_INTERFACE_SETTING;
                tableName = "CARRIER_INTERFACE";
            }

            // Branch one: the carrier points to a configured carrier interface, whose URL,
            // auto-print flag and JSON request template are used.
            if (!string.IsNullOrWhiteSpace(carrier.CARRIER_INTERFACE_ID))
            {
                tableName = "CARRIER_INTERFACE";
                if (_carrierInterface != null)
                {
                    args = new CarrierInterfaceArgs()
                    {
                        InterfaceUrl = _carrierInterface.CARRIER_INTERFACE_URL,
                        IsAutoPrint = _carrierInterface.IS_AUTO_PRINT,
                    };
                    // A print report id is kept only when auto-print is off, which is what later
                    // makes GetWayBill append it to the tracking number.
                    if (_carrierInterface.IS_AUTO_PRINT != "Y" && !string.IsNullOrEmpty(_carrierInterface.PRINT_REPORT_ID))
                    {
                        args.PrintReportID = _carrierInterface.PRINT_REPORT_ID;
                    }
                    if (string.IsNullOrWhiteSpace(_carrierInterface.CARRIER_INTERFACE_URL))
                    {
                        errorMsg += "快递接口" + carrier.CARRIER_INTERFACE_ID + "的接口地址不能为空,请在快递接口中配置!";
                    }

                    // Settings precedence here: multi-platform interface settings, then the
                    // carrier's INTERFACE_SETTING, then the interface's CARRIER_INTERFACE_SETTING.
                    if (string.IsNullOrWhiteSpace(interfaceSetting))
                    {
                        if (!string.IsNullOrWhiteSpace(carrier.INTERFACE_SETTING))
                        {
                            interfaceSetting = carrier.INTERFACE_SETTING;
                        }
                        else
                        {
                            interfaceSetting = _carrierInterface.CARRIER_INTERFACE_SETTING;
                        }
                    }

                    if (string.IsNullOrWhiteSpace(interfaceSetting))
                    {
                        errorMsg += "快递接口" + carrier.CARRIER_INTERFACE_ID + "的扩展参数不能为空,请在快递接口中配置!";
                    }
                    // The request template is required in this branch because receiver and sender
                    // data come from it, usually as @TABLE.COLUMN@ placeholders.
                    if (string.IsNullOrWhiteSpace(_carrierInterface.CARRIER_INTERFACE_REQUEST))
                    {
                        errorMsg += "快递接口" + carrier.CARRIER_INTERFACE_ID + "的请求报文不能为空,请在快递接口中配置!";
                    }
                    else
                    {
                        try
                        {
                            // A parse failure is added to errorMsg rather than thrown, so all
                            // configuration problems are reported together.
                            args.RequestData = JsonConvert.DeserializeObject<CarrierInterfaceRequest>(_carrierInterface.CARRIER_INTERFACE_REQUEST);
                        }
                        catch (Exception ex)
                        {
                            errorMsg += "快递接口" + carrier.CARRIER_INTERFACE_ID + "反序列化" + $"[请求报文:{_carrierInterface.CARRIER_INTERFACE_REQUEST}]失败," + ex.Message;
                        }
                    }
                }
                else
                {
                    // Carrier names an interface id but no interface object was supplied to
                    // SetParam.
                    errorMsg += "快递接口" + carrier.CARRIER_INTERFACE_ID + "不存在!";
                }
            }
            else
            {
                // Branch two: no interface id on the carrier, so the URL comes from the
                // multi-platform interface or the carrier, and the request is built directly from
                // order and owner fields.
                if (IsMultiPlatformKuaidiniao)
                {
                    args = new CarrierInterfaceArgs()
                    {
                        InterfaceUrl = _carrierInterface?.CARRIER_INTERFACE_URL,
                        IsAutoPrint = _carrierInterface?.IS_AUTO_PRINT,
                    };
                }
                else
                {
                    // Plain carrier setup always auto-prints, so no print report id is ever set in
                    // this case.
                    args = new CarrierInterfaceArgs()
                    {
                        InterfaceUrl = carrier.INTERFACE_URL,
                        IsAutoPrint = "Y",//快递公司的类型默认自动打印
                    };
                }

                // Only chooses which screen the error text tells the user to fix.
                string dialog = IsMultiPlatformKuaidiniao ? "快递接口" : "承运商";
                if (string.IsNullOrWhiteSpace(args.InterfaceUrl))
                {
                    errorMsg += "电子面单的接口地址不能为空,请在" + dialog + "中配置!";
                }

                // Only fills in the carrier's settings when the multi-platform settings were
                // empty.
                if (string.IsNullOrWhiteSpace(interfaceSetting))
                {
                    interfaceSetting = carrier.INTERFACE_SETTING;
                }

                if (string.IsNullOrWhiteSpace(interfaceSetting))
                {
                    errorMsg += "电子面单的扩展参数不能为空,请在" + dialog + "中配置!";
                }
                // Receiver fields come from the order and sender fields from the owner; the
                // sender's Mobile is OWNER_PHONE1 and Tel is OWNER_PHONE2.
                var _shippingOrder = order;
                args.RequestData = new CarrierInterfaceRequest()
                {
                    ShipperCode = carrier.CARRIER_ID,
                    IsSubscribe = "0",//物流轨迹订阅
                    Receiver = new CarrierInterfaceRequestItem()
                    {
                        Name = _shippingOrder.CUSTOMER_CONTACT,/* 收件人姓名*/
                        Tel = _shippingOrder.CUSTOMER_PHONE,
                        Mobile = _shippingOrder.CUSTOMER_PHONE,
                        ProvinceName = _shippingOrder.CUSTOMER_STATE,
                        CityName = _shippingOrder.CUSTOMER_CITY,
                        ExpAreaName = _shippingOrder.CUSTOMER_COUNTY,
                        Address = _shippingOrder.CUSTOMER_ADDRESS,
                        PostCode = _shippingOrder.CUSTOMER_ZIP,
                    },
                    Sender = new CarrierInterfaceRequestItem()
                    {
                        Name = owner.OWNER_CONTACT1,//发件人姓名
                        Mobile = owner.OWNER_PHONE1,//发件人手机号
                        Tel = owner.OWNER_PHONE2,//发件人固定电话
                        ProvinceName = owner.OWNER_STATE,
                        CityName = owner.OWNER_CITY,
                        ExpAreaName = owner.OWNER_COUNTY,
                        Address = owner.OWNER_ADDRESS,
                        PostCode = owner.OWNER_ZIP,
                    }
                };
            }

            // Stops before parsing settings so that a null settings string is never split.
            if (!string.IsNullOrEmpty(errorMsg) || args == null)
            {
                return null;
            }

            // Example: "AppKey=k1,PayType=3,Foo=bar" sets AppKey to "k1" and PayType to 3 and puts
            // Foo=bar into ObjectDic.
            string[] settingArray = interfaceSetting.Split(',');
            foreach (string settingStr in settingArray)
            {
                // Only the text between the first and second '=' is kept, so "Key=a=b" gives the
                // value "a".
                string[] strArray = settingStr.Split('=');
                if (strArray.Length >= 1)
                {
                    // Keys and values are trimmed and keys are matched case-insensitively via
                    // ToUpper, so " appkey = k1 " sets AppKey to "k1".
                    string setColumn = strArray[0].Trim();
                    string setValue = string.Empty;
                    if (strArray.Length > 1)
                    {
                        setValue = strArray[1].Trim();
                    }
                    switch (setColumn.ToUpper())
                    {
                        case "APPKEY":
                            args.AppKey = setValue;
                            break;
                        case "PAYTYPE":
                            // An empty PayType means 1; a non-numeric value makes int.Parse throw,
                            // which propagates out of this method.
                            args.PayType = string.IsNullOrEmpty(setValue) ? 1 : int.Parse(setValue);
                            break;
                        case "CUSTOMERNAME":
                            args.CustomerName = setValue;
                            break;
                        case "CUSTOMERPWD":
                            args.CustomerPwd = setValue;
                            break;
                        case "MONTHCODE":
                            args.MonthCode = setValue;
                            break;
                        case "SENDSITE":
                            args.SendSite = setValue;
                            break;
                        case "TEMPLATESIZE":
                            args.TemplateSize = setValue;
                            break;
                        default:
                            // Any unrecognised key, including an empty one from a trailing comma,
                            // goes into ObjectDic and is later posted as a form field.
                            args.ObjectDic.Add(setColumn, setValue);
                            break;
                    }
                }
            }

            if (args != null
                && string.IsNullOrWhiteSpace(args.AppKey))
            {
                // The hint names the carrier only when neither multi-platform mode nor an
                // interface id switched tableName.
                string tips = tableName == "CARRIER" ? "承运商" : "快递接口";
                errorMsg += "缺少AppKey,请在" + tips + "的扩展参数中配置AppKey=****;";
            }

            string errorMsg2 = "";
            // Placeholders are resolved after the settings are parsed, so settings values such as
            // CustomerName can also be @TABLE.COLUMN@ references.
            SetPropertyValue(args.GetType(), args, carrier, order, owner, ref errorMsg2);
            if (!string.IsNullOrEmpty(errorMsg2))
            {
                errorMsg += "承运商或其快递接口的扩展参数和请求报文中存在非法数据[" + errorMsg2.TrimEnd(',') + "],请检查!";
            }

            // The final check covers the AppKey and placeholder errors added after the first
            // check.
            if (!string.IsNullOrEmpty(errorMsg) || args == null)
            {
                return null;
            }

            return args;
        }

        /// <summary>
        /// 根据参数对象和属性名称，设置参数的静态、动态值
        /// </summary>
        /// <param name="t"></param>
        /// <param name="obj"></param>
        /// <param name="carrier"></param>
        /// <param name="shippingOrder"></param>
        /// <param name="owner"></param>
        private void SetPropertyValue(Type t, object obj, CarrierEditDTO carrier, ShippingOrderEditDTO shippingOrder, OwnerEditDTO owner, ref string msg)
        {
            // Property lists of each source type are read once per call and then searched by
            // exact, case-sensitive property name.
            PropertyInfo[] carrierPropertyArray = typeof(CarrierEditDTO).GetProperties();
            PropertyInfo[] shippingPropertyArray = typeof(ShippingOrderEditDTO).GetProperties();
            PropertyInfo[] ownerPropertyArray = typeof(OwnerEditDTO).GetProperties();
            PropertyInfo[] multiPlatformPropertyArray = typeof(MultiPlatformEditDTO).GetProperties();
            PropertyInfo[] propertyArray = t.GetProperties();//获取属性
            foreach (PropertyInfo pInfo in propertyArray)
            {
                Type type = pInfo.PropertyType.GetUnNullableType();

                // Nested request objects are walked recursively, so placeholders inside
                // RequestData, Receiver and Sender are resolved too; msg is shared across all
                // levels.
                if (type == typeof(CarrierInterfaceRequest) || type == typeof(CarrierInterfaceRequestItem))
                {
                    SetPropertyValue(pInfo.PropertyType, pInfo.GetValue(obj, null), carrier, shippingOrder, owner, ref msg);
                }
                else
                {
                    // Only string values of the form @...@ are treated as placeholders; everything
                    // else is left unchanged.
                    string value = pInfo.GetPropertyFormatValue(obj);
                    if (value.StartsWith("@") && value.EndsWith("@"))
                    {
                        string editValue = value;
                        // A placeholder without a dot, such as "@ABC@", is not looked up, stays as
                        // it is and is reported in msg.
                        if (value.IndexOf('.') > -1)
                        {
                            // Only the parts before and after the first dot are used; for example
                            // "@OWNER.OWNER_CITY@" reads OWNER_CITY from the owner object.
                            string[] valueArray = value.Trim('@').Split('.');
                            string columnTable = valueArray[0];
                            string columnName = valueArray[1];

                            // An unknown table prefix matches no case, so editValue keeps the
                            // placeholder text and it is reported below.
                            switch (columnTable)
                            {
                                case "CARRIER":
                                    PropertyInfo carrierProperty = carrierPropertyArray.FirstOrDefault(x => x.Name == columnName);
                                    if (carrierProperty != null)
                                    {
                                        editValue = carrierProperty.GetPropertyFormatValue(carrier);
                                    }
                                    break;
                                // These four prefixes all read from the same shipping order
                                // object.
                                case "SHIPPING_ORDER":
                                case "SHIPPING_TRADE_PARTNER":
                                case "SHIPPING_TRANSPORT":
                                case "SHIPPING_UDF":
                                    PropertyInfo odlProperty = shippingPropertyArray.FirstOrDefault(x => x.Name == columnName);
                                    if (odlProperty != null)
                                    {
                                        editValue = odlProperty.GetPropertyFormatValue(shippingOrder);
                                    }
                                    break;
                                case "OWNER":
                                    PropertyInfo wareHouseProperty = ownerPropertyArray.FirstOrDefault(x => x.Name == columnName);
                                    if (wareHouseProperty != null)
                                    {
                                        editValue = wareHouseProperty.GetPropertyFormatValue(owner);
                                    }
                                    break;
                                // Resolved only when _multiPlatform is set; otherwise the
                                // placeholder stays and is reported as illegal data.
                                case "MULTI_PLATFORM":
                                    PropertyInfo multiPlatformProperty = multiPlatformPropertyArray.FirstOrDefault(x => x.Name == columnName);
                                    if (multiPlatformProperty != null && _multiPlatform != null)
                                    {
                                        editValue = multiPlatformProperty.GetPropertyFormatValue(_multiPlatform);
                                    }
                                    break;
                            }
                            // Written back even when unresolved, so the property then holds the
                            // original placeholder text.
                            pInfo.SetValue(obj, editValue);
                        }

                        // Anything still wrapped in @ is collected with a trailing comma; the
                        // caller trims the final comma into its error message.
                        if (editValue.StartsWith("@") && editValue.EndsWith("@"))
                        {
                            msg += editValue + ",";
                        }
                    }
                }
            }
        }

        #region 私有方法

        /// <summary>
        /// Signature is Base64 of the lowercase hex MD5 of content plus key; a null key signs the
        /// content alone.
        /// </summary>
        private string encrypt(string content, string keyValue, string charset)
        {
            // Because the hex text is Base64-encoded rather than the raw digest, the 32-character
            // hex string always gives a 44-character signature.
            if (keyValue != null)
            {
                return base64(MD5(content + keyValue, charset), charset);
            }
            return base64(MD5(content, charset), charset);
        }

        private string MD5(string Text, string charset)
        {
            // Any charset name accepted by Encoding.GetEncoding works; GetWayBill passes "UTF-8".
            byte[] bytes = Encoding.GetEncoding(charset).GetBytes(Text);

            try
            {
                MD5CryptoServiceProvider md5CryptoService = new MD5CryptoServiceProvider();
                byte[] result = md5CryptoService.ComputeHash(bytes);
                string sb = "";
                foreach (var b in result)
                {
                    // Bytes below 16 get a leading zero so every byte is two digits; for example
                    // 0x0A becomes "0A", then "0a" after lowering.
                    if (b < 16)
                    {
                        sb += "0" + b.ToString("X");
                    }
                    else
                    {
                        sb += b.ToString("X");
                    }
                }
                // Lowercasing is part of the signature format; uppercase hex would give a
                // different Base64 result.
                return sb.ToLower();
            }
            catch
            {
                throw;
            }
        }

        private static string base64(string str, string charset)
        {
            // Encodes the text's bytes in the given charset, not a raw byte array, which is why
            // encrypt passes the hex string here.
            return Convert.ToBase64String(Encoding.GetEncoding(charset).GetBytes(str));
        }

        #endregion
    }
}
