using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Proxy.ApiClientEx;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SCM.WMS7.DTO.Api.Response
{
    /// <summary>
    /// The PinDuoDuo e-waybill client of the carrier interface (ThreeCarrierInterfaceService, "PinDuoDuo"): takes the
    /// order, packing and carrier data as the other carrier clients do (CarrierApi_JDOld, CarrierApi_CaiNiao).
    /// </summary>
    public class CarrierApi_PinDuoDuo
    {
        private string _standardPrintingUrl;
        private string _customizeUrl;
        private interface_setting _interfaceModel;
        private bool _multiplatformname;
        private int _processDataCount;
        private VWavePickTaskDetailList _pickTaskModel;
        private ShippingOrderEditDTO _somaker;
        private CarrierEditDTO _carrier;
        private ShippingOrderEditDTO _order;
        private ShippingPackingDetailQueryDTO _packingDetail;
        private List<ShippingPackingDetailListQueryDTO> _packingDetailList;
        private OwnerEditDTO _owner;
        private CarrierInterfaceEditDTO _carrierInterface;
        private UDFSettingDTO _udfSettingDto;
        private decimal _cartonWeight;
        private bool _isWave;
        private MultiPlatformEditDTO _multiPlatform;
        private UDFSettingDTO _reportValueInfo;
        private WHConfigQueryDTO _whModel;
        private string _customArea;

        /// <summary>Must be called before GetWayBill.</summary>
        public void SetParam(string standardPrintingUrl, string customizeUrl, interface_setting interfaceModel, bool multiplatformname, int processDataCount,
            VWavePickTaskDetailList pickTaskModel, ShippingOrderEditDTO somaker, CarrierEditDTO carrier, ShippingOrderEditDTO order, ShippingPackingDetailQueryDTO packingDetail,
            List<ShippingPackingDetailListQueryDTO> packingDetailList, OwnerEditDTO owner, CarrierInterfaceEditDTO carrierInterface, UDFSettingDTO udfSettingDto,
            decimal cartonWeight, bool isWave, MultiPlatformEditDTO multiPlatform, UDFSettingDTO reportValueInfo = null, WHConfigQueryDTO whModel = null)
        {
            _standardPrintingUrl = standardPrintingUrl;
            _customizeUrl = customizeUrl;
            _interfaceModel = interfaceModel;
            _multiplatformname = multiplatformname;
            _processDataCount = processDataCount;
            _pickTaskModel = pickTaskModel;
            _somaker = somaker;
            _carrier = carrier;
            _order = order;
            _packingDetail = packingDetail;
            _packingDetailList = packingDetailList;
            _owner = owner;
            _carrierInterface = carrierInterface;
            _udfSettingDto = udfSettingDto;
            _cartonWeight = cartonWeight;
            _isWave = isWave;
            _multiPlatform = multiPlatform;
            _reportValueInfo = reportValueInfo;
            _whModel = whModel;
        }

        /// <summary>
        /// Applies for the PinDuoDuo e-waybill (pdd.waybill.get) as CarrierApi_CaiNiao does for CaiNiao: the carrier
        /// interface's request filled from the order (ProcessCarrierInterfaceSetting) is posted to the carrier's
        /// INTERFACE_URL (the matched multi-platform's interface URL for a multi-platform carrier) with the platform's
        /// system parameters (client_id = AppKey, access_token = AppToken, signed with AppSecret); data is the first
        /// module's waybill_code, msg its print_data, UDF1 its object_id; an error_response fails with its reason.
        /// </summary>
        public Result<string> GetWayBill(out string parentWayBill)
        {
            parentWayBill = null;
            if (string.IsNullOrWhiteSpace(_order.CUSTOMER_PHONE) && string.IsNullOrWhiteSpace(_order.CUSTOMER_FAX))
            {
                return Result<string>.CreateFail("收件人-电话与手机，必填一个!");
            }
            var setting = new SCM.WMS7.Service.ThreeCarrierInterface.ProcessCarrierInterfaceSetting();
            setting.SetParam(_carrierInterface, _order, _carrier, _packingDetailList, _owner, _cartonWeight, _packingDetail, _whModel, _reportValueInfo, _multiPlatform);
            var args = setting.BuildCarrierInterfaceSetting();
            var url = _multiplatformname ? args.InterfaceUrl : _carrier.INTERFACE_URL;
            var parameters = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["type"] = "pdd.waybill.get",
                ["client_id"] = args.AppKey,
                ["access_token"] = args.AppToken,
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
                ["data_type"] = "JSON",
                ["param_waybill_cloud_print_apply_new_request"] = args.RequestData
            };
            var toSign = new StringBuilder(args.AppSecret);
            foreach (var p in parameters.Where(p => !string.IsNullOrEmpty(p.Value)))
            {
                toSign.Append(p.Key).Append(p.Value);
            }
            toSign.Append(args.AppSecret);
            parameters["sign"] = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(toSign.ToString())));
            JObject answer;
            using (var client = new HttpClient())
            using (var content = new FormUrlEncodedContent(parameters.Where(p => p.Value != null)))
            {
                answer = JObject.Parse(client.PostAsync(url, content).GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
            if (answer["error_response"] is JObject error)
            {
                return Result<string>.CreateFail("调用接口返回错误:" + (error["sub_msg"] ?? error["error_msg"]));
            }
            var module = (answer["pdd_waybill_get_response"]?["modules"] as JArray)?.FirstOrDefault();
            var wayBill = (string)module?["waybill_code"];
            if (string.IsNullOrEmpty(wayBill))
            {
                return Result<string>.CreateFail("调用接口返回快递单号为空");
            }
            parentWayBill = (string)module["parent_waybill_code"];
            _customArea = Newtonsoft.Json.JsonConvert.SerializeObject(new SCM.WMS7.Service.ThreeCarrierInterface.CustomArea
            {
                skuname = _pickTaskModel?.SKU_NAME,
                skunum = _pickTaskModel?.PICKED_QTY,
                skuremark = _somaker?.SO_REMARK,
                skuxn = _somaker?.SO_UDF24,
                TemplateURL = _customizeUrl
            });
            if (_udfSettingDto == null)
            {
                _udfSettingDto = new UDFSettingDTO { SUB_ORDER = _customArea };
            }
            _udfSettingDto.UDF1 = (string)module["object_id"];
            var result = Result<string>.CreateSuccess(wayBill);
            result.msg = (string)module["print_data"];
            return result;
        }

        public UDFSettingDTO GetUdfSettingDto()
        {
            return _udfSettingDto;
        }

        /// <summary>The custom print area GetWayBill builds; null until it has.</summary>
        public string GetCustomArea()
        {
            return _customArea;
        }

        /// <summary>The print request of the PinDuoDuo print component; its format is not shown in the tree, so it is
        /// refused here.</summary>
        public string BuilderRequestPrintStr(string printName, string printTemplateUrl, string wayBill, string printInfo)
        {
            throw new NotSupportedException("CarrierApi_PinDuoDuo.BuilderRequestPrintStr is not in this tree.");
        }
    }
}
