/*
 * Requests an electronic waybill number from the CaiNiao waybill service and builds the print
 * command JSON for that waybill. The caller constructs CarrierApi_CaiNiao with the repository and
 * context, then calls SetParam to load order, carrier, packing and UDF data into instance fields.
 * GetWayBill then builds the request through ProcessCarrierInterfaceSetting and posts it with
 * CaiNiaoUtil.Post. It parses the reply into the JSON entity classes declared first and leaves the
 * object id, request id and custom area JSON in instance fields. GetUdfSettingDto and
 * GetCustomArea expose that state, and BuilderRequestPrintStr reads _customArea, so it belongs
 * after GetWayBill on the same instance.
 */
using FENLARIA.WMS7.Service.ThreeCarrierInterface;
using SCM.WMS7.Proxy.ApiClientEx;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.WMS7.IService.ICommon;
using SCM.Contract.WMS7.IService.IMobile;
using SCM.Contract.WMS7.IService.IOutbound;
using SCM.Contract.WebWork;
using SCM.RoleManage.DTO;
using SCM.WMS7.Common.Base.Query;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Repositories;
using SCM.WMS7.Service.ThreeCarrierInterface;

namespace SCM.WMS7.Service.ThreeCarrierInterface {
    #region 菜鸟返回的JSON格式实体
    /// <summary>
    /// Deserialization target for the whole reply; GetWayBill checks error_response first and reads
    /// cainiao_waybill_ii_get_response only when error_response is null.
    /// </summary>
    public class waybill_apply_new_cols {
        public Cainiao_waybill_ii_get_response cainiao_waybill_ii_get_response;

        public error_response error_response { get; set; }
    }

    /// <summary>
    /// GetWayBill joins msg, code, sub_msg and sub_code, in that order, into its failure message.
    /// </summary>
    public class error_response {
        public string sub_msg { get; set; }
        public string code { get; set; }
        public string sub_code { get; set; }
        public string msg { get; set; }
    }

    /// <summary>
    /// One issued waybill: waybill_code becomes the result data, print_data the result msg,
    /// object_id goes to UDF1 and parent_waybill_code to the out parameter.
    /// </summary>
    public class Waybill_cloud_print_responseItem {
        public string object_id { get; set; }
        public string print_data { get; set; }
        public string waybill_code { get; set; }
        public string parent_waybill_code { get; set; }

    }

    public class Modules {
        public List<Waybill_cloud_print_responseItem> waybill_cloud_print_response { get; set; }
    }

    public class Cainiao_waybill_ii_get_response {
        public Modules modules { get; set; }
        public string request_id { get; set; }
    }
    /// <summary>
    /// Serialized to JSON in GetWayBill and kept in _customArea; BuilderRequestPrintStr reads it
    /// back through dynamic member lookup by these exact property names, so renaming them leaves
    /// the custom print fields empty.
    /// </summary>
    public class CustomArea {
        public string skuname { get; set; }
        public decimal? skunum { get; set; }
        public string skuxn { get; set; }
        public string skuremark { get; set; }
        public string TemplateURL { get; set; }
    }
    #endregion
    public class CarrierApi_CaiNiao {

        #region 属性

        private readonly CrudRepositoryBase _crud;
        private readonly UnitOfWork<scmwmsContext> _unitofWork;
        private readonly Quantum.Framework.IWmsWorkContext _unity;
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
        /// <summary>
        /// Never null after SetParam; GetWayBill writes UDF4 into it before the request settings
        /// are built from it.
        /// </summary>
        private UDFSettingDTO _reportValueInfo;
        private VWavePickTaskDetailList _pickTaskModel;
        /// <summary>
        /// Custom area JSON, built on the first GetWayBill call that reaches a response item and
        /// kept while it is non-null.
        /// </summary>
        private string _customArea;
        private ShippingOrderEditDTO _somaker;
        private int _processDataCount;
        private bool _multiplatformname;
        private string _customizeUrl;
        private MultiPlatformEditDTO _multi_Platform;

        #endregion

