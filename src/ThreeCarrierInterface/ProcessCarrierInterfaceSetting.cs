/*
 * Builds the arguments for a courier interface call from a saved interface definition and the
 * current shipping context. SetParam must run first: it stores the order, courier, owner, packing,
 * warehouse-config, user-defined and platform objects that every later step reads.
 * BuildCarrierInterfaceSetting validates the definition and parses its comma-separated key=value
 * settings into typed fields and a dictionary. It then fills the request template, and the print
 * template if one exists, by replacing each @PREFIX.Property@ placeholder with a value read by
 * reflection from the matching stored object. The placeholder list is shared state, filled from
 * the request template first and then overwritten from the print template.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// 快递接口设置处理类
    /// </summary>
    public class ProcessCarrierInterfaceSetting
    {
        /// <summary>
        /// 快递设置
        /// </summary>
        private CarrierInterfaceEditDTO _carrierInterface = null;

        /// <summary>
        /// 出库单
        /// </summary>
        private ShippingOrderEditDTO _order = null;

        /// <summary>
        /// 快递
        /// </summary>
        private CarrierEditDTO _carrier = null;

        /// <summary>
        /// 托数据
        /// </summary>
        private List<ShippingPackingDetailListQueryDTO> _packingDetailList = null;

        /// <summary>
        /// 箱数据
        /// </summary>
        private ShippingPackingDetailQueryDTO _packingDetail = null;

        /// <summary>
        /// CUSTOM
        /// </summary>
        private UDFSettingDTO _udfSetting = null;

        /// <summary>
        /// 货主
        /// </summary>
        private OwnerEditDTO _owner = null;

        /// <summary>
        /// 箱重量
        /// </summary>
        private decimal _cartonWeight = 0;

        /// <summary>
        /// 待替换字符串集合
        /// </summary>
        private List<string> _replaceStrList = null;

        /// <summary>
        /// 全局配置
        /// </summary>
        private WHConfigQueryDTO _whconfig = null;

        //电商平台
        private MultiPlatformEditDTO _multi_platform = null;

        /// <summary>
        /// 设置参数
        /// </summary>
        /// <param name="carrierInterface">快递接口设置</param>
        /// <param name="order">出库单</param>
        /// <param name="carrier">快递设置</param>
        /// <param name="packingDetailList">复核装箱详细列表</param>
        /// <param name="ownerModel">货主</param>
        public void SetParam(CarrierInterfaceEditDTO carrierInterface, ShippingOrderEditDTO order, CarrierEditDTO carrier, List<ShippingPackingDetailListQueryDTO> packingDetailList, OwnerEditDTO ownerModel, decimal cartonWeight, ShippingPackingDetailQueryDTO packingDetail = null, WHConfigQueryDTO whconfig = null, UDFSettingDTO udfSetting = null, MultiPlatformEditDTO multi_Platform = null)
        {
            // Each null argument is replaced by a new empty instance, so placeholder lookups later
            // read from an empty object instead of hitting null.
            this._carrierInterface = carrierInterface == null ? new CarrierInterfaceEditDTO() : carrierInterface;
            this._order = order == null ? new ShippingOrderEditDTO() : order;
            this._packingDetailList = packingDetailList == null ? new List<ShippingPackingDetailListQueryDTO>() : packingDetailList;
            this._carrier = carrier == null ? new CarrierEditDTO() : carrier;
            this._owner = ownerModel == null ? new OwnerEditDTO() : ownerModel;
            // This carton weight, not any weight on the packing objects, is what GROSS_WGT
            // placeholders print.
            this._cartonWeight = cartonWeight;
            this._packingDetail = packingDetail == null ? new ShippingPackingDetailQueryDTO() : packingDetail;
            this._whconfig = whconfig == null ? new WHConfigQueryDTO() : whconfig;
            this._udfSetting = udfSetting == null ? new UDFSettingDTO() : udfSetting;
            this._multi_platform = multi_Platform == null ? new MultiPlatformEditDTO() : multi_Platform;
        }

        /// <summary>
        /// 校验快递接口
        /// </summary>
        private void CheckCarrierInterface()
        {
            // SetParam never stores null, so this check fires only when SetParam was never called.
            if (this._carrierInterface == null)
            {
                throw new BusinessException(C.R("快递接口不存在!"));
            }
            // The three required fields are checked in this order: URL, extension settings,
            // request template. The first one that is null, empty or whitespace raises, and the
            // message names CARRIER_INTERFACE_ID.
            if (string.IsNullOrWhiteSpace(this._carrierInterface.CARRIER_INTERFACE_URL))
            {
                throw new BusinessException(C.R("快递接口" + this._carrierInterface.CARRIER_INTERFACE_ID + "的接口地址不能为空,请在快递接口中配置!"));
            }
            if (string.IsNullOrWhiteSpace(this._carrierInterface.CARRIER_INTERFACE_SETTING))
            {
                throw new BusinessException(C.R("快递接口" + this._carrierInterface.CARRIER_INTERFACE_ID + "的扩展参数不能为空,请在快递接口中配置!"));
            }
            if (string.IsNullOrWhiteSpace(this._carrierInterface.CARRIER_INTERFACE_REQUEST))
            {
                throw new BusinessException(C.R("快递接口" + this._carrierInterface.CARRIER_INTERFACE_ID + "的请求报文不能为空,请在快递接口中配置!"));
            }
        }

        /// <summary>
        /// The interface's address and extension parameters (CARRIER_INTERFACE_SETTING) alone, parsed as
        /// BuildCarrierInterfaceSetting parses them, for a call that sends no order template (a route lookup).
        /// </summary>
        public CarrierInterfaceCommonArgs BuildInterfaceSetting()
        {
            if (this._carrierInterface == null)
            {
                throw new BusinessException(C.R("快递接口不存在!"));
            }
            var carrierInterfaceCommonArgs = new CarrierInterfaceCommonArgs() { InterfaceUrl = this._carrierInterface.CARRIER_INTERFACE_URL };
            // Unlike the full build, empty settings are accepted here and leave only the URL set;
            // IsAutoPrint and the report IDs are not copied.
            if (!string.IsNullOrWhiteSpace(this._carrierInterface.CARRIER_INTERFACE_SETTING))
            {
                ProcessInterfaceSetting(carrierInterfaceCommonArgs);
            }
            return carrierInterfaceCommonArgs;
        }

        /// <summary>
        /// 构建快递接口设置
        /// </summary>
        public CarrierInterfaceCommonArgs BuildCarrierInterfaceSetting()
        {
            this.CheckCarrierInterface();

            CarrierInterfaceCommonArgs carrierInterfaceCommonArgs = new CarrierInterfaceCommonArgs()
            {
                InterfaceUrl = this._carrierInterface.CARRIER_INTERFACE_URL,
                IsAutoPrint = this._carrierInterface.IS_AUTO_PRINT
            };

            // The comparison is exact, so any value other than "Y" (including "y" or null) counts
            // as manual printing, and only then are non-empty report IDs passed on.
            if (this._carrierInterface.IS_AUTO_PRINT != "Y" && !string.IsNullOrEmpty(this._carrierInterface.PRINT_REPORT_ID))
            {
                carrierInterfaceCommonArgs.PrintReportID = this._carrierInterface.PRINT_REPORT_ID;
            }
            if (this._carrierInterface.IS_AUTO_PRINT != "Y" && !string.IsNullOrEmpty(this._carrierInterface.PRINT_REPORT_ID2))
            {
                carrierInterfaceCommonArgs.PrintReportID2 = this._carrierInterface.PRINT_REPORT_ID2;
            }
            // Settings are parsed before templates are filled; the two steps are independent, but
            // both write into the same args object.
            ProcessInterfaceSetting(carrierInterfaceCommonArgs);

            // Order matters: the request placeholder list must be built before the request is
            // filled, because SetPropertyValue iterates _replaceStrList. The print list overwrites
            // that field, so the print step must come second.
            this.SetReplaceStrList();
            ProcessInterfaceRequest(carrierInterfaceCommonArgs);
            // The print template is optional; when it is empty, PrintData is left unset.
            if (!string.IsNullOrEmpty(this._carrierInterface.CARRIER_INTERFACE_PRINT_REQ))
            {
                this.SetReplacePrintStrList();
                ProcessInterfacePrintRequest(carrierInterfaceCommonArgs);
            }
            return carrierInterfaceCommonArgs;
        }

        /// <summary>
        /// 处理快递接口配置
        /// </summary>
        /// <param name="carrierInterfaceCommonArgs">快递接口配置</param>
        private void ProcessInterfaceSetting(CarrierInterfaceCommonArgs carrierInterfaceCommonArgs)
        {

            // The setting string is read as comma-separated key=value pairs, e.g.
            // "APPKEY=k1,PAYTYPE=2" gives AppKey "k1" and PayType 2.
            var cISettingArr = this._carrierInterface.CARRIER_INTERFACE_SETTING.Split(',');
            foreach (var item in cISettingArr)
            {
                var kv = item.Split('=');
                // Split always returns at least one element, so every segment gets through. An
                // empty segment, e.g. from a trailing comma, reaches the default branch with an
                // empty key.
                if (kv.Length >= 1)
                {
                    var key = kv[0].Trim();
                    var value = string.Empty;
                    if (kv.Length > 1)
                    {
                        // The value is everything after the first '=', so later '=' characters are
                        // kept: "APPSECRET=a=b" gives "a=b". A segment with no '=' such as "FLAG"
                        // gets an empty value.
                        value = item.Substring(key.Length + 1).Trim();
                    }
                    // Keys are matched without regard to case, so "appkey" and "AppKey" both set
                    // AppKey.
                    switch (key.ToUpper())
                    {
                        case "APPKEY":
                            carrierInterfaceCommonArgs.AppKey = value;
                            break;
                        case "APPSECRET":
                            carrierInterfaceCommonArgs.AppSecret = value;
                            break;
                        case "PAYTYPE":
                            int defaultNumber = 1;
                            // PayType defaults to 1 unless the value parses as an integer: "3"
                            // gives 3, while "" and "abc" give 1.
                            carrierInterfaceCommonArgs.PayType = string.IsNullOrEmpty(value) ? 1 : (int.TryParse(value, out defaultNumber) ? int.Parse(value) : 1);
                            break;
                        case "CUSTOMERNAME":
                            carrierInterfaceCommonArgs.CustomerName = value;
                            break;
                        case "CUSTOMERPWD":
                            carrierInterfaceCommonArgs.CustomerPwd = value;
                            break;
                        case "MONTHCODE":
                            carrierInterfaceCommonArgs.MonthCode = value;
                            break;
                        case "SENDSITE":
                            carrierInterfaceCommonArgs.SendSite = value;
                            break;
                        case "TEMPLATESIZE":
                            carrierInterfaceCommonArgs.TemplateSize = value;
                            break;
                        case "TEMPLATEURL":
                            carrierInterfaceCommonArgs.TemplateURL = value;
                            break;
                        case "CUSTOMERTYPE":
                            carrierInterfaceCommonArgs.CustomerType = value;
                            break;
                        case "EBUSINESSID":
                            carrierInterfaceCommonArgs.EBusinessID = value;
                            break;
                        case "APPTOKEN":
                            carrierInterfaceCommonArgs.AppToken = value;
                            break;
                        case "ISCUSTOMERZONECOMBINEINFOSHOW":
                            carrierInterfaceCommonArgs.IsCustomerZoneCombineInfoShow = value;
                            break;
                        default:
                            // Unrecognised keys keep their original casing and are stored with
                            // their values in ObjectDic. What a repeated key does depends on
                            // ObjectDic's Add.
                            carrierInterfaceCommonArgs.ObjectDic.Add(key, value);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// 处理快递接口请求数据
        /// </summary>
        /// <param name="carrierInterfaceCommonArgs">快递接口配置</param>
        private void ProcessInterfaceRequest(CarrierInterfaceCommonArgs carrierInterfaceCommonArgs)
        {
            // This relies on SetReplaceStrList having run, since the fill step iterates the shared
            // placeholder list.
            this.SetPropertyValue(carrierInterfaceCommonArgs);
        }

        /// <summary>
        /// 设置待替换字符串集合
        /// </summary>
        private void SetReplaceStrList()
        {
            // Collects the Prefix.Property names found between '@' pairs in the request template.
            this._replaceStrList = this.GetValue(this._carrierInterface.CARRIER_INTERFACE_REQUEST, "@", "@");
        }

        /// <summary>
        /// 设置待替换字符串集合
        /// </summary>
        private void SetReplacePrintStrList()
        {
            // Replaces the shared list with the print template's placeholders; the request's list
            // is not kept.
            this._replaceStrList = this.GetValue(this._carrierInterface.CARRIER_INTERFACE_PRINT_REQ, "@", "@");
        }

        /// <summary>
        /// 处理快递接口请求数据
        /// </summary>
        /// <param name="carrierInterfaceCommonArgs">快递接口配置</param>
        private void ProcessInterfacePrintRequest(CarrierInterfaceCommonArgs carrierInterfaceCommonArgs)
        {
            this.SetPrintPropertyValue(carrierInterfaceCommonArgs);
        }
        /// <summary>
        /// Mirrors SetPropertyValue, with three differences: it reads CARRIER_INTERFACE_PRINT_REQ,
        /// writes PrintData, and also accepts BACKDATA as a prefix for packing-detail values.
        /// </summary>
        private void SetPrintPropertyValue(CarrierInterfaceCommonArgs carrierInterfaceCommonArgs)
        {
            // The property arrays are fetched once per call, so each placeholder only needs a name
            // search over them.
            var carrierPropertyArr = typeof(CarrierEditDTO).GetProperties();
            var multiplatformpropertyarr = typeof(MultiPlatformEditDTO).GetProperties();
            var shippingOrderPropertyArr = typeof(ShippingOrderEditDTO).GetProperties();
            var shippggWHConfiggOrderPropertyArr = typeof(ShippingOrderEditDTO).GetProperties();
            var ownerPropertyArr = typeof(OwnerEditDTO).GetProperties();
            var whconfigPropertyArr = typeof(WHConfigQueryDTO).GetProperties();
            var shipPickDetailPropertyArr = typeof(ShippingPickDetailQueryDTO).GetProperties();
            var packingDetailPropertyArr = typeof(ShippingPackingDetailQueryDTO).GetProperties();
            var packingDetailListPropertyArr = typeof(ShippingPackingDetailListQueryDTO).GetProperties();
            var udfSettingPropertyarr = typeof(UDFSettingDTO).GetProperties();
            // Only the first packed row feeds SHIPPING_PACKING_DETAIL_LIST placeholders; an empty
            // list gives an empty row.
            var packingDetailV2 = this._packingDetailList == null || !this._packingDetailList.Any() ? new ShippingPackingDetailListQueryDTO() : this._packingDetailList.FirstOrDefault();

            var requestData = this._carrierInterface.CARRIER_INTERFACE_PRINT_REQ;
            // Duplicate names in the list do no harm, because the first Replace already removes
            // every occurrence of that placeholder.
            foreach (var str in this._replaceStrList)
            {
                string replaceTrgStr = "@" + str + "@";
                string replaceRltStr = string.Empty;

                // GetValue keeps only names with a dot after the first character, so there are
                // always at least two parts. Parts after the second are ignored: "A.B.C" reads
                // property "B" of prefix "A".
                string[] pathArr = str.Split('.');
                string tbName = pathArr[0];
                string column = pathArr[1];

                PropertyInfo findRlt;
                // Prefixes and property names are compared case-sensitively. An unknown prefix or
                // property leaves replaceRltStr empty, and the placeholder is then erased from the
                // template.
                switch (tbName)
                {
                    case "MULTI_PLATFORM":
                        findRlt = multiplatformpropertyarr.FirstOrDefault(x => x.Name == column);
                        if (findRlt != null)
                        {
                            replaceRltStr = findRlt.GetPropertyFormatValue(this._multi_platform);
                        }
                        break;
                    case "CARRIER":
                        findRlt = carrierPropertyArr.FirstOrDefault(x => x.Name == column);
                        if (findRlt != null)
                        {
                            replaceRltStr = findRlt.GetPropertyFormatValue(this._carrier);
                        }
                        break;
                    // These four prefixes differ only in name; all of them read properties from
                    // the same order object.
                    case "SHIPPING_ORDER":
                    case "SHIPPING_TRADE_PARTNER":
                    case "SHIPPING_TRANSPORT":
                    case "SHIPPING_UDF":
                        findRlt = shippingOrderPropertyArr.FirstOrDefault(x => x.Name == column);
                        if (findRlt != null)
                        {
                            replaceRltStr = findRlt.GetPropertyFormatValue(this._order);
                        }
                        break;
                    case "OWNER":
                        findRlt = ownerPropertyArr.FirstOrDefault(x => x.Name == column);
                        if (findRlt != null)
                        {
                            replaceRltStr = findRlt.GetPropertyFormatValue(this._owner);
                        }
                        break;
                    case "WHConfigQueryDTO":
                        findRlt = whconfigPropertyArr.FirstOrDefault(x => x.Name == column);
                        if (findRlt != null)
                        {
                            replaceRltStr = findRlt.GetPropertyFormatValue(this._whconfig);
                        }
                        break;
                    // BACKDATA is accepted only in the print template; the request fill has no
                    // such case.
                    case "BACKDATA":
                    case "SHIPPING_PACKING_DETAIL":
                        if (column == "GROSS_WGT")
                        {
                            // The weight is rounded to a whole number with no decimal separator,
                            // e.g. 12.6 prints as "13".
                            replaceRltStr = this._cartonWeight.ToString("F0");
                        }
                        else
                        {

                            // The column name is looked up first among
                            // ShippingPickDetailQueryDTO's properties, and only if absent there
                            // among ShippingPackingDetailQueryDTO's. Either way, the value is read
                            // from _packingDetail.
                            var findRltShipPickDetail = shipPickDetailPropertyArr.FirstOrDefault(x => x.Name == column);
                            if (findRltShipPickDetail != null)
                            {
                                replaceRltStr = findRltShipPickDetail.GetPropertyFormatValue(this._packingDetail);
                            }
                            else
                            {
                                var findRltPackingDetail = packingDetailPropertyArr.FirstOrDefault(x => x.Name == column);
                                if (findRltPackingDetail != null)
                                {
                                    replaceRltStr = findRltPackingDetail.GetPropertyFormatValue(this._packingDetail);
                                }
                            }
                        }
                        break;
                    case "SHIPPING_PACKING_DETAIL_LIST":
                        findRlt = packingDetailListPropertyArr.FirstOrDefault(x => x.Name == column);
                        if (findRlt != null)
                        {
                            replaceRltStr = findRlt.GetPropertyFormatValue(packingDetailV2);
                        }
                        break;
                    // CurrentDate is the local time when the template is filled; any other
                    // OtherObj column becomes empty.
                    case "OtherObj":
                        if (column == "CurrentDate")
                        {
                            replaceRltStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        break;
                    case "UDFSettingDTO":
                        var finddUDFSettingDTO = udfSettingPropertyarr.FirstOrDefault(x => x.Name == column);
                        if (finddUDFSettingDTO != null)
                        {
                            replaceRltStr = finddUDFSettingDTO.GetPropertyFormatValue(this._udfSetting);
                        }
                        break;
                }
                // String.Replace substitutes every occurrence of the placeholder, not just the
                // first.
                requestData = requestData.Replace(replaceTrgStr, replaceRltStr);
            }
            carrierInterfaceCommonArgs.PrintData = requestData;
        }

        private void SetPropertyValue(CarrierInterfaceCommonArgs carrierInterfaceCommonArgs)
        {
            var carrierPropertyArr = typeof(CarrierEditDTO).GetProperties();
            var multiplatformpropertyarr = typeof(MultiPlatformEditDTO).GetProperties();
            var shippingOrderPropertyArr = typeof(ShippingOrderEditDTO).GetProperties();
            var shippggWHConfiggOrderPropertyArr = typeof(ShippingOrderEditDTO).GetProperties();
            var ownerPropertyArr = typeof(OwnerEditDTO).GetProperties();
            var whconfigPropertyArr = typeof(WHConfigQueryDTO).GetProperties();
            var shipPickDetailPropertyArr = typeof(ShippingPickDetailQueryDTO).GetProperties();
            var packingDetailPropertyArr = typeof(ShippingPackingDetailQueryDTO).GetProperties();
            var packingDetailListPropertyArr = typeof(ShippingPackingDetailListQueryDTO).GetProperties();
            var udfSettingPropertyarr = typeof(UDFSettingDTO).GetProperties();
            // Only the first packed row is used; an empty list gives an empty row.
            var packingDetailV2 = this._packingDetailList == null || !this._packingDetailList.Any() ? new ShippingPackingDetailListQueryDTO() : this._packingDetailList.FirstOrDefault();

            var requestData = this._carrierInterface.CARRIER_INTERFACE_REQUEST;
            foreach (var str in this._replaceStrList)
            {
                string replaceTrgStr = "@" + str + "@";
                string replaceRltStr = string.Empty;

                string[] pathArr = str.Split('.');
                string tbName = pathArr[0];
                string column = pathArr[1];

                PropertyInfo findRlt;
                switch (tbName)
                {
                    case "MULTI_PLATFORM":
                        findRlt = multiplatformpropertyarr.FirstOrDefault(x => x.Name == column);
                        if (findRlt != null)
                        {
                            replaceRltStr = findRlt.GetPropertyFormatValue(this._multi_platform);
                        }
                        break;
                    case "CARRIER":
                        findRlt = carrierPropertyArr.FirstOrDefault(x => x.Name == column);
                        if (findRlt != null)
                        {
                            replaceRltStr = findRlt.GetPropertyFormatValue(this._carrier);
                        }
                        break;
                    case "SHIPPING_ORDER":
                    case "SHIPPING_TRADE_PARTNER":
                    case "SHIPPING_TRANSPORT":
                    case "SHIPPING_UDF":
                        findRlt = shippingOrderPropertyArr.FirstOrDefault(x => x.Name == column);
                        if (findRlt != null)
                        {
                            replaceRltStr = findRlt.GetPropertyFormatValue(this._order);
                        }
                        break;
                    case "OWNER":
                        findRlt = ownerPropertyArr.FirstOrDefault(x => x.Name == column);
                        if (findRlt != null)
                        {
                            replaceRltStr = findRlt.GetPropertyFormatValue(this._owner);
                        }
                        break;
                    case "WHConfigQueryDTO":
                        findRlt = whconfigPropertyArr.FirstOrDefault(x => x.Name == column);
                        if (findRlt != null)
                        {
                            replaceRltStr = findRlt.GetPropertyFormatValue(this._whconfig);
                        }
                        break;
                    // There is no BACKDATA case here, so a @BACKDATA.x@ placeholder in the request
                    // template is replaced with an empty string.
                    case "SHIPPING_PACKING_DETAIL":
                        if (column == "GROSS_WGT")
                        {
                            replaceRltStr = this._cartonWeight.ToString("F0");
                        }
                        else
                        {

                            // Pick-detail property names are tried before packing-detail names;
                            // both are read from _packingDetail.
                            var findRltShipPickDetail = shipPickDetailPropertyArr.FirstOrDefault(x => x.Name == column);
                            if (findRltShipPickDetail != null)
                            {
                                replaceRltStr = findRltShipPickDetail.GetPropertyFormatValue(this._packingDetail);
                            }
                            else
                            {
                                var findRltPackingDetail = packingDetailPropertyArr.FirstOrDefault(x => x.Name == column);
                                if (findRltPackingDetail != null)
                                {
                                    replaceRltStr = findRltPackingDetail.GetPropertyFormatValue(this._packingDetail);
                                }
                            }
                        }
                        break;
                    case "SHIPPING_PACKING_DETAIL_LIST":
                        findRlt = packingDetailListPropertyArr.FirstOrDefault(x => x.Name == column);
                        if (findRlt != null)
                        {
                            replaceRltStr = findRlt.GetPropertyFormatValue(packingDetailV2);
                        }
                        break;
                    case "OtherObj":
                        if (column == "CurrentDate")
                        {
                            replaceRltStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        break;
                    case "UDFSettingDTO":
                        var finddUDFSettingDTO = udfSettingPropertyarr.FirstOrDefault(x => x.Name == column);
                        if (finddUDFSettingDTO != null)
                        {
                            replaceRltStr = finddUDFSettingDTO.GetPropertyFormatValue(this._udfSetting);
                        }
                        break;
                }
                requestData = requestData.Replace(replaceTrgStr, replaceRltStr);
            }
            // The filled request is the only output; the template on _carrierInterface is left as
            // it was.
            carrierInterfaceCommonArgs.RequestData = requestData;
        }

        /// <summary>
        /// 两个字符串之间的内容
        /// </summary>
        /// <param name="str">字符串</param>
        /// <param name="s">开始字符串</param>
        /// <param name="e">结束字符串</param>
        /// <returns>字符串集合</returns>
        private List<string> GetValue(string str, string s, string e)
        {
            // Callers only pass templates already checked to be non-empty.
            List<string> strList = new List<string>();
            // The lookbehind and lookahead are zero-width, so only the text between '@' pairs is
            // matched, lazily. The text between two placeholders also matches: "@A.B@,@C.D@"
            // yields "A.B", "," and "C.D".
            Regex rg = new Regex("(?<=(" + s + "))[.\\s\\S]*?(?=(" + e + "))", RegexOptions.Multiline | RegexOptions.Singleline);
            string rlt = string.Empty;
            foreach (var match in rg.Matches(str))
            {
                rlt = match.ToString();
                // Requiring a dot after the first character drops the in-between text and
                // malformed names: "," is dropped and "A.B" is kept.
                if (rlt.IndexOf('.') > 0)
                {
                    strList.Add(rlt);
                }
            }
            return strList;
        }
    }
}
