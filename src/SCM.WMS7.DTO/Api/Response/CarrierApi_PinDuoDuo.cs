using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Proxy.ApiClientEx;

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

        /// <summary>Applies for the PinDuoDuo e-waybill; the tree shows neither the platform's address nor its request,
        /// so it is refused here.</summary>
        public Result<string> GetWayBill(out string parentWayBill)
        {
            throw new NotSupportedException("CarrierApi_PinDuoDuo.GetWayBill is not in this tree.");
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