        public CarrierApi_CaiNiao(Quantum.Framework.IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.CrudRepositoryBase crud, Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWork) {
            _unity = unity;
            _crud = crud;
            _unitofWork = unitOfWork;
        }

        /// <summary>
        /// 设置参数
        /// </summary>
        public void SetParam(MultiPlatformEditDTO multi_Platform, bool multiplatformname, string customizeUrl,CarrierEditDTO carrier, ShippingOrderEditDTO order, int processDataCount, ShippingPackingDetailQueryDTO packingDetail, List<ShippingPackingDetailListQueryDTO> packingDetailList, OwnerEditDTO owner, CarrierInterfaceEditDTO carrierInterface, UDFSettingDTO udfSettingDto, decimal cartonWeight, VWavePickTaskDetailList pickTaskModel, ShippingOrderEditDTO somaker, bool isWave, UDFSettingDTO reportValueInfo = null, WHConfigQueryDTO whModel = null) {
            _carrier = carrier;
            _order = order;
            _packingDetail = packingDetail;
            _packingDetailList = packingDetailList;
            _owner = owner;
            _carrierInterface = carrierInterface;
            _udfSettingDto = udfSettingDto;
            _cartonWeight = cartonWeight;
            _isWave = isWave;
            // A fresh empty DTO stands in for null so the UDF4 assignment in GetWayBill cannot
            // fail on it.
            _reportValueInfo = reportValueInfo == null ? new UDFSettingDTO() : reportValueInfo;

            _whModel = whModel;
            _pickTaskModel = pickTaskModel;
            _somaker = somaker;
            _processDataCount = processDataCount;
            _multiplatformname = multiplatformname;
            _customizeUrl = customizeUrl;
            _multi_Platform = multi_Platform;
        }

