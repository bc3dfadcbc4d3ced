/*
 * Holds the state of one shipping container being worked on, plus the per-SKU working sets used
 * when goods are reviewed or moved into it. A caller first points the service at a container with
 * SetShippingContainer, passing an entity or an id. It may also hand in cached owner, partner,
 * shipping order and SKU-pack data through the Set methods. Members such as Details, CustomerId,
 * WaveIds and GetMaxLineId then work from that container. The current SKU keys three dictionaries
 * (review lines, picked lines still free to bind, and pick lines already used), so each SKU's sets
 * are built once and then reused. Pick lines can be found by LPN, by target LPN or by the pick's
 * shipping orders; the LPN searches record the shipping order ids they meet for later lookups.
 */
using Autofac;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Table;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ErrorResources;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.Basic;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Rules;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Rules.Cache;
using SCM.WMS7.DTO.Enum.Process;
using Newtonsoft.Json;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingContainerService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IShippingContainerService
    {
        Quantum.Framework.IWmsWorkContext _unity;
        WMSUnitOfWork _unitofWork;
        UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        WMSCrudRepository _repo;
        string _shippingContainerId;
        string _customerId;
        shipping_container _order;
        DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// The SKU now being handled; ReviewDetails, PickDetails and UsedPickDetails each key their
        /// cached lists by it, and with no SKU set they hand back a fresh empty list.
        /// </summary>
        string _currentSku;
        List<string> _pickShippingOrderIds;
        List<v_shipping_list> _pickShippingOrders;
        Dictionary<string, List<shipping_order_detail>> _pickShippingOrderDetailDic;
        decimal? _maxLineId;
        /// <summary>
        /// Per-SKU lists, each created on first read for a SKU and kept for the life of this
        /// instance, so later reads return the same list object.
        /// </summary>
        Dictionary<string, List<shipping_container_detail>> _reviewDetailDic;
        Dictionary<string, List<shipping_pick_detail>> _pickDetailDic;
        Dictionary<string, List<shipping_pick_detail>> _usedPickDetailDic;
        List<shipping_order> _pickUsedShippingOrders;
        List<ShippingWaveStockupDTO> _stockups;
        List<sys_code_detail> _allProcess;
        /// <summary>
        /// Status sets for pick lines: GetPickDetails(lpn, tolpn) uses _pickDetailStatus when it is
        /// set and falls back to _pickStatus otherwise.
        /// </summary>
        int[] _pickStatus;
        int[] _pickDetailStatus;
        bool _onlyAttachContainer;
        bool _isVirtual;
        int _reviewStatus;
        bool _autoCompleted;
        bool _pickDistributed;
        bool _isShippedNoLoad;
        public System.Action<shipping_container_detail, shipping_pick_detail> GenerateCustomeizeContainerDetailFunc { get; set; }
        public Action<shipping_container_detail, string> CustomizedDimension { get; set; }        
        public bool IsCheckStatus {
            get { return _isCheckStatus; }
            set { _isCheckStatus = value; }
        }

        /// <summary>
        /// Writes the same field as the IsCheckStatus setter, so either way of setting the flag has
        /// the same effect.
        /// </summary>
        public void InitCheckStatus(bool isCheckStatus)
        {
            _isCheckStatus = isCheckStatus;
        }
        public bool IsAutoRemoveWhenEmptyDetail { get; set; }

        CacheOwnerInfo cacheOwnerInfo;
        List<ShippingOrderRelatedData> relatedDatas;

        static readonly List<decimal> notIncludeProcess;
        static readonly Dictionary<string, string> pickCartonType;

        Dictionary<string, decimal> pickDetailsDic;
        bool detailIsReview;
        List<int> operationStatus;
        string _convergeTaskId;
        SysCodeSetting _shippingContainerStatus;
        List<int> canReviewStatus;
        SysCodeSetting _shippingContainerBindType;
        List<string> _noCanLoadBindType;
        bool _isCommit;
        bool _isCreateOrder;
        CacheParterData _cacheParterData;
        List<shipping_order> _shippingOrderList;
        List<shipping_order_detail> _shippingOrderDetailList;
        bool _isAllContainerDetails;
        List<shipping_container_detail> _addedContainerDetails;

        /// <summary>
        /// Resolves the unit of work, its wrapper and the repository once from the work context;
        /// every later query and save in this class goes through them. The two SysCodeSetting
        /// objects read the container binding-type and container-status code tables, and whModel
        /// holds the current warehouse's configuration.
        /// </summary>
        public ShippingContainerService(Quantum.Framework.IWmsWorkContext unity)
        {
            _unity = unity;
            // Commits on its own until a caller turns it off (DisabledAutoCommit).
            _isCommit = true;
            _unitofWork = unity.Resolve<WMSUnitOfWork>();
            _unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _repo = unity.Resolve<WMSCrudRepository>();
            _shippingContainerBindType = new SysCodeSetting(SysCodeSetting.CONTAINER_BINDING_TYPE, unity);
            _shippingContainerStatus = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS, unity);
            whModel = CommonMethod.GetWh(unity);
        }

        /// <summary>
        /// True only for the full Pick status; a container in PartPick, or with no container set,
        /// gives false.
        /// </summary>
        public bool IsPicked
        {
            get
            {
                return this.Order != null && this.Order.STATUS == ShippingContainerStatus.Pick;
            }
        }

        public DTO.Query.LoadOrderQueryDTO RelatedLoadOrder { get; set; }

        public void SetIsAllContainerDetails(bool isAllContainerDetails)
        {
            _isAllContainerDetails = isAllContainerDetails;
        }

        /// <summary>
        /// Replaces all three cached values at once, so a call with no arguments clears the owner
        /// info, the related order data and the SKU-pack service set by an earlier call.
        /// </summary>
        public void SetCacheData(CacheOwnerInfo cacheOwnerInfo = null, List<ShippingOrderRelatedData> relatedDatas = null,ISkuPackService skuPackService = null)
        {
            this.cacheOwnerInfo = cacheOwnerInfo;
            this.relatedDatas = relatedDatas;
            _skuPackService = skuPackService;
        }

        public void SetCacheParterData(CacheParterData cacheParterData)
        {
            _cacheParterData = cacheParterData;
        }

        public void SetShippingOrderList(List<shipping_order> shippingOrderList)
        {
            _shippingOrderList = shippingOrderList;
        }
        public void SetShippingOrderDetailList(List<shipping_order_detail> shippingOrderDetailList)
        {
            _shippingOrderDetailList = shippingOrderDetailList;
        }

        public void SetShippingContainer(shipping_container containerModel)
        {
            _order = containerModel;
        }

        /// <summary>
        /// Loads the container by id; when no row matches, _order becomes null and IsExist turns
        /// false.
        /// </summary>
        public void SetShippingContainer(string shippingContainerId)
        {
            var model = _repo.Get<shipping_container>(p => p.SHIPPING_CONTAINER_ID == shippingContainerId, false);
            SetShippingContainer(model);
        }
        /// <summary>
        /// Only stores the id; it does not load the container, so Order and IsExist stay as they
        /// were.
        /// </summary>
        public void SetShippingContainerId(string shippingContainerId)
        {
            _shippingContainerId = shippingContainerId;
        }

        public void SetUdf4(string udf4)
        {
            _udf4 = udf4;
        }

        List<string> _shippingOrderIdRange;

        Dictionary<shipping_container_detail, decimal> _otherDetailTempDic;
        Dictionary<string, decimal> _tempOtherPickContainer;

        /// <summary>
        /// Builds the shared lookup tables once per process. notIncludeProcess holds the three
        /// partial statuses (PartPick, PartReview, PartLoad) as decimals, so they can be compared
        /// with decimal status columns. pickCartonType maps each create mode to a carton type: only
        /// RFReview gives "REVIEW", and RFPick, Manual and EDI all give "PICK".
        /// </summary>
        static ShippingContainerService()
        {
            notIncludeProcess = new List<decimal>()
            {
                (decimal)ShippingContainerStatus.PartPick,
                (decimal)ShippingContainerStatus.PartReview,
                (decimal)ShippingContainerStatus.PartLoad
            };
            pickCartonType = new Dictionary<string, string>()
            {
                {ShippingContainerCreateMode.RFPick,"PICK"},
                {ShippingContainerCreateMode.RFReview,"REVIEW"},
                {ShippingContainerCreateMode.Manual,"PICK"},
                {ShippingContainerCreateMode.EDI,"PICK"}
            };
        }

        bool isConstrainted;
        bool _isMergeDetail;


        Dictionary<shipping_container_detail, decimal> orgDetailMap;
        string _bindingType;

        ShippingOrderOptions options;

        string _capsCaseNo;
        string _containerFlag;
        bool _isMove;
        bool _isAutoCreate;
        List<string> _newDetailOrderIds;
        List<string> _newCustomerNames;
        List<string> _newCustomerIds;
        bool? _hasDetail;
        ShippingContainerEditDTO _containerInfo;
        string _serialNo;
        bool _isCheckCustomerSameByCustomerId;

        private List<grid_port> _gridPortList;
        SCM.RoleManage.DTO.WHConfigQueryDTO whModel;

        SCM.WMS7.DTO.Api.UDFSettingDTO _shippingContainerUdf = null;

        string _pickMode;

        /// <summary>
        /// Grid ports of type "30", read on first use and kept for the life of this instance, so
        /// ports added afterwards are not seen.
        /// </summary>
        private List<grid_port> GridPortList
        {
            get
            {
                if (_gridPortList == null)
                {
                    _gridPortList = _repo.GetByQuery<grid_port>(n => n.GRID_PORT_TYPE == "30", true);
                }
                return _gridPortList;
            }
        }

        public static bool IsBind(v_shipping_pick_list_scd pick)
        {
            return IsBindFlag(pick.IS_BIND_CONTAINER);
        }
        public static bool IsBind(shipping_pick_detail pick)
        {
            return IsBindFlag(pick.IS_BIND_CONTAINER);
        }
        public static bool IsBind(ShippingPickDetailWithLotQueryDTO pick)
        {
            return IsBindFlag(pick.IS_BIND_CONTAINER);
        }
        /// <summary>
        /// The literal comes first, so a null flag gives false rather than an error; the match is
        /// exact, so "y", "N" or an empty flag are all unbound.
        /// </summary>
        static private bool IsBindFlag(string flag)
        {
            return "Y" == flag;
        }

        /// <summary>
        /// Read from the login session on first use and kept, so a later change of session user
        /// does not reach this instance.
        /// </summary>
        public DTO_LOGIN_USER_INFO User
        {
            get
            {
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        public bool IsExist
        {
            get
            {
                return _order != null;
            }
        }

        public shipping_container Order
        {
            get
            {
                return _order;
            }
        }

        string _udf4;

        public List<shipping_container_detail> AddedContainerDetails
        {
            get
            {
                return _addedContainerDetails;
            }
        }

        List<shipping_container_detail> _containerDetails;

        /// <summary>
        /// Once _containerDetails has been filled it is returned as is; otherwise the lines are
        /// queried again by container id on every read. With no container set, the
        /// Order.SHIPPING_CONTAINER_ID access throws a NullReferenceException.
        /// </summary>
        public List<shipping_container_detail> Details
        {
            get
            {
                if (_containerDetails != null)
                    return _containerDetails;
                return GetDetailsById(this.Order.SHIPPING_CONTAINER_ID);
            }
        }

        List<string> _waveIds;

        /// <summary>
        /// Loaded on first read for the container then in Order and kept; the cache is keyed by
        /// nothing, so it follows whichever container was current at that first read.
        /// </summary>
        public List<string> WaveIds
        {
            get
            {
                if (_waveIds == null)
                    _waveIds = GetWaveIds(this.Order.SHIPPING_CONTAINER_ID);
                return _waveIds;
            }
        }

        public string CustomerId
        {
            get
            {
                if (_order == null)
                    return null;
                return _order.CUSTOMER_ID;
            }
        }

        public bool IsDeleteAllDetails
        {
            get
            {
                return isDeleteAllDetails;
            }
        }

        ISkuPackService _skuPackService;

        /// <summary>
        /// Filled on first read by GetPickShippingOrderIds; the two LPN searches of GetPickDetails
        /// also set these ids through SetPickShippingOrderIds.
        /// </summary>
        private List<string> PickShippingOrderIds
        {
            get
            {
                if (_pickShippingOrderIds == null)
                {                    
                    GetPickShippingOrderIds();                    
                }
                return _pickShippingOrderIds;
            }
        }

        /// <summary>
        /// Lines are matched on PICK_ID only, with no SKU or status filter, so an empty id list
        /// yields no lines.
        /// </summary>
        public List<shipping_pick_detail> GetPickDetails(List<string> pickIds)
        {
            var pickDetails = _repo.GetByQuery<shipping_pick_detail>(n =>
           pickIds.Contains(n.PICK_ID), true);
            return pickDetails;
        }

        /// <summary>
        /// The id property is read only for its loading effect; the getter then returns whatever
        /// _pickShippingOrders holds after that call, which can still be null.
        /// </summary>
        private List<v_shipping_list> PickShippingOrders
        {
            get
            {
                if(_pickShippingOrders==null)
                {
                    var shippingOrderIds = this.PickShippingOrderIds;
                }
                return _pickShippingOrders;
            }
        }

        public void SetShippedNoLoad(bool isShippedNoLoad)
        {
            _isShippedNoLoad = isShippedNoLoad;
        }

        /// <summary>
        /// Only one of the three searches runs, chosen by the arguments. A non-empty lpn takes
        /// precedence and matches LPN_ID; otherwise a non-empty tolpn matches TO_LPN_ID; otherwise
        /// the lines of PickShippingOrderIds are used. Every search keeps the current SKU and the
        /// chosen status set, and excludes lines whose carton type is the review type while keeping
        /// lines with no carton type.
        /// </summary>
        public List<shipping_pick_detail> GetPickDetails(string lpn, string tolpn)
        {
            var cartonType = pickCartonType[ShippingContainerCreateMode.RFReview];
            var pickStatus = _pickDetailStatus == null ? _pickStatus : _pickDetailStatus;
            if (!string.IsNullOrEmpty(lpn))
            {
                var pickDetails = _repo.GetByQuery<shipping_pick_detail>(n =>
               n.SKU_ID == _currentSku &&
               n.LPN_ID == lpn &&
               pickStatus.Contains(n.ORDER_STATUS_SC) &&
               (n.CARTON_TYPE == null || n.CARTON_TYPE != cartonType), true);

                // The shipping order ids are taken from every matched line, including those
                // already fully sown, before the quantity filter. For example, a line with 10
                // picked and 10 sown drops out of the result but its order id is still recorded.
                List<string> shippingOrderIds = pickDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();               
                SetPickShippingOrderIds(shippingOrderIds);

                // Picked minus sown must stay above zero, with a missing picked quantity counted
                // as 0. So 10 picked and 4 sown is kept with 6 left, and 0 picked and 0 sown is
                // dropped.
                return pickDetails.Where(n => ((n.PICKED_QTY ?? 0) - n.SOWING_QTY) > 0).ToList();
            }
            if (!string.IsNullOrEmpty(tolpn))
            {
                var pickDetails = _repo.GetByQuery<shipping_pick_detail>(n =>
                n.SKU_ID == _currentSku &&
                n.TO_LPN_ID == tolpn &&
                pickStatus.Contains(n.ORDER_STATUS_SC) &&
                (n.CARTON_TYPE == null || n.CARTON_TYPE != cartonType), true);
                List<string> shippingOrderIds = pickDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                SetPickShippingOrderIds(shippingOrderIds);

                return pickDetails.Where(n => ((n.PICKED_QTY ?? 0) - n.SOWING_QTY) > 0).ToList();
            }
            else
            {
                // This branch filters on the remaining quantity inside the query and does not
                // change the recorded shipping order ids.
                var pickDetails = _repo.GetByQuery<shipping_pick_detail>(n =>
                this.PickShippingOrderIds.Contains(n.SHIPPING_ORDER_ID) &&
                n.SKU_ID == _currentSku &&
                pickStatus.Contains(n.ORDER_STATUS_SC) &&
                (n.CARTON_TYPE == null || n.CARTON_TYPE != cartonType) &&
                (n.PICKED_QTY.Value - n.SOWING_QTY) > 0, true);
                return pickDetails;
            }
        }

        /// <summary>
        /// Callers add to the list this returns, which is the one stored for the current SKU.
        /// Without a SKU the list is a throwaway, so anything added to it is lost.
        /// </summary>
        public List<shipping_container_detail> ReviewDetails
        {
            get
            {
                if (_reviewDetailDic == null)
                    _reviewDetailDic = new Dictionary<string, List<shipping_container_detail>>();
                if (!string.IsNullOrEmpty(_currentSku))
                {
                    if (!_reviewDetailDic.ContainsKey(_currentSku))
                    {
                        _reviewDetailDic.Add(_currentSku, new List<shipping_container_detail>());
                    }
                    return _reviewDetailDic[_currentSku];
                }
                return new List<shipping_container_detail>();
            }
        }
        /// <summary>
        /// Loaded from the database once per SKU: lines of the pick's shipping orders for that SKU,
        /// in Picked status and not yet bound to a container. Later reads reuse the cached list, so
        /// lines picked or bound afterwards are not reflected until a new instance is used.
        /// </summary>
        public List<shipping_pick_detail> PickDetails
        {
            get
            {
                if (_pickDetailDic == null)
                    _pickDetailDic = new Dictionary<string, List<shipping_pick_detail>>();
                if (!string.IsNullOrEmpty(_currentSku))
                {
                    if (!_pickDetailDic.ContainsKey(_currentSku))
                    {
                        var details = _repo.GetByQuery<shipping_pick_detail>(n =>
                            PickShippingOrderIds.Contains(n.SHIPPING_ORDER_ID) &&
                            n.SKU_ID == _currentSku &&
                            n.ORDER_STATUS_SC == OrderStatus.Picked &&
                            n.IS_BIND_CONTAINER != "Y", true);
                        _pickDetailDic.Add(_currentSku, details);
                    }
                    return _pickDetailDic[_currentSku];
                }
                return new List<shipping_pick_detail>();
            }
        }

        /// <summary>
        /// Kept like ReviewDetails: one stored list per SKU that callers fill with the pick lines
        /// they consume, and a throwaway list when no SKU is set.
        /// </summary>
        public List<shipping_pick_detail> UsedPickDetails
        {
            get
            {
                if (_usedPickDetailDic == null)
                    _usedPickDetailDic = new Dictionary<string, List<shipping_pick_detail>>();
                if (!string.IsNullOrEmpty(_currentSku))
                {
                    if (!_usedPickDetailDic.ContainsKey(_currentSku))
                    {
                        _usedPickDetailDic.Add(_currentSku, new List<shipping_pick_detail>());
                    }
                    return _usedPickDetailDic[_currentSku];
                }
                return new List<shipping_pick_detail>();
            }
        }

        public List<shipping_order> PickUsedShippingOrders
        {
            get { return _pickUsedShippingOrders; }
        }

        /// <summary>
        /// Built once, and only when used pick lines exist: one query for every order found across
        /// all used lines and every SKU key, grouped by shipping order. Because orders and SKUs are
        /// matched separately, an order can receive lines of any used SKU, not just those it was
        /// picked for. SKUs added after the first read are not included, and with no used pick
        /// lines the result stays null.
        /// </summary>
        private Dictionary<string, List<shipping_order_detail>> UsedPickShippingOrderDetailDic
        {
            get
            {
                if (_pickShippingOrderDetailDic == null && _usedPickDetailDic != null)
                {
                    var shippingOrderIds = _usedPickDetailDic.SelectMany(n => n.Value).Select(n => n.SHIPPING_ORDER_ID).Distinct().ToArray();
                    var skuIds = _usedPickDetailDic.Keys.ToArray();
                    _pickShippingOrderDetailDic = _repo.GetByQuery<shipping_order_detail>(n =>
                        shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) &&
                        skuIds.Contains(n.SKU_ID),
                        true)
                        .GroupBy(n => n.SHIPPING_ORDER_ID)
                        .ToDictionary(n => n.Key, n => n.ToList());
                    return _pickShippingOrderDetailDic;
                }
                return _pickShippingOrderDetailDic;
            }
        }

        /// <summary>
        /// The indexer throws KeyNotFoundException when the order has no matching order lines in
        /// the map, and a NullReferenceException when the map was never built.
        /// </summary>
        private List<shipping_order_detail> GetUsedPickShippingOrderDetails(string shipingOrderId)
        {
            return UsedPickShippingOrderDetailDic[shipingOrderId];
        }

        /// <summary>
        /// Same lookup as GetContainer2, with the entity mapped to the edit DTO through AutoMapper.
        /// </summary>
        public SCM.WMS7.DTO.Edit.ShippingContainerEditDTO GetContainer(string shippingContainerId)
        {
            return WmsAutoMapper.Mapper.Map<shipping_container, ShippingContainerEditDTO>(GetContainer2(shippingContainerId));
        }

        public shipping_container GetContainer2(string shippingContainerId)
        {
            return _repo.Get<shipping_container>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId, false);
        }

        private shipping_container_status _currentProcess;

        List<shipping_container_status> _processes;

        int _status = 0;

        bool isDeleteAllDetails;

        bool _isCheckStatus;

        /// <summary>
        /// 操作日志: one operation row per shipping container; with isBatch the rows are saved with the
        /// caller's unit of work, otherwise at once. A logging failure never fails the caller's operation.
        /// </summary>
        private void OperationLog(List<string> ids, string type, string operationType = "SHIPPING_CONTAINER", bool isBatch = false)
        {
            try
            {
                var service = _unity.Resolve<SCM.WMS7.Service.IService.IShippingOperationService>();
                service.AddOperationInfoNew(ids, string.Empty, "Outbound_000488", string.Empty, type, operationType, _unity.GetWhGid());
                // InsertOperation runs before Save, so in batch mode the rows wait in the pending
                // changes until the caller's own save.
                service.InsertOperation();
                if (!isBatch)
                {
                    service.Save();
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is kept, at debug level, and the operation carries on
                // without the log rows.
                Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex.Message);
            }
        }

        /// <summary>
        /// 操作日志 with the caller's unit of work: the rows go into unitOfWorkWrap (null: the
        /// service's own) and are saved at once only when isCommit is set and isBatch is not.
        /// </summary>
        private void OperationLog(List<string> ids, string type, string operationType, bool isCommit, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, bool isBatch = false)
        {
            try
            {
                var service = _unity.Resolve<SCM.WMS7.Service.IService.IShippingOperationService>();
                service.AddOperationInfoNew(ids, string.Empty, "Outbound_000488", string.Empty, type, operationType, _unity.GetWhGid());
                // The rows are added through the given wrapper, so they are saved in the same
                // commit as the caller's other changes.
                service.InsertOperation(unitOfWorkWrap);
                if (isCommit && !isBatch)
                {
                    service.Save();
                }
            }
            catch (Exception ex)
            {
                Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex.Message);
            }
        }

        /// <summary>
        /// 波次补货: the replenishment of one SKU of a wave for the locations its stock-up lines
        /// were taken from, in the given work context (BaseInfoService.ExcReplenishment).
        /// </summary>
        private void ExcReplenishment(IWmsWorkContext unity, string waveId, string skuId, List<string> locs)
        {
            unity.Resolve<BaseInfoService>().ExcReplenishment(waveId, skuId, locs);
        }

        /// <summary>
        /// The owner's SKUs of those ids, with their packs registered in skuPackService so its
        /// Init(packId) needs no further query.
        /// </summary>
        public List<sku> RegisterAndGetSku(string ownerId, List<string> skuIds, ISkuPackService skuPackService)
        {
            // Filtering on the owner as well as the id means a SKU id held only by another owner
            // is not returned.
            var skus = _repo.GetQueryableByQuery<sku>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID), true).ToList();
            // Each pack id is registered once, even when several SKUs share it.
            skuPackService.Register(skus.Select(n => n.PACK_ID).Distinct().ToList());
            return skus;
        }

        /// <summary>
        /// 更新发货容器头 by the lines just added: when the first goods go into an empty container
        /// it takes the order-loading flag of their shipping order's process (as
        /// ShippingContainerServiceNew.UpdateOrderInfo); runs before the totals are added.
        /// </summary>
        private void UpdateOrderByNewDetails(List<shipping_container_detail> newDetails)
        {
            // A container whose total quantity is already above zero keeps its flag. Only the
            // first new line's shipping order decides the flag, since its id is used as the
            // process key.
            if (newDetails == null || newDetails.Count == 0 || _order.TOTAL_QTY > 0)
            {
                return;
            }
            var process = _repo.GetByID<shipping_process>(newDetails.First().SHIPPING_ORDER_ID);
            // When no process row exists for that order, the flag falls back to "N".
            _order.IS_ORDER_LOAD = process?.IS_ORDER_LOADING ?? "N";
        }

        /// <summary>
        /// 出库单在拣货箱里面的数量统计: the quantity of each order held in containers
        /// (SCONTAINER_QTY summed per order); an order in no container has no entry.
        /// </summary>
        public Dictionary<string, decimal> GetShippingContainerQty(List<string> shippingOrderIds)
        {
            // The grouping and sums run in one query. An order whose lines all lack SCONTAINER_QTY
            // sums to null, which GetValueOrDefault turns into 0.
            return _repo.GetQueryableByQuery<shipping_container_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), true)
                .Select(n => new { n.SHIPPING_ORDER_ID, n.SCONTAINER_QTY })
                .GroupBy(n => n.SHIPPING_ORDER_ID)
                .Select(n => new { n.Key, SCONTAINER_QTY = n.Sum(m => m.SCONTAINER_QTY) })
                .ToDictionary(n => n.Key, n => n.SCONTAINER_QTY.GetValueOrDefault());
        }

        /// <summary>
        /// Next line number handed out per container id, so switching containers keeps a separate
        /// counter for each.
        /// </summary>
        Dictionary<string, decimal> _maxLineIds = new Dictionary<string, decimal>();

        /// <summary>
        /// 当前装箱单的下一个明细行号: the first call reads the largest stored LINE_ID, later calls
        /// count on from the last number given out, so lines built before a commit do not collide.
        /// </summary>
        private decimal GetMaxLineId()
        {
            var containerId = _order.SHIPPING_CONTAINER_ID;
            if (!_maxLineIds.TryGetValue(containerId, out var lineId))
            {
                // A container with no lines yet gives a stored maximum of 0, so its first line
                // number is 1.
                lineId = _repo.GetQueryableByQuery<shipping_container_detail>(d => d.SHIPPING_CONTAINER_ID == containerId, true).Max(d => d.LINE_ID) ?? 0;
            }
            // Worked numbers: with a stored maximum of 5, the first call returns 6 and keeps 6,
            // and the next call returns 7 without reading the database again.
            _maxLineIds[containerId] = lineId + 1;
            return lineId + 1;
        }
    }
}
