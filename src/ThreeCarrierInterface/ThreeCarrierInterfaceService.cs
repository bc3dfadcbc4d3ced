/*
 * Obtains an electronic waybill number for one carton of an outbound order and, when configured,
 * records it. A caller first fills the instance state through one of the SetParam overloads,
 * optionally adding wave pick data or a waybill-recording override. GetWayBill then runs
 * BuildDataAndCheck, which loads and validates the carrier, packing, order, owner, detail lines,
 * multi-platform routing, carrier interface and print point. It tries a remote proxy registered
 * for the interface's platform id and otherwise switches on that id to a built-in carrier client.
 * The result is wrapped in a CarrierInterfaceResponse and can be handed to ReviewService. Every
 * step reads and writes shared instance fields, so one instance serves one request at a time, and
 * GetRoute and ToWayBillResponse stand apart as helpers for tracking and for splitting a waybill
 * string.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using AutoMapper;
using Dapper;
using Newtonsoft.Json;
using Quantum;
using Quantum.Framework.Core.Utils;
using Quantum. FrameWorkCore.EFEx;
using Quantum. FrameWorkCore.ExceptionEx;
using Quantum. FrameWorkCore.Extension;
using Quantum. FrameWorkCore.Log;
using Quantum. FrameWorkCore.PluginManager;
using Quantum. FrameWorkCore.TestTrace;
using Quantum. FrameWorkCore.WebApp;
using Quantum. FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Core;
using SCM.Contract.Common.DTO;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DataAlive;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Api.Response;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.LogicService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.WebApi;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public partial class ThreeCarrierInterfaceService : IThreeCarrierInterfaceService
    {
        #region Parameters
        #region Common
        /// <summary>
        /// crud
        /// </summary>
        private CrudRepositoryBase _crud;
        /// <summary>
        /// UnitOfWork
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        #endregion
        #region Input
        /// <summary>
        /// 装箱ID
        /// </summary>
        private string _packingId;
        /// <summary>
        /// 箱号
        /// </summary>
        private string _cartonNo;
        /// <summary>
        /// 承运商ID
        /// </summary>
        private string _carrierId;
        /// <summary>
        /// 出库单ID
        /// </summary>
        protected string _orderId;
        /// <summary>
        /// 波次号
        /// </summary>
        private string _waveId;
        /// <summary>
        /// 是否是波次发货
        /// </summary>
        private bool _isWave;
        #endregion

        /// <summary>
        /// 箱子重量KG
        /// </summary>
        private decimal _cartonWeight;
        /// <summary>
        /// 是否被接口直接调用
        /// </summary>
        private bool _isInterfaceInvoke;
        /// <summary>
        /// Filled by the DTO overload of SetParam from ProductAttrsJson and left null when that
        /// JSON is null or empty; GetWayBill passes it only to the "deppon" client.
        /// </summary>
        private List<ProductAttrs> _productAttrs;
        /// <summary>
        /// UDF
        /// </summary>
        private UDFSettingDTO _udfSettingDto = null;
        /// <summary>
        /// 承运商
        /// </summary>
        private CarrierEditDTO _carrier;
        /// <summary>
        /// 出库单
        /// </summary>
        private ShippingOrderEditDTO _order;
        /// <summary>
        /// 装箱
        /// </summary>
        private ShippingPackingDetailQueryDTO _packingDetail;
        /// <summary>
        /// 装箱明细
        /// </summary>
        private List<ShippingPackingDetailListQueryDTO> _packingDetailList;
        /// <summary>
        /// 出库单明细
        /// </summary>
        private List<ShippingOrderDetailQueryDTO> _shippingDetailList;
        /// <summary>
        /// 货主
        /// </summary>
        private OwnerEditDTO _owner;
        /// <summary>
        /// 上下文
        /// </summary>
        private Quantum.Framework.IWmsWorkContext _unity;

        /// <summary>
        /// 拆分子单获取主单参数信息
        /// </summary>
        private SCM.RoleManage.DTO.WHConfigQueryDTO _whModel;
        /// <summary>
        /// Read lazily: the first get looks up the sub-config once and caches it in the nullable
        /// field. GetWayBill ORs this with _isProcessWaybillInfo to decide whether the waybill is
        /// recorded.
        /// </summary>
        public bool IsRecoredWaybillNo
        {
            get
            {
                // Null means not yet resolved. Reset does not touch this field, so a cached or
                // overridden value survives later SetParam calls on the same instance.
                if (_isRecoredWaybillNo is null)
                {
                    _isRecoredWaybillNo = IsReviewPlatformRecoredWaybillNo();
                }
                return _isRecoredWaybillNo.Value;
            }
        }

        /// <summary>
        /// Called before the first read, this skips the config lookup entirely; called afterwards,
        /// it replaces the cached value.
        /// </summary>
        public void SetIsRecoredWaybillNo(bool isRecoredWaybillNo)
        {
            _isRecoredWaybillNo = isRecoredWaybillNo;
        }

        /// <summary>
        /// 承运商接口
        /// </summary>
        private CarrierInterfaceEditDTO _carrierInterface;
        /// <summary>
        /// 报文参数对象
        /// </summary>
        private UDFSettingDTO _reportValueInfo;
        /// <summary>
        /// 多平台菜鸟接口
        /// </summary>
        private int _processDataCount;
        /// <summary>
        /// 多平台菜鸟接口
        /// </summary>
        private VWavePickTaskDetailList _pickTaskModel;
        /// <summary>
        /// 多平台菜鸟接口
        /// </summary>
        private ShippingOrderEditDTO _somaker;
        /// <summary>
        /// 多平台菜鸟接口
        /// </summary>
        private string _customrea;
        /// <summary>
        /// 多平台菜鸟接口
        /// </summary>
        private string _standardPrintingUrl;
        /// <summary>
        /// 多平台菜鸟接口
        /// </summary>
        private string _customizeUrl;
        /// <summary>
        /// 多平台菜鸟接口
        /// </summary>
        private bool _multiplatformname;
        /// <summary>
        /// 多平台拼多多接口
        /// </summary>
        private Model.Models.interface_setting _interfaceModel;
        /// <summary>
        /// Set only by the DTO overload of SetParam and cleared by Reset. GetWayBillNew needs it
        /// non-null, so callers that use only the id or model overloads always fall through to the
        /// built-in clients.
        /// </summary>
        private ThreeCarrierInterfaceDTO _request;
        /// <summary>
        /// Resolved once in the constructor; ProcessWayBillInfo passes every recorded waybill to
        /// it.
        /// </summary>
        private ReviewService _reviewService;
        /// <summary>
        /// Defaults to true through the id overload, and the DTO overload always passes that
        /// default. When it is false, recording still happens if the sub-config switch is on.
        /// </summary>
        private bool _isProcessWaybillInfo;
        /// <summary>
        /// Set only from the request DTO. When true, SetPackingDetail and SetPackingDetailList load
        /// carton data and SetShippingDetailList returns early; when false, the reverse happens.
        /// Exactly one of the two detail sources is loaded.
        /// </summary>
        private bool _isCaseGetWayBill;
        /// <summary>
        /// Stored by SetIsWaveOrOrder; it tells whether the waybill request came from a wave or
        /// from a single order.
        /// </summary>
        private bool _IsWaveOrOrder;
        #endregion

        /// <summary>
        /// The work context, repository, unit of work and review service every method reads; nothing set them.
        /// </summary>
        public ThreeCarrierInterfaceService(Quantum.Framework.IWmsWorkContext unity)
        {
            _unity = unity;
            // The repository and unit of work are resolved from the same context that is later
            // used to resolve carrier clients and proxies.
            _crud = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _reviewService = unity.Resolve<ReviewService>();
        }

        /// <summary>
        /// Holds wave pick data for the multi-platform clients. The count goes to the "CAINIAO",
        /// "PinDuoDuo" and "SFQF" clients, while the pick model and order maker go to the first two
        /// and to SetCustomArea. Reset does not clear these values.
        /// </summary>
        public void SetWavePickCount(int processDataCount, VWavePickTaskDetailList pickTaskModel, ShippingOrderEditDTO somaker)
        {
            _processDataCount = processDataCount;
            _pickTaskModel = pickTaskModel;
            _somaker = somaker;
        }

        /// <summary>
        ///  判断订单还是波次进入获取电子面单
        /// </summary>
        public void SetIsWaveOrOrder(bool IsWaveOrOrder)
        {
            _IsWaveOrOrder = IsWaveOrOrder;
        }
        /// <summary>
        /// The ids are stored before Reset because Reset clears only loaded models and never ids.
        /// The order is then loaded at once from _orderId.
        /// </summary>
        public void SetParam(string packingId, string cartonNo, string carrierId, string orderId, decimal cartonWeight, string waveId, bool isWave, bool isProcessWaybillInfo = true)
        {
            _packingId = packingId;
            _cartonNo = cartonNo;
            _carrierId = carrierId;
            _orderId = orderId;
            _cartonWeight = cartonWeight;
            _waveId = waveId;
            _isWave = isWave;
            _isProcessWaybillInfo = isProcessWaybillInfo;
            // Reset must run before SetOrder. Otherwise SetOrder would see the order left over
            // from a previous call and skip loading the new one.
            Reset();
            SetOrder();
        }

        /// <summary>
        /// Sets all parameters from one request DTO: the ids through the overload above (which
        /// resets and loads the order), then the request's own flags and preloaded data.
        /// </summary>
        public void SetParam(ThreeCarrierInterfaceDTO param)
        {
            // This call goes first because it runs Reset, which would otherwise wipe _request, the
            // preloaded details, _reportValueInfo and matchMultiPlatform assigned below. The wave
            // id is passed as null, and a missing carton weight becomes 0.
            SetParam(param.SHIPPING_PACKING_ID, param.CARTON_NO, param.CARRIER_ID, param.SHIPPING_ORDER_ID, param.CARTON_WEIGHT ?? 0, null, param.IS_WAVE);
            _request = param;
            _isCaseGetWayBill = param.IsCaseGetWayBill;
            _isInterfaceInvoke = param.IsInterfaceInvoke;
            _packingDetail = param.PackingDetail;
            _packingDetailList = param.PackingDetailList;
            _shippingDetailList = param.ShippingDetailList;
            _reportValueInfo = param.ReportValueInfo;
            _multiPackageInfo = param.multiPackageInfo;
            // The multi-package flag is true exactly when the request carries multi-package info.
            _IsMultiPackage = param.multiPackageInfo != null;
            _ProductAttrsJson = param.ProductAttrsJson;
            _productAttrs = string.IsNullOrEmpty(param.ProductAttrsJson) ? null : JsonConvert.DeserializeObject<List<ProductAttrs>>(param.ProductAttrsJson);
            _IsUpdateWayBillInfo = param.IsUpdateWayBillInfo;
            _WayBillNo = param.WayBillNo;
            _CpCode = param.CpCode;
            // A non-empty print id makes SetPrint load a print point. A preset multi-platform
            // match makes GetWayBill skip GetInterfaceIdByMulitPlat and is handed to a registered
            // proxy.
            printId = param.PRINT_ID;
            matchMultiPlatform = param.MultiPlatformEditDto;
        }

        /// <summary>
        /// Replaces _whModel with the configuration fetched by WH_GID only when the given model has
        /// a non-empty WH_GID; otherwise the current _whModel stays.
        /// </summary>
        private void SetWhInfo(SCM.RoleManage.DTO.WHConfigQueryDTO whModel)
        {
            if (!string.IsNullOrEmpty(whModel.WH_GID))
            {

                this._whModel = SCMRoleManageClinet.GetInstance().GetWHConfigByWHGID(whModel.WH_GID);
            }
        }

        /// <summary>
        /// Takes models the caller has already loaded. There is no Reset or SetOrder here, so each
        /// Set method in BuildDataAndCheck finds its field filled and uses it as given. The ids
        /// come from the models, and a null model yields a null id.
        /// </summary>
        public void SetParam(CarrierEditDTO carrierModel, ShippingOrderEditDTO orderModel, OwnerEditDTO ownerModel, CarrierInterfaceEditDTO carrierInterface, SCM.RoleManage.DTO.WHConfigQueryDTO whModel = null, UDFSettingDTO reportVal = null)
        {
            _carrier = carrierModel;
            _order = orderModel;
            _owner = ownerModel;
            _carrierInterface = carrierInterface;
            // The warehouse model and report values are overwritten even when null; GetWayBill
            // later falls back to the current warehouse config for a null _whModel.
            this._whModel = whModel;
            this._reportValueInfo = reportVal;
            _carrierId = _carrier?.CARRIER_ID;
            _orderId = _order?.SHIPPING_ORDER_ID;
        }

        /// <summary>
        /// The print detail is not cleared here, so it carries over between calls.
        /// </summary>
        private void Reset()
        {
            // Clearing these fields makes the next BuildDataAndCheck reload each one. Ids, flags,
            // _whModel, _productAttrs, _multiPackageInfo, printId and the wave pick data keep
            // their previous values.
            _udfSettingDto = null;
            _shippingDetailList = null;
            matchMultiPlatform = null;
            _reportValueInfo = null;
            _interfaceModel = null;
            _carrier = null;
            _order = null;
            _packingDetail = null;
            _packingDetailList = null;
            _owner = null;
            _carrierInterface = null;
            _request = null;
        }

        private void SetCarrier()
        {
            // The carrier is loaded only when it was not supplied, and the query runs untracked
            // because the entity is only read and mapped.
            if (_carrier == null)
            {
                _carrier = _unitofWork.DataContext.carriers
                    .AsNoTracking()
                    .Where(n => n.CARRIER_ID == _carrierId)
                    .FirstOrDefault()
                    .Map<carrier, CarrierEditDTO>();
            }
        }

        private void CheckCarrier()
        {
            // A missing carrier and a carrier whose IS_ELECTRO_WAYBILL is not exactly "Y" produce
            // the same message; in the first case it names the requested id.
            if (_carrier == null)
            {
                throw new BusinessException(("承运商" + _carrierId + ",不是电子面单").R());
            }
            if (_carrier.IS_ELECTRO_WAYBILL != "Y")
            {
                throw new BusinessException(("承运商" + _carrier.CARRIER_ID + ",不是电子面单").R());
            }
        }

        private void SetPackingDetail()
        {
            // Carton data is loaded only on the case-waybill path. On the other path the order
            // detail lines take its place.
            if (!_isCaseGetWayBill)
            {
                return;
            }
            if (_isWave == false)
            {
                // Looks the carton up by the composite key of packing id and carton number.
                _packingDetail = _crud.GetByID<shipping_packing_detail>(_packingId, _cartonNo).Map<shipping_packing_detail, ShippingPackingDetailQueryDTO>();
                if (_packingDetail == null)
                {//有可能shipping_packing_detail.EXTERNAL_ORDER_ID存的值是快递面单号，而不是箱号
                    // The fallback matches the carton number against EXTERNAL_ORDER_ID and needs
                    // exactly one row. For example, two rows sharing that value give a count of 2
                    // and the "carton does not exist" error.
                    List<shipping_packing_detail> _packingDetailTMP = _crud.GetByQuery<shipping_packing_detail>(n => n.SHIPPING_PACKING_ID == _packingId && n.EXTERNAL_ORDER_ID == _cartonNo, true);
                    if (_packingDetailTMP != null && _packingDetailTMP.Count != 1)
                    {
                        _packingDetailTMP = _crud.GetByQuery<shipping_packing_detail>(n => n.SHIPPING_PACKING_ID == _packingId && n.SHIPPING_ORDER_ID == _cartonNo, true);
                        throw new BusinessException((_packingId + "," + _cartonNo + "箱子不存在").R());
                    }
                    else
                    {
                        _packingDetail = _packingDetailTMP.FirstOrDefault().Map<shipping_packing_detail, ShippingPackingDetailQueryDTO>();
                    }
                }
            }
            else
            {
                // In wave mode no packing row is read; a bare detail is built instead. An empty
                // order id is taken from the carton number, so with _orderId "" and _cartonNo
                // "SO1", both SHIPPING_ORDER_ID and _orderId become "SO1".
                _packingDetail = new ShippingPackingDetailQueryDTO();
                _orderId = string.IsNullOrEmpty(_orderId) ? _cartonNo : _orderId;
                _packingDetail.SHIPPING_ORDER_ID = _orderId;
                _packingDetail.CARTON_NO = _cartonNo;
            }
        }

        private void SetOrder()
        {
            if (_order == null)
            {
                // The order header is mapped first. The UDF, trade-partner and transport rows with
                // the same order id are then mapped onto that same DTO, so one object carries all
                // four sources.
                _order = _crud.GetByID<shipping_order>(_orderId).Map<shipping_order, ShippingOrderEditDTO>();
                shipping_udf udf = _crud.GetByID<shipping_udf>(_orderId);
                shipping_trade_partner partner = _crud.GetByID<shipping_trade_partner>(_orderId);
                shipping_transport transport = _crud.GetByID<shipping_transport>(_orderId);
                udf.Map(_order);
                partner.Map(_order);
                transport.Map(_order);
            }
        }

        private void CheckOrder()
        {
            // Runs after the second SetOrder in BuildDataAndCheck, so the order may have been
            // loaded either at SetParam time or after the wave fallback changed _orderId.
            if (_order == null)
            {
                throw new BusinessException((_orderId + ",订单不存在").R());
            }
        }

        /// <summary>
        /// 波次装箱缺少承运商地址，后续代码需要
        /// </summary>
        private void FullTradePartner()
        {
            // Only wave orders are filled: the order takes the carrier's address fields and its
            // first contact, phone, email and fax. Both _carrier and _order must already be
            // loaded.
            if (_isWave)
            {
                _order.CARRIER_ADDRESS = _carrier.CARRIER_ADDRESS;
                _order.CARRIER_CITY = _carrier.CARRIER_CITY;
                _order.CARRIER_CONTACT = _carrier.CARRIER_CONTACT1;
                _order.CARRIER_COUNTRY = _carrier.CARRIER_COUNTRY;
                _order.CARRIER_COUNTY = _carrier.CARRIER_COUNTY;
                _order.CARRIER_EMAIL = _carrier.CARRIER_EMAIL1;
                _order.CARRIER_FAX = _carrier.CARRIER_FAX1;
                _order.CARRIER_ID = _carrier.CARRIER_ID;
                _order.CARRIER_NAME = _carrier.CARRIER_NAME;
                _order.CARRIER_PHONE = _carrier.CARRIER_PHONE1;
                _order.CARRIER_STATE = _carrier.CARRIER_STATE;
                _order.CARRIER_ZIP = _carrier.CARRIER_ZIP;
            }
        }

        private void SetOwner()
        {
            if (_owner == null)
            {
                // The owner is keyed by the order's SKU_OWNER_ID, so this needs the order;
                // BuildDataAndCheck therefore calls it after CheckOrder.
                _owner = _crud.GetByID<owner>(_order.SKU_OWNER_ID).Map<owner, OwnerEditDTO>();
            }
        }

        private void CheckOwner()
        {
            if (_owner == null)
            {
                throw new BusinessException((_order.SKU_OWNER_ID + ",货主不存在").R());
            }
        }

        private void SetPackingDetailList()
        {
            if (!_isCaseGetWayBill)
            {
                return;
            }
            // In a wave, packing lines are built from order detail by mapping entity to
            // order-detail DTO to packing-line DTO. Each line gets the ORDER_QTY of the first
            // order line with the same owner and SKU. For example, order line SKU A qty 5 becomes
            // packing line SKU A with PACKING_QTY 5 and this carton number. Two order lines for
            // one owner and SKU would both take the first one's qty.
            if (_isWave)
            {
                var orderDetail = _crud.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == _orderId, true);
                if (!orderDetail.Any())
                {
                    throw new BusinessException(("出库订单" + _orderId + ",明细不存在").R());
                }
                _packingDetailList = new List<ShippingPackingDetailListQueryDTO>();
                orderDetail.Map<List<shipping_order_detail>, List<ShippingOrderDetailQueryDTO>>(new List<ShippingOrderDetailQueryDTO>()).Map<List<ShippingOrderDetailQueryDTO>, List<ShippingPackingDetailListQueryDTO>>(new List<ShippingPackingDetailListQueryDTO>()).Map(_packingDetailList);
                _packingDetailList.ForEach(p =>
                {
                    p.PACKING_QTY = orderDetail.FirstOrDefault(s => s.OWNER_ID == p.OWNER_ID && s.SKU_ID == p.SKU_ID)?.ORDER_QTY;
                    p.CARTON_NO = _cartonNo;
                });
            }
            else
            {
                // Outside waves, the carton's own packing lines are read by packing id and carton
                // number.
                _packingDetailList = _crud.GetByQuery<shipping_packing_detail_list>(n => n.SHIPPING_PACKING_ID == _packingId && n.CARTON_NO == _cartonNo, true).Map<List<shipping_packing_detail_list>, List<ShippingPackingDetailListQueryDTO>>();
            }
        }

        private void SetShippingDetailList()
        {
            // This runs only when the case path is off, the opposite gate to the two packing
            // loaders above.
            if (_isCaseGetWayBill)
            {
                return;
            }
            // A list preloaded from the request DTO is kept. The view is queried only when that
            // list is null or empty, and an order with no detail rows is rejected.
            if (_shippingDetailList == null || !_shippingDetailList.Any())
            {
                var shippingOrderDetail = _crud.GetByQuery<v_shipping_detail_list>(n => n.SHIPPING_ORDER_ID == _orderId, true);
                if (!shippingOrderDetail.Any())
                {
                    throw new BusinessException(("出库订单" + _orderId + ",明细不存在").R());
                }
                _shippingDetailList = new List<ShippingOrderDetailQueryDTO>();
                shippingOrderDetail.Map(_shippingDetailList);
            }
        }

        private void CheckPackingDetailList()
        {
            // An empty carton is rejected only on the case-waybill path, the only path that filled
            // this list.
            if (_isCaseGetWayBill && !_packingDetailList.Any())
            {
                throw new BusinessException((_packingId + "," + _cartonNo + "无法查询到箱明细信息").R());
            }
        }

        /// <summary>
        /// A proxy registered under the platform id takes precedence, and an instance is resolved
        /// only to read its runtime type. Without one, only "PinDuoDuo" maps to a built-in type.
        /// The result is true only when that type implements IThreeCarrierECommercePlatformAuth.
        /// </summary>
        public bool IsECommercePlatformAuth(CarrierInterfaceEditDTO carrierInterface)
        {
            Type type = null;
            if (_unity.IsRegistered<IThreeCarrierInterfaceRemoteProxy>(carrierInterface.PLATFORM_INTERFACE_ID))
            {
                type = _unity.Resolve<IThreeCarrierInterfaceRemoteProxy>(carrierInterface.PLATFORM_INTERFACE_ID).GetType();
            }
            else if (carrierInterface.PLATFORM_INTERFACE_ID == "PinDuoDuo")
            {
                type = typeof(CarrierApi_PinDuoDuo);
            }
            return type != null && typeof(IThreeCarrierECommercePlatformAuth).IsAssignableFrom(type);
        }

        /// <summary>
        /// The waybill from the remote proxy registered under the carrier interface's platform id (the
        /// lookup IsECommercePlatformAuth makes); null when none is registered or no request was set,
        /// so the built-in clients below run.
        /// </summary>
        private CarrierInterfaceResponse GetWayBillNew()
        {
            var platformId = _carrierInterface?.PLATFORM_INTERFACE_ID;
            if (_request == null || string.IsNullOrEmpty(platformId) || !_unity.IsRegistered<IThreeCarrierInterfaceRemoteProxy>(platformId))
            {
                return null;
            }
            var proxy = _unity.Resolve<IThreeCarrierInterfaceRemoteProxy>(platformId);
            // The proxy gets the interface id and the original request. At this point
            // matchMultiPlatform holds only what the request DTO supplied, because GetWayBill
            // computes its own match after this call returns null.
            proxy.Init(_carrierInterface.CARRIER_INTERFACE_ID, _request);
            proxy.SetMultiPlatform(matchMultiPlatform);
            return proxy.GetWayBill();
        }

        /// <summary>
        /// The route of a parcel from its carrier's tracking service, by the platform of the carrier's interface: SF's
        /// open platform (SFQF: partner id AppSecret, check word AppKey, as CarrierApi_SFQF signs its orders) or kuaidi100
        /// (key AppKey, customer CustomerName, the carrier's code as the company), at the carrier's interface address
        /// (carrier.INTERFACE_URL, else the interface's own, as CarrierApi_SFQF reads it).
        /// </summary>
        public List<RouteItem> GetRoute(string trackingNumber, string carrierId, string phone)
        {
            // The carrier must exist; its interface settings are then built with every other
            // argument empty, so only interface-level keys and the URL are available.
            var carrierModel = _crud.GetByID<carrier>(carrierId);
            if (carrierModel == null)
            {
                throw new BusinessException(string.Format(C.R("承运商[{0}]不存在"), carrierId));
            }
            var carrierInterface = _crud.GetByID<carrier_interface>(carrierModel.CARRIER_INTERFACE_ID)?.Map<carrier_interface, CarrierInterfaceEditDTO>();
            var setting = new ProcessCarrierInterfaceSetting();
            setting.SetParam(carrierInterface, null, null, null, null, 0);
            var args = setting.BuildInterfaceSetting();
            // A non-blank URL on the carrier overrides the interface's configured address.
            var url = string.IsNullOrWhiteSpace(carrierModel.INTERFACE_URL) ? args.InterfaceUrl : carrierModel.INTERFACE_URL;
            switch (carrierInterface.PLATFORM_INTERFACE_ID)
            {
                case "SFQF":
                    return new CarrierApi_SF().GetSfRoute(trackingNumber, args.AppSecret, args.AppKey, url, "EXP_RECE_SEARCH_ROUTES", phone);
                case "kuaidi100":
                    // UserId comes from the extra settings dictionary and is null when that key is
                    // absent.
                    return new CarrierApi_KD100().GetKD100Route(trackingNumber, args.AppKey, args.CustomerName, args.AppSecret,
                        args.ObjectDic.GetValueOrDefault("UserId"), url, carrierModel.CARRIER_CODE);
                default:
                    throw new BusinessException(string.Format(C.R("快递接口[{0}]不支持物流轨迹查询"), carrierInterface.PLATFORM_INTERFACE_ID));
            }
        }

        public CarrierInterfaceResponse GetWayBill()
        {
            try
            {
                CarrierInterfaceResponse response = null;
                // Validation and loading come first, because the proxy lookup needs the carrier
                // interface chosen by the multi-platform step.
                BuildDataAndCheck();
                response = GetWayBillNew();
                if (response != null)
                {
                    LogEx.LogInfo($"订单[{_request?.SHIPPING_ORDER_ID}]获取电子面单结果{JsonConvert.SerializeObject(response)}");
                    // A proxy result is recorded without a parent waybill and with the kuaidi100
                    // flag off, so a comma-separated waybill is cut to its first part.
                    if (_isProcessWaybillInfo || IsRecoredWaybillNo)
                    {
                        LogEx.LogInfo($"订单[{_request?.SHIPPING_ORDER_ID}]箱号[{_request?.CARTON_NO}]记录打印记录开始");
                        ProcessWayBillInfo(response);
                        LogEx.LogInfo($"订单[{_request?.SHIPPING_ORDER_ID}]箱号[{_request?.CARTON_NO}]记录打印记录结束");
                    }
                    return response;
                }
                // When no warehouse model was supplied or found, the current warehouse
                // configuration is used.
                _whModel = _whModel == null ? CommonMethod.GetCurrentWhConfig(_unity) : _whModel;
                Result<string> result = new Result<string>();
                string wayBillno = null;
                WaybillPrintType waybillPrintType = WaybillPrintType.NONE;  //电子面单打印方式
                // The match is computed once here and reused by every branch; a match supplied by
                // the request is kept as given.
                if (matchMultiPlatform == null)
                {
                    matchMultiPlatform = GetInterfaceIdByMulitPlat();
                }
                string port = "";              //发送端口
                string printTemplate = "";     //发送打印信息
                // With no print point the printer name is empty rather than null.
                string printName = !string.IsNullOrWhiteSpace(printPointDetailEditDTO?.PRINTER_NAME) ? printPointDetailEditDTO?.PRINTER_NAME : "";
                // A null interface or an unlisted platform id falls to the default branch. Every
                // branch resolves a client, passes it the loaded state and the current UDF
                // settings, calls GetWayBill, and reads the UDF settings back into _udfSettingDto.
                switch (_carrierInterface?.PLATFORM_INTERFACE_ID)//判断当前承运商的接口类型
                {
                    case "deppon":
                        CarrierApi_DEPPON depponApi = _unity.Resolve<CarrierApi_DEPPON>();
                        depponApi.SetParam(_carrier, _order, _packingDetail, _packingDetailList,
                            _owner, _carrierInterface, _udfSettingDto, _cartonWeight, _isWave, _reportValueInfo, _whModel,
                            _isInterfaceInvoke, _productAttrs, _multiPackageInfo);
                        result = depponApi.GetWayBill();
                        _udfSettingDto = depponApi.GetUdfSettingDto();
                        break;
                    case "danniao":
                        CarrierApi_DANNIAO danniaoApi = _unity.Resolve<CarrierApi_DANNIAO>();
                        danniaoApi.SetParam(_carrier, _order, _packingDetail, _packingDetailList,
                            _owner, _carrierInterface, _udfSettingDto, _cartonWeight, _isWave, _reportValueInfo, _whModel);
                        result = danniaoApi.GetWayBill();
                        _udfSettingDto = danniaoApi.GetUdfSettingDto();
                        break;
                    case "sfexpress":
                        CarrierApi_SFEXPRESS sfexpressApi = _unity.Resolve<CarrierApi_SFEXPRESS>();
                        sfexpressApi.SetParam(_carrier, _order, _packingDetail, _packingDetailList,
                            _owner, _carrierInterface, _udfSettingDto, _cartonWeight, _isWave, _reportValueInfo, _whModel);
                        result = sfexpressApi.GetWayBill();
                        _udfSettingDto = sfexpressApi.GetUdfSettingDto();
                        break;
                    case "ZTO":
                        CarrierApi_ZTO ztoApi = _unity.Resolve<CarrierApi_ZTO>();
                        ztoApi.SetParam(_carrier, _order, _packingDetail, _packingDetailList,
                            _owner, _carrierInterface, _udfSettingDto, _cartonWeight, _isWave, _reportValueInfo, _whModel);
                        result = ztoApi.GetWayBill();
                        _udfSettingDto = ztoApi.GetUdfSettingDto();
                        break;
                    case "CAINIAO":
                        CarrierApi_CaiNiao caiNiaoApi = _unity.Resolve<CarrierApi_CaiNiao>();
                        if (matchMultiPlatform == null)
                        {
                            matchMultiPlatform = GetInterfaceIdByMulitPlat();
                        }
                        caiNiaoApi.SetParam(matchMultiPlatform, _multiplatformname, _customizeUrl, _carrier, _order, _processDataCount, _packingDetail,
                           _packingDetailList, _owner, _carrierInterface, _udfSettingDto, _cartonWeight, _pickTaskModel, _somaker,
                           _isWave, _reportValueInfo, _whModel);
                        // Only this branch and "PinDuoDuo" fill wayBillno; it is later passed to
                        // ProcessWayBillInfo as the parent waybill. Every other branch leaves it
                        // null.
                        result = caiNiaoApi.GetWayBill(out wayBillno);
                        _udfSettingDto = caiNiaoApi.GetUdfSettingDto();
                        _customrea = caiNiaoApi.GetCustomArea();
                        // With a print point, plugin printing is prepared: a fixed port plus a
                        // template the client builds from the printer name, the platform printing
                        // URL, the waybill data and the message.
                        if (printPointDetailEditDTO != null)
                        {
                            port = "13528";
                            waybillPrintType = WaybillPrintType.PLUGIN;
                            printTemplate = caiNiaoApi.BuilderRequestPrintStr(printPointDetailEditDTO.PRINTER_NAME, matchMultiPlatform?.PRINTING_URL,
                                result.data, result.msg);
                        }

                        // The "CAINIAO" branch always ends with plugin printing, with an empty
                        // port and template when no print point is set.
                        waybillPrintType = WaybillPrintType.PLUGIN;
                        break;
                    case "PinDuoDuo":
                        CarrierApi_PinDuoDuo pinDuoDuoApi = _unity.Resolve<CarrierApi_PinDuoDuo>();
                        pinDuoDuoApi.SetParam(_standardPrintingUrl, _customizeUrl, _interfaceModel,
                            _multiplatformname, _processDataCount, _pickTaskModel, _somaker, _carrier, _order, _packingDetail, _packingDetailList,
                            _owner, _carrierInterface, _udfSettingDto, _cartonWeight, _isWave, matchMultiPlatform, _reportValueInfo, _whModel);
                        result = pinDuoDuoApi.GetWayBill(out wayBillno);
                        _udfSettingDto = pinDuoDuoApi.GetUdfSettingDto();
                        _customrea = pinDuoDuoApi.GetCustomArea();
                        // Without a print point the "PinDuoDuo" branch keeps the NONE print type.
                        if (printPointDetailEditDTO != null)
                        {
                            port = "18653";
                            waybillPrintType = WaybillPrintType.PLUGIN;
                            printTemplate = pinDuoDuoApi.BuilderRequestPrintStr(printPointDetailEditDTO.PRINTER_NAME, matchMultiPlatform?.PRINTING_URL,
                                result.data, result.msg);
                        }
                        break;
                    case "SFQF":
                        CarrierApi_SFQF sfqfApi = _unity.Resolve<CarrierApi_SFQF>();
                        sfqfApi.SetParam(_interfaceModel, _multiplatformname, _processDataCount, _carrier, _order, _packingDetail, _packingDetailList,
                            _owner, _carrierInterface, _udfSettingDto, _cartonWeight, _isWave, _reportValueInfo, _whModel);
                        // The client decides between issuing a new waybill and assigning a
                        // sub-order number; both results flow through the same handling below.
                        if (sfqfApi.GetIsWayBill())
                        {
                            result = sfqfApi.GetWayBill();
                        }
                        else
                        {
                            result = sfqfApi.SetSubOrderNo();
                        }
                        _udfSettingDto = sfqfApi.GetUdfSettingDto();
                        break;
                    case "JD":
                        // A "JD" interface always stops here with a configuration error.
                        throw new BusinessException("JD快递接口配置有误,请检查！");
                    case "kuaidi100":
                        CarrierApi_KuaiDi100 kuaidi100 = _unity.Resolve<CarrierApi_KuaiDi100>();
                        // caseCount and IsParentchildMonogram reach only the "kuaidi100",
                        // "vipshop" and "xf" clients.
                        kuaidi100.SetParam(_carrier, _order, _packingDetail, _packingDetailList, _owner, _carrierInterface, _udfSettingDto,
                            _cartonWeight, _isWave, caseCount, _reportValueInfo, _whModel, IsParentchildMonogram);
                        kuaidi100.SetMultiPlatform(matchMultiPlatform);
                        result = kuaidi100.GetWayBill();
                        _udfSettingDto = kuaidi100.GetUdfSettingDto();
                        waybillPrintType = WaybillPrintType.SOFT;
                        break;
                    case "vipshop":
                        CarrierApi_VipShop vipshop = _unity.Resolve<CarrierApi_VipShop>();
                        vipshop.SetParam(_carrier, _order, _packingDetail, _packingDetailList, _owner,
                            _carrierInterface, _udfSettingDto, _cartonWeight, _isWave, caseCount, _reportValueInfo, _whModel, IsParentchildMonogram);
                        vipshop.SetMultiPlatform(matchMultiPlatform);
                        // This client sets the print type itself through the ref argument; the
                        // other branches set it here or leave NONE.
                        result = vipshop.GetWayBill(ref waybillPrintType);
                        _udfSettingDto = vipshop.GetUdfSettingDto();
                        break;
                    case "xf":
                        CarrierApi_XF xf = _unity.Resolve<CarrierApi_XF>();
                        xf.SetParam(_carrier, _order, _packingDetail, _packingDetailList, _owner, _carrierInterface,
                            _udfSettingDto, _cartonWeight, _isWave, caseCount, _reportValueInfo, _whModel, IsParentchildMonogram, _multiPackageInfo);
                        xf.SetMultiPlatform(matchMultiPlatform);
                        result = xf.GetWayBill();
                        _udfSettingDto = xf.GetUdfSettingDto();
                        break;
                    default:
                        CarrierApi_KuaiDiNiao kuaidiniao = _unity.Resolve<CarrierApi_KuaiDiNiao>();
                        kuaidiniao.SetParam(_carrier, _order, _packingDetail, _packingDetailList, _owner, _carrierInterface,
                            _udfSettingDto, _cartonWeight, _isWave, _reportValueInfo, _whModel);
                        kuaidiniao.SetMultiPlatform(matchMultiPlatform);
                        result = kuaidiniao.GetWayBill();
                        _udfSettingDto = kuaidiniao.GetUdfSettingDto();
                        waybillPrintType = WaybillPrintType.SOFT;
                        break;
                }
                // A failed result becomes a BusinessException carrying the client's message, or an
                // empty message when there is none.
                if (result.flag)
                {
                    // True only for "kuaidi100". It keeps the full comma-separated waybill when
                    // recording and always has a value.
                    bool? deletNCwaybillno = "kuaidi100".Equals(_carrierInterface?.PLATFORM_INTERFACE_ID);
                    response = new CarrierInterfaceResponse
                    {
                        WayBill = result.data,
                        PrintInfo = result.msg,
                        UdfSetingDto = _udfSettingDto,
                        WayBillResult = result,
                        CarrierInterfaceId = _carrierInterface?.PLATFORM_INTERFACE_ID,
                        CustomArea = _customrea,
                        TheMultiPlatform = matchMultiPlatform,
                        Print = new PrintInfo
                        {
                            //打印方式
                            WaybillPrintType = waybillPrintType,
                            //发送端口
                            Port = port,
                            //发送打印信息到端口
                            PrintTemplate = printTemplate,
                            //打印快递单名称
                            PrintName = printName,
                        }
                    };
                    if (_isProcessWaybillInfo || IsRecoredWaybillNo)
                    {
                        LogEx.LogInfo($"订单[{_request?.SHIPPING_ORDER_ID}]箱号[{_request?.CARTON_NO}]记录打印记录开始");
                        ProcessWayBillInfo(response, wayBillno, deletNCwaybillno.Value);
                        LogEx.LogInfo($"订单[{_request?.SHIPPING_ORDER_ID}]箱号[{_request?.CARTON_NO}]记录打印记录结束");
                    }
                }
                else
                {
                    throw new BusinessException(result.msg ?? "");
                }
                LogEx.LogInfo($"订单[{_request?.SHIPPING_ORDER_ID}]获取电子面单结果,结果[{JsonConvert.SerializeObject(response)}]");
                return response;
            }
            catch (Exception ex)
            {
                // The request, or an empty DTO when none was set, is logged with the serialized
                // exception. The bare throw then rethrows with the original stack.
                _request = _request == null ? new ThreeCarrierInterfaceDTO() : _request;
                LogEx.LogInfo($"订单[{_request?.SHIPPING_ORDER_ID}]获取电子面单异常,参数[{JsonConvert.SerializeObject(_request)}]错误[{JsonConvert.SerializeObject(ex)}]");
                throw;
            }
        }

        /// <summary>
        /// 是否开启记录【是/否】承运运单号
        /// </summary>
        /// <returns></returns>
        private bool IsReviewPlatformRecoredWaybillNo()
        {
            // Only the exact value "Y" turns recording on; any other value, including a missing
            // setting, returns false.
            var isRecoredWaybillNo = CommonMethod.GetSubConfig(this._unity, "IsReviewPlatformRecoredWaybill");
            return "Y" == isRecoredWaybillNo;
        }

        public void ProcessWayBillInfo(CarrierInterfaceResponse response, string parentwaybill = null, bool isKuaidi100 = false)
        {
            // The waybill is cut to the part before its first comma unless the kuaidi100 flag is
            // on. For example, "A100,P7" is recorded as "A100".
            string wayBill = response.WayBill;
            if (wayBill.Contains(",") && !isKuaidi100)
            {
                wayBill = wayBill.Split(',')[0];
            }

            // The carrier, carton, order and packing ids come from the instance fields, so they
            // reflect the last SetParam and any wave fallback of the order id.
            _reviewService.RecordExpressReturnData(response, _carrierId, wayBill, this._cartonNo, this._orderId, this._packingId, parentwaybill, isKuaidi100);
        }

        private void SetCarrierInterface()
        {
            // The carrier's own interface is loaded only when the multi-platform step did not
            // already choose one. That is why this step runs after CheckMulitPlat.
            if (_carrierInterface == null)
            {
                _carrierInterface = _crud.GetByID<carrier_interface>(_carrier.CARRIER_INTERFACE_ID).Map<carrier_interface, CarrierInterfaceEditDTO>();
            }
        }

        /// <summary>
        /// For cross-platform carriers, this picks the first active platform row for the order's
        /// source in EXECUTION_ORDER that passes its filter rules. It then points _carrier at that
        /// row's express interface and loads the interface, its interface_setting and the report
        /// values. When no row matches, the carrier keeps its own interface.
        /// </summary>
        private void CheckMulitPlat()
        {
            //判断是否多平台
            if (_carrier.IS_CROSS_PLATFORM == "Y")//走多平台逻辑
            {
                // Having no active platform row at all is an error, while rows existing only for
                // other order sources simply leave nothing to match.
                List<multi_platform> multiPlatforms = _crud.GetByQuery<multi_platform>(n => n.CARRIER_ID == _carrier.CARRIER_ID && n.IS_ACTIVE == "Y", true);
                //先判断配置是否存在，若不存在，不再获取电子面单，而是省市
                if (multiPlatforms.Count == 0)
                {
                    throw new BusinessException("快递多平台设置有误".R());
                }
                List<multi_platform> mupweihuia = multiPlatforms.Where(x => x.ORDER_SOURCE == _order.SHIPPING_ORDER_SOURCE_SC).OrderBy(z => z.EXECUTION_ORDER).ToList();
                // The order is evaluated through its view row, which the rule strings are written
                // against.
                var model = _crud.GetByQuery<v_shipping_list>(n => n.SHIPPING_ORDER_ID == _orderId, true).FirstOrDefault();
                var lineIds = mupweihuia.Select(n => n.LINE_ID).ToList();
                List<carrier_express_carrier_filter> carrierExpressCarrierFilters = _crud.GetByQuery<carrier_express_carrier_filter>(
                        n => n.CARRIER_ID == _carrierId && lineIds.Contains(n.LINE_ID)
                        , true);

                foreach (multi_platform item in mupweihuia)
                {
                    //该承运商为多平台。获取多平台
                    _multiplatformname = true;
                    IEnumerable<carrier_express_carrier_filter> carrierEpre =
                        carrierExpressCarrierFilters.Where(n =>
                            n.CARRIER_ID == _carrierId && item.LINE_ID.Equals(n.LINE_ID));
                    // A line's filter rows become one where-clause, with NOTIN written as NI.
                    // LINE_ID must be numeric for the sort id, and this conversion runs outside
                    // the try below.
                    string whereStr = QtRuleSet.BuildSqlWhereByRule(carrierEpre.Select(s => new RuleSetValue { SortId = Convert.ToInt32(s.LINE_ID), FiledValue = s.FILTER_FIELD, Group = s.GROUP, Logic = s.LOGIC, Op = ("NOTIN".Equals(s.OPERATOR) ? "NI" : s.OPERATOR), Val = s.FILTER_VALUE }).ToList(), null, null).ToString();
                    try
                    {
                        _reportValueInfo = _reportValueInfo ?? new UDFSettingDTO();
                        // The count covers the filters of all listed lines. When none of them has
                        // a filter, the first platform in execution order is taken
                        // unconditionally.
                        if (carrierExpressCarrierFilters.Count == 0)
                        {
                            _carrier.CARRIER_INTERFACE_ID = item.EXPRESS_INTERFACE;
                            _carrierInterface = _crud.GetByID<carrier_interface>(item.EXPRESS_INTERFACE).Map<carrier_interface, CarrierInterfaceEditDTO>();
                            _interfaceModel = _crud.GetByID<interface_setting>(_carrierInterface?.PLATFORM_INTERFACE_ID);
                            _reportValueInfo.UDF4 = _carrier.CARRIER_ID;
                            _reportValueInfo.UDF5 = item.PRINTING_URL;
                            _reportValueInfo.UDF6 = item.CUSTOMIZE_URL;
                            // A SUB_ORDER already present in the report values is kept; otherwise
                            // it receives the custom-area JSON.
                            _reportValueInfo.SUB_ORDER = _reportValueInfo.SUB_ORDER ?? SetCustomArea(item);
                            //修改
                            _standardPrintingUrl = item.PRINTING_URL;
                            _customizeUrl = item.CUSTOMIZE_URL;
                            break;
                        }
                        // The clause is evaluated by dynamic LINQ on a one-element list that holds
                        // the order row, so Any is true exactly when this order meets the rules.
                        if (new List<v_shipping_list> { model }.Where("(" + whereStr + ")").Any())
                        {
                            _carrier.CARRIER_INTERFACE_ID = item.EXPRESS_INTERFACE;
                            _carrierInterface = _crud.GetByID<carrier_interface>(item.EXPRESS_INTERFACE).Map<carrier_interface, CarrierInterfaceEditDTO>();
                            _interfaceModel = _crud.GetByID<interface_setting>(_carrierInterface?.PLATFORM_INTERFACE_ID);
                            _reportValueInfo.UDF4 = _carrier.CARRIER_ID;
                            _reportValueInfo.UDF5 = item.PRINTING_URL;
                            _reportValueInfo.UDF6 = item.CUSTOMIZE_URL;
                            _reportValueInfo.SUB_ORDER = _reportValueInfo.SUB_ORDER ?? SetCustomArea(item);
                            //修改
                            _standardPrintingUrl = item.PRINTING_URL;
                            _customizeUrl = item.CUSTOMIZE_URL;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A clause that fails to parse or evaluate is logged, and the loop moves
                        // on to the next platform.
                        LogEx.LogInfo(string.Format("快递多平台OrderFilter约束设置[{0},{1}有误:{2},{3}", item.CARRIER_ID, item.LINE_ID, _orderId, ex.Message));
                    }
                }
            }
        }

        private string SetCustomArea(multi_platform multiPlatform)
        {
            // Every source is read null-safely, so missing wave data yields null fields rather
            // than an error.
            return JsonConvert.SerializeObject(new CustomArea
            {
                skuname = _pickTaskModel?.SKU_NAME,
                skunum = _pickTaskModel?.PICKED_QTY,
                skuremark = _somaker?.SO_REMARK,
                skuxn = _somaker?.SO_UDF24,
                TemplateURL = multiPlatform?.CUSTOMIZE_URL
            });
        }

        /// <summary>
        /// 如果是多平台 获取匹配到的多平台
        /// </summary>
        private MultiPlatformEditDTO GetInterfaceIdByMulitPlat()
        {
            //判断是否多平台
            if (_carrier.IS_CROSS_PLATFORM == "Y")//走多平台逻辑
            {
                // The selection repeats CheckMulitPlat with the same query, order and rules but
                // changes no state. On the same data it returns the row that CheckMulitPlat
                // picked, mapped to a DTO.
                List<multi_platform> multiPlatforms = _crud.GetByQuery<multi_platform>(n => n.CARRIER_ID == _carrier.CARRIER_ID && n.IS_ACTIVE == "Y", true);
                //先判断配置是否存在，若不存在，不再获取电子面单，而是省市
                if (multiPlatforms.Count == 0)
                {
                    throw new BusinessException("快递多平台设置有误".R());
                }
                List<multi_platform> mupweihuia = multiPlatforms.Where(x => x.ORDER_SOURCE == _order.SHIPPING_ORDER_SOURCE_SC).OrderBy(z => z.EXECUTION_ORDER).ToList();
                var model = _crud.GetByQuery<v_shipping_list>(n => n.SHIPPING_ORDER_ID == _orderId, true).FirstOrDefault();

                var lineIds = mupweihuia.Select(n => n.LINE_ID).ToList();
                List<carrier_express_carrier_filter> carrierExpressCarrierFilters = _crud.GetByQuery<carrier_express_carrier_filter>(
                        n => n.CARRIER_ID == _carrierId && lineIds.Contains(n.LINE_ID)
                        , true);
                multi_platform matchMultiPlatform = null;
                foreach (multi_platform item in mupweihuia)
                {
                    IEnumerable<carrier_express_carrier_filter> carrierEpre =
                        carrierExpressCarrierFilters.Where(n =>
                            n.CARRIER_ID == _carrierId && item.LINE_ID.Equals(n.LINE_ID));
                    // With no filters for any listed line, the first platform by execution order
                    // wins.
                    if (carrierExpressCarrierFilters.Count == 0)
                    {
                        matchMultiPlatform = item;
                        break;
                    }
                    else
                    {
                        string whereStr = QtRuleSet.BuildSqlWhereByRule(carrierEpre.Select(s => new RuleSetValue { SortId = Convert.ToInt32(s.LINE_ID), FiledValue = s.FILTER_FIELD, Group = s.GROUP, Logic = s.LOGIC, Op = ("NOTIN".Equals(s.OPERATOR) ? "NI" : s.OPERATOR), Val = s.FILTER_VALUE }).ToList(), null, null).ToString();
                        try
                        {
                            if (new List<v_shipping_list> { model }.Where("(" + whereStr + ")").Any())
                            {
                                matchMultiPlatform = item;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogInfo(string.Format("快递多平台OrderFilter约束设置[{0},{1}有误:{2},{3}", item.CARRIER_ID, item.LINE_ID, _orderId, ex.Message));
                        }
                    }
                }
                // The result is null when the carrier is not cross-platform or when no platform
                // matched.
                if (matchMultiPlatform != null)
                {
                    return matchMultiPlatform.Map<multi_platform, MultiPlatformEditDTO>();
                }
            }
            return null;
        }

        private void BuildDataAndCheck()
        {
            // The order of these steps matters: carrier before everything that reads it, packing
            // detail before the second SetOrder so a wave's fallback order id is loaded, and the
            // order before the owner.
            SetCarrier();
            CheckCarrier();
            SetPackingDetail();
            SetOrder();
            CheckOrder();
            SetOwner();
            CheckOwner();
            SetPackingDetailList();
            SetShippingDetailList();
            CheckPackingDetailList();
            // Multi-platform routing runs before SetCarrierInterface so that a matched platform's
            // interface is the one kept.
            CheckMulitPlat();
            SetCarrierInterface();
            SetPrint();
        }

        /// <summary>
        /// 按货品按箱负重流程返回电子面单的打印模板
        /// </summary>
        private void SetPrint()
        {
            // The print point is matched by carrier, print point id, type WAYBILL and active flag.
            if (!string.IsNullOrEmpty(printId))
            {
                print_point_detail printDetail = _crud.Get<print_point_detail>(ppd => ppd.CARRIER_ID == _carrier.CARRIER_ID
                && ppd.PRINT_POINT_ID == printId && ppd.PRINT_TYPE_SC == "WAYBILL" && ppd.IS_ACTIVE == "Y", false);
                printPointDetailEditDTO = printDetail.Map<print_point_detail, PrintPointDetailEditDTO>();
            }
        }

        /// <summary>
        /// Both values are passed unchanged to the "kuaidi100", "vipshop" and "xf" clients.
        /// </summary>
        private int caseCount;
        private bool IsParentchildMonogram;

        /// <summary>
        /// WayBill is used, falling back to the result data when WayBill is empty. Both fields are
        /// filled only when the string holds a comma. For example, "W1,P2" gives WayBillNo "W1" and
        /// PrintId "P2", while "W1" gives an empty DTO and parts after a second comma are ignored.
        /// </summary>
        public WayBillResponseDTO ToWayBillResponse(CarrierInterfaceResponse response)
        {

            WayBillResponseDTO dto = new WayBillResponseDTO();
            string Wb = response.WayBill;
            if (string.IsNullOrEmpty(Wb))
            {
                Wb = response.WayBillResult?.data;
            }
            if (!string.IsNullOrEmpty(Wb) && Wb.Contains(","))
            {
                string[] strs = Wb.Split(',');
                dto.WayBillNo = strs[0];
                dto.PrintId = strs[1];
            }
            return dto;
        }
        /// <summary>
        /// Set from the request DTO; it reaches the "deppon" and "xf" clients.
        /// </summary>
        private MultiPackageInfo _multiPackageInfo;

        private bool _IsMultiPackage;


        private string _ProductAttrsJson;

        /// <summary>
        /// These three are copied from the request by the DTO overload and are not cleared by
        /// Reset.
        /// </summary>
        private bool _IsUpdateWayBillInfo;

        private string _WayBillNo;
        private string _CpCode;
        /// <summary>
        /// 打印机模板 
        /// </summary>
        private string printId;
        /// <summary>
        /// Filled by SetPrint and read by GetWayBill for the printer name and the plugin templates.
        /// </summary>
        private PrintPointDetailEditDTO printPointDetailEditDTO;
        /// <summary>
        /// Either supplied by the request or computed by GetInterfaceIdByMulitPlat, and cleared by
        /// Reset.
        /// </summary>
        private MultiPlatformEditDTO matchMultiPlatform;

        #region Common

        /// <summary>
        /// Returns the raw entity by id, without mapping it to a DTO.
        /// </summary>
        private carrier_interface GetCarrierInterface(string carrierInterfaceId)
        {
            return _crud.GetByID<carrier_interface>(carrierInterfaceId);
        }

        #endregion  Common
        private bool? _isRecoredWaybillNo;
        private bool isNotByBussinessNo;
        /// <summary>
        /// Two platform ids held in a static array shared by all instances.
        /// </summary>
        private static string[] _INTERFACE_NAME_List = new string[] { "PinDuoDuo", "CAINIAO" };
    }
}