        public Result<string> GetWayBill(out string parentwaybill) {
            parentwaybill = null;
            try {
                // At least one of phone or fax must be filled before any lookup or network call is
                // made.
                if (string.IsNullOrWhiteSpace(_order.CUSTOMER_PHONE) && string.IsNullOrWhiteSpace(_order.CUSTOMER_FAX)) {
                    return Result<string>.CreateFail("收件人-电话与手机，必填一个!");
                }
                string returnError = "";
                ProcessCarrierInterfaceSetting processCarrierInterfaceSetting = new ProcessCarrierInterfaceSetting();
                //显示拣货明细总条数 次单存在多条拣货任务 请求快递单号时出现一个单出现多条物流信息
                List<v_wave_pick_task_detail_list> pick_details = _crud.GetByQuery<v_wave_pick_task_detail_list>(x => x.WAVE_ID == _pickTaskModel.WAVE_ID);
                LogEx.LogInfo(string.Format("波次单号：{0},波次任务明细{1}条", _pickTaskModel.WAVE_ID, pick_details.Count));
                if(_order?.SO_UDF35=="Y") {
                    // With SO_UDF35 "Y", UDF4 is the pick detail count minus one, floored at 1: 0
                    // or 1 details give "1", 3 details give "2"; any other order gets "1".
                    _reportValueInfo.UDF4 = (pick_details.Count == 0 || pick_details.Count == 1) ? "1" : (pick_details.Count - 1).ToString();
                }else {
                    _reportValueInfo.UDF4 = "1";
                }
                
                processCarrierInterfaceSetting.SetParam(_carrierInterface, _order, _carrier, _packingDetailList, _owner, _cartonWeight, _packingDetail, _whModel, _reportValueInfo, _multi_Platform);
                CarrierInterfaceCommonArgs logisticsarg = processCarrierInterfaceSetting.BuildCarrierInterfaceSetting();
                // returnError is not assigned before this check, so in practice this branch fails
                // with an empty message when BuildCarrierInterfaceSetting returns null.
                if (!string.IsNullOrEmpty(returnError) || logisticsarg == null) {
                    return Result<string>.CreateFail(returnError);
                }

                string url ;
                string TemplateURL ;
                // Multi-platform mode takes the endpoint from the built arguments and the template
                // from the platform's CUSTOMIZE_URL; otherwise the endpoint comes from the carrier
                // record and the template from the arguments.
                if (_multiplatformname) {
                    url = logisticsarg.InterfaceUrl;
                    TemplateURL = _multi_Platform.CUSTOMIZE_URL;
                } else {
                    url = _carrier.INTERFACE_URL;
                    TemplateURL = logisticsarg.TemplateURL;
                }

                string paramstr = logisticsarg.RequestData;
                IDictionary<string, string> textParams = new Dictionary<string, string>();
                // The whole request body travels as this single text parameter.
                textParams.Add("param_waybill_cloud_print_apply_new_request", paramstr);

                // AppSecret and the session value are logged as asterisks; only the key, URL and
                // request body appear in clear.
                LogEx.LogInfo("菜鸟接口地址:" + url);
                LogEx.LogInfo("菜鸟接口参数:【AppKey】AppKey=" + logisticsarg.AppKey);
                LogEx.LogInfo("菜鸟接口参数:【AppSecret】AppSecret=******");
                LogEx.LogInfo("菜鸟接口参数:【SessionKey】logistic_provider_id=******");
                LogEx.LogInfo("菜鸟接口参数:【报文】logistics_interface=" + paramstr);
                LogEx.LogInfo("菜鸟接口参数:【接口名称】cainiao.waybill.ii.get");

                // The API method name passed here matches the one logged above.
                string retMsg = CaiNiaoUtil.Post(url, logisticsarg.AppKey, logisticsarg.CustomerName,
                    "cainiao.waybill.ii.get", logisticsarg.CustomerPwd, textParams);
                if (string.IsNullOrWhiteSpace(retMsg)) {
                    return Result<string>.CreateFail("调用接口返回为空!" + LogEx.GetTransactionId());
                }

                LogEx.LogInfo("菜鸟接口返回数据:" + retMsg);

                // A reply that parses to null or lacks modules throws here or in the loop, and the
                // catch block turns that into a failure result.
                waybill_apply_new_cols cols = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<waybill_apply_new_cols>(retMsg);
                if (cols.error_response != null) {
                    return Result<string>.CreateFail("调用接口返回错误:接口调用失败,失败信息：" + cols.error_response.msg + "=>"
                        + cols.error_response.code + "；"
                        + cols.error_response.sub_msg + "=>"
                        + cols.error_response.sub_code + LogEx.GetTransactionId());
                }
                string requestcode = string.Empty;
                string printdate = string.Empty;
                // Each item overwrites requestcode, parentwaybill, UDF1 and printdate, so with
                // several items the last one wins; an item with an empty waybill code aborts the
                // whole call at once.
                foreach (Waybill_cloud_print_responseItem responseItem in cols.cainiao_waybill_ii_get_response.modules.waybill_cloud_print_response) {
                    requestcode = responseItem.waybill_code;
                    parentwaybill = responseItem?.parent_waybill_code;
                    if (string.IsNullOrEmpty(requestcode)) {
                        return Result<string>.CreateFail("调用接口返回快递单号为空");
                    }

                    // Built from the pick task line and the somaker order only once per instance,
                    // even if the loop runs several times.
                    if(_customArea==null) { 
                        CustomArea custom = new CustomArea() {
                            skuname = _pickTaskModel.SKU_NAME, skunum = _pickTaskModel.PICKED_QTY, skuremark = _somaker?.SO_REMARK, skuxn = _somaker?.SO_UDF24, TemplateURL = TemplateURL
                        };
                        _customArea = JsonConvert.SerializeObject(custom);
                    }
                    
                    LogEx.LogInfo("菜鸟接口返回数据:" + _customArea);
                   
                    // SUB_ORDER is set only on a DTO created here; a DTO passed to SetParam keeps
                    // its own SUB_ORDER.
                    if (_udfSettingDto == null) {
                        _udfSettingDto = new UDFSettingDTO();
                        _udfSettingDto.SUB_ORDER = _customArea;
                    }
                    _udfSettingDto.UDF1 = responseItem.object_id;//电子面单对象编号
                    printdate = responseItem.print_data;
                }
                // The request id is read from the response wrapper after the loop, not from any
                // single item.
                _udfSettingDto.UDF2 = cols.cainiao_waybill_ii_get_response.request_id;//请求ID

                // The waybill code is the result data, and msg is reused to carry the print data
                // that BuilderRequestPrintStr later receives as printInfo.
                Result<string> result = Result<string>.CreateSuccess(requestcode);
                result.msg = printdate;
                return result;
            } catch (Exception ex) {
                // Every exception in the method becomes a failure result carrying the log
                // transaction id instead of propagating.
                return Result<string>.CreateFail("调用电子面单接口发生错误:" + ex.Message + LogEx.GetTransactionId());
            }


        }

        /// <summary>
        /// Returns the DTO as left by GetWayBill, with UDF1 and UDF2 filled from the last response.
        /// </summary>
        public UDFSettingDTO GetUdfSettingDto() {
            return _udfSettingDto;
        }

        public string GetCustomArea() {
            return _customArea;
        }

        #region ======菜鸟电子面单 申请-获取-打印======,保存打印信令用


        /// <summary>
        /// 构造菜鸟电子面单请求打印字符串
        /// </summary>
        /// <param name="printName">打印机名称</param>
        /// <param name="printTemplateUrl">打印模板URL</param>
        /// <param name="wayBill">运单号</param>
        /// <param name="printInfo">打印信息</param>
        /// <returns>菜鸟电子面单Lodop打印请求字符串</returns>
        public string BuilderRequestPrintStr(string printName, string printTemplateUrl, string wayBill, string printInfo) {
            // Despite the name, this holds the CustomArea JSON produced by GetWayBill, not a URL.
            var templateUrl = _customArea;
            // Request and task ids are fresh GUIDs in "N" format, 32 hex digits without hyphens,
            // so each call yields distinct ids.
            var printData = new CarrierApi_CaiNiaoNew.CaiNiaoPrintData {
                requestID = Guid.NewGuid().ToString("N"),
                cmd = "print",
                version = "1.0",
                task = new CarrierApi_CaiNiaoNew.CaiNiaoPrintTask {
                    taskID = Guid.NewGuid().ToString("N"),
                    printer = printName,
                    notifyMode = "allInOne",
                    previewType = "pdf",
                    preview = false,
                    documents = new List<ThreeCarrierInterfaceAPIProxy.PrintDocuments>()
                }
            };
            var doc = new ThreeCarrierInterfaceAPIProxy.PrintDocuments();
            var contents = new ThreeCarrierInterfaceAPIProxy.PrintContents();
            if (!string.IsNullOrEmpty(templateUrl)) {
                // Parsed as dynamic, so a missing member yields null rather than an error, and
                // skunum arrives as whatever numeric token the JSON held.
                var udfObj = JsonConvert.DeserializeObject<dynamic>(templateUrl);
                contents.CustomUdf = new ThreeCarrierInterfaceAPIProxy.CustomUdfPrintData {
                    data = new ThreeCarrierInterfaceAPIProxy.CustomUdfPrintDataBody {
                        sku_name = udfObj.skuname,//行明细
                        sku_xn = udfObj.skuxn,
                        sku_remark = udfObj.skuremark,
                        sku_num = udfObj.skunum,
                    }, templateURL = udfObj.TemplateURL,

                };
            }

            // printInfo is the print_data returned by GetWayBill; @params escapes the C# keyword
            // so the member can be named params.
            contents.@params = printInfo;
            doc.documentID = wayBill;
            doc.contents = new List<ThreeCarrierInterfaceAPIProxy.PrintContents> { contents };
            printData.task.documents.Add(doc);
            // Ignoring nulls drops CustomUdf entirely when no custom area was stored.
            var setting = new JsonSerializerSettings {
                NullValueHandling = NullValueHandling.Ignore
            };

            // Replace strips every @ character from the finished JSON text, including any inside
            // values such as printInfo or the printer name.
            return JsonConvert.SerializeObject(printData, setting).Replace("@", "");
        }
        #endregion
    }
}
