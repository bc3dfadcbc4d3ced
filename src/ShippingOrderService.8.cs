/*
 * Holds the shared state of a shipping (outbound) order service and the steps that check and fill
 * in an order before it is saved. The order DTO in _processOrder is the centre of everything here.
 * OrderDetails, SetOrder, the existence and duplicate SKU checks, SetDefaultValue and
 * GetSettingValue all read it, so it must be assigned before any of them runs. The work context
 * supplies every collaborator: most are resolved once in the constructor and a few are resolved on
 * demand. Commit writes the unit of work only when auto commit is on, and then fires
 * CompleteAction.
 */
using Dapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common.Catche;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.SysResource;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using SCM.WMS7.Model.Models;
using Quantum.Framework.Infrastructure.Models;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.Outbound;
using Quantum.Framework;
using System.Text;

namespace SCM.WMS7.Service
{
    public partial class ShippingOrderService : IShippingOrderService
    {
        /// <summary>
        /// Work context that every collaborator comes from. Some types, such as
        /// DataDefaultRuleOutboundProcessor, VendorService and the constraint repositories, are
        /// resolved again on each use instead of being kept in a field.
        /// </summary>
        IWmsWorkContext _unity;
        BaseDataServiceEx _baseDataEx;
        WMSCrudRepository _crud;
        UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitofWork;
        /// <summary>
        /// The order being processed. Most members dereference it without a null check, so it must
        /// be set before they are called.
        /// </summary>
        ShippingOrderEditDTO _processOrder;
        /// <summary>
        /// Result of SetOrder's lookup. CheckOrderExist throws when it is non-null, and
        /// CheckOrderNoExist throws when it is null.
        /// </summary>
        v_shipping_list _existOrder;
        string _uniqueKey;
        OrderCreateOperation _opera;
        Dictionary<string, string> _dicReceiptTips;
        RoleManage.DTO.WHConfigQueryDTO _whModel;
        DTO_LOGIN_USER_INFO _user;
        string _ssid;
        CacheOwnerInfo _ownerInfo;
        OutboundCommonMethod _commonMethod;

        /// <summary>
        /// Cache behind OrderDetails. It is filled on first read and never reloaded, so a later
        /// change to _processOrder.SHIPPING_ORDER_ID does not refresh it.
        /// </summary>
        List<v_shipping_detail_list> _existOrderDetails;

        // skuPackService
        ISkuPackService skuPackService;
        CacheSysSetting _cacheSysSetting;
        DataDefaultRuleOutboundDetailProcessor _dataDefaultOutboundDetailProcessor;
        /// <summary>
        /// Starts at 0 and is raised by SetMaxOrderLineId to the highest saved LINE_ID. It stays 0
        /// when the order has no saved lines.
        /// </summary>
        decimal _maxLineId = 0;
        decimal _initMaxLineId = 0;
        OutboundInfoService _outboundInfoService;
        UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        DateTime _sDate;
        Dictionary<string, vendor> _dicVendorList;
        /// <summary>
        /// Defaults to true. When false, Commit does nothing, which lets a caller group several
        /// operations into one commit of its own.
        /// </summary>
        bool _isAutoCommit = true;
        v_shipping_list _vorder;
        CacheShippingOrderRelatedData _shippingRelatedData;
        CacheParterData _cacheParterData;
        bool isForward;
        shipping_order_detail detail;
        protected CacheShippingOrderRelatedData relatedData;
        OrderDetailCreateOperation operation;
        List<shipping_order_detail> shippingOrderDetails;
        List<shipping_detail_lot> shippingDetailLots;
        bool isNonRefreshRelatedData;
        Dictionary<string, decimal?> _invSkuGroup;
        Dictionary<string, decimal?> _detailSkuGroup;

        #region 流程
        //流程状态
        #region 公用的属性

        private DTO_LOGIN_USER_INFO LoginUser
        {
            // Loads the login user on first access and caches it. If GetLoginUser returns null,
            // the lookup is repeated on the next access.
            get
            {
                if(_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }
        private string UserSSID
        {
            // Caches the session id the same way. A null result is fetched again on the next read.
            get
            {
                if(_ssid == null)
                {
                    _ssid = UserContext.GetUserSessionID();
                }
                return _ssid;
            }
        }
        private OrderCreateOperation CreateOperation
        {
            // Builds a default OrderCreateOperation on first use, unless SetOperation has already
            // supplied one.
            get
            {
                if (_opera == null)
                { 
                    _opera = new OrderCreateOperation();
                }
                return _opera;
            }
        }

        #endregion
        /// <summary>
        /// Resolves all long-lived collaborators from the work context once. The receipt tip and
        /// vendor dictionaries start empty. relatedData and _shippingRelatedData point at the same
        /// cache instance.
        /// </summary>
        public ShippingOrderService(IWmsWorkContext unity)
        {
            _dicReceiptTips = new Dictionary<string, string>();
            _unity = unity;
            _baseDataEx = _unity.Resolve<BaseDataServiceEx>();
            _crud = _unity.Resolve<WMSCrudRepository>();
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _whModel = _unity.Resolve<RoleManage.DTO.WHConfigQueryDTO>();
            _commonMethod = unity.Resolve<OutboundCommonMethod>();
            skuPackService = unity.Resolve<ISkuPackService>();
            _cacheSysSetting = _unity.Resolve<CacheSysSetting>();
            _dataDefaultOutboundDetailProcessor = unity.Resolve<DataDefaultRuleOutboundDetailProcessor>();
            _outboundInfoService = _unity.Resolve<OutboundInfoService>();
            _unitOfWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _dicVendorList = new Dictionary<string, vendor>();
            _cacheParterData = unity.Resolve<CacheParterData>();
            relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            // The order cache GetShippingrRelatedData hands out is the one the service works on.
            _shippingRelatedData = relatedData;
            _ownerInfo = _unity.Resolve<CacheOwnerInfo>();
        }

       
        public void SetIsAutoCommit(bool isAutoCommit)
        {
            _isAutoCommit = isAutoCommit;
        }

        ShippingOrderOptions orderOptions;
        /// <summary>
        /// Replaces any earlier options with the given object, stored exactly as passed.
        /// </summary>
        public void SetOptions(ShippingOrderOptions options)
        {
            orderOptions = options;
        }

        /// <summary>
        /// With auto commit on, it resets the wrapper's commit state and then commits, and only
        /// after that runs CompleteAction. If the commit throws, the callback is skipped. With auto
        /// commit off, neither the commit nor the callback happens.
        /// </summary>
        public void Commit()
        {
            if (_isAutoCommit)
            {
                _unitOfWorkWrap.ResetCommit();
                _unitOfWorkWrap.Commit();
                if (this.CompleteAction != null)
                {
                    this.CompleteAction();
                }
            }
        }

        /// <summary>
        /// Optional callback run only after a successful auto commit. A null value is skipped.
        /// </summary>
        public Action CompleteAction { get; set; }
        /// <summary>
        /// 出库明细
        /// </summary>
        public List<v_shipping_detail_list> OrderDetails
        {
            // On first read, queries the detail view by the current SHIPPING_ORDER_ID. Every later
            // read returns that same cached list.
            get
            {
                if (_existOrderDetails == null)
                {
                    _existOrderDetails = _crud.GetByQuery<v_shipping_detail_list>(n => n.SHIPPING_ORDER_ID == _processOrder.SHIPPING_ORDER_ID);
                }
                return _existOrderDetails;
            }
        }
        /// <summary>
        /// 获取已存在的出库单明细中最大的行id
        /// </summary>
        private void SetMaxOrderLineId()
        {
            // Example: saved lines with LINE_ID 1, 2 and 5 set _maxLineId to 5. When there are no
            // saved lines, the current value is kept.
            if (OrderDetails.Any())
            {

                _maxLineId = OrderDetails.Max(n => n.LINE_ID);
            }
        }
        /// <summary>
        /// 初始最大的行Id
        /// </summary>
        /// <param name="initMaxLineId"></param>
        public void SetInitMaxLineId(decimal initMaxLineId)
        {
            _initMaxLineId = initMaxLineId;
        }
        /// <summary>
        /// OrderCreateOperation
        /// </summary>
        /// <param name="opera"></param>
        public void SetOperation(OrderCreateOperation opera)
        {
            _opera = opera;
        }
        /// <summary>
        /// 检查 订单ID是否存在
        /// </summary>
        private void CheckOrderExist()
        {
            // Guard for creating an order. An order already stored under the same
            // SHIPPING_ORDER_ID is rejected, and its id is formatted into the
            // OutboundInfoService_000010 message.
            if (_existOrder != null)
            {
                throw new BusinessException(string.Empty + C.R(string.Format(C.R("OutboundInfoService_000010"), _existOrder.SHIPPING_ORDER_ID)));
            }
        }
        /// <summary>
        /// 检查 订单NO是否存在
        /// </summary>
        private void CheckOrderNoExist()
        {
            // Inverse guard for orders that must already exist. The message is formatted with
            // EXTERNAL_ORDER_ID instead of the internal id.
            if (_existOrder == null)
            {
                throw new BusinessException(string.Empty + C.R(string.Format(C.R("OutboundInfoService_000010"), _processOrder.EXTERNAL_ORDER_ID)));
            }
        }

        /// <summary>
        /// 设置订单
        /// </summary>
        private void SetOrder()
        {
            // Looks up the order only when an id is given. With a blank id, _existOrder keeps its
            // earlier value, which is null on a new instance.
            if (!string.IsNullOrEmpty(_processOrder.SHIPPING_ORDER_ID))
            {
                _existOrder = _crud.GetByID<v_shipping_list>(_processOrder.SHIPPING_ORDER_ID);
            }
        }
        /// <summary>
        /// 设置订单的作业配置
        /// </summary>
        /// <returns></returns>
        private owner_op_setting BuildOwnerOpSetting()
        {
            //获取作业配置
            var ownerOpSettingmodels = _ownerInfo.GetOwnerOpSettings(_processOrder.SKU_OWNER_ID).Where(d => d.ORDER_TYPE_SC == _processOrder.ORDER_TYPE_SC && d.IS_ACTIVE.Equals("Y")).ToList();
            // Settings are filtered to the SKU owner, the order's ORDER_TYPE_SC and IS_ACTIVE "Y".
            // ReturnSettngFilter then picks one when any match. When none match, null is returned,
            // and CheckOwnerOpSetting turns that into an error.
            owner_op_setting ownerOpSettingModel = null;
            if (ownerOpSettingmodels != null && ownerOpSettingmodels.Any())
            {
                ownerOpSettingModel = _commonMethod.ReturnSettngFilter(_unity, _processOrder, ownerOpSettingmodels);
            }
            return ownerOpSettingModel;
        }
        /// <summary>
        /// 判断 这个货主及订单类型的订单能否在该方式下创建
        /// </summary>
        /// <param name="ownerOpSettingmodel"></param>
        private void CheckOwnerOpSetting(owner_op_setting ownerOpSettingmodel)
        {

            // A null setting means there is no active operation setting for this owner and order
            // type. Only one source branch below can fire, because ORDER_FROM_SC is compared with
            // a different value in each. A flag must be exactly "N" to block its source; any other
            // value allows it. The final check reloads the owner's settings and requires the
            // chosen OOPS_GUID to be among them.
            if (ownerOpSettingmodel == null)
            {
                throw new BusinessException(C.R("BaseInfoService_000242") + _processOrder.OWNER_ID + ",[" + _processOrder.ORDER_TYPE_SC + "]" + C.R("OutboundInfoService_000012"));
            }
            if ("N" == ownerOpSettingmodel.IS_MANUL && "FromManual" == _processOrder.ORDER_FROM_SC)
            {
                throw new BusinessException(C.R("BaseInfoService_000242") + _processOrder.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + _processOrder.ORDER_TYPE_SC + C.R("OutboundInfoService_000013"));
            }
            else if ("N" == ownerOpSettingmodel.IS_SO && "FromSo" == _processOrder.ORDER_FROM_SC)
            {
                throw new BusinessException(C.R("BaseInfoService_000242") + _processOrder.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + _processOrder.ORDER_TYPE_SC + C.R("OutboundInfoService_000014") + "SO");

            }
            else if ("N" == ownerOpSettingmodel.IS_OMS && "FromOms" == _processOrder.ORDER_FROM_SC)
            {
                throw new BusinessException(C.R("BaseInfoService_000242") + _processOrder.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + _processOrder.ORDER_TYPE_SC + C.R("OutboundInfoService_000014") + "OMS");

            }
            else if ("N" == ownerOpSettingmodel.IS_EDI && "FromEdi" == _processOrder.ORDER_FROM_SC)
            {
                throw new BusinessException(C.R("BaseInfoService_000242") + _processOrder.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + _processOrder.ORDER_TYPE_SC + C.R("OutboundInfoService_000014") + C.R("OutboundInfoService_000015"));

            }
            else if ("N" == ownerOpSettingmodel.IS_IMPORT && "FromImport" == _processOrder.ORDER_FROM_SC)
            {
                throw new BusinessException(C.R("BaseInfoService_000242") + _processOrder.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + _processOrder.ORDER_TYPE_SC + C.R("OutboundInfoService_000016"));

            }
            //“指定货主的订单类型无法进行该操作”验证
            if (!_ownerInfo.GetOwnerOpSettings(_processOrder.SKU_OWNER_ID).Any(d => d.OOPS_GUID == ownerOpSettingmodel.OOPS_GUID))
            {
                throw new BusinessException(C.R("BaseInfoService_000242") + _processOrder.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + _processOrder.ORDER_TYPE_SC + C.R("OutboundInfoService_000017"));
            }
        }

        /// <summary>
        /// 设置默认值
        /// </summary>
        private void SetDefaultValue()
        {
            // The default-rule processor is set up with the owner, then given the order and the
            // customer. The customer is null when CUSTOMER_ID is blank or not found.
            var processor = _unity.Resolve<DataDefaultRuleOutboundProcessor>();
            processor.Init(_processOrder.OWNER_ID);
            processor.SetShippingOrderData(_processOrder);
            CustomerEditDTO customerEdit = null;
            if (!string.IsNullOrEmpty(_processOrder.CUSTOMER_ID))
            {
                var customer = _crud.GetByID<customer>(_processOrder.CUSTOMER_ID);
                if (customer != null)
                {
                    customerEdit = customer.MapTo<CustomerEditDTO>();
                }
            }
            processor.SetCustomerData(customerEdit);

            //自动生成出库订单号：货主的出库单前缀+流水号
            _processOrder.SHIPPING_ORDER_ID = string.IsNullOrEmpty(_processOrder.SHIPPING_ORDER_ID) ?
                                              _ownerInfo.GetOwner(_processOrder.OWNER_ID).SO_ALPHA_PREFIX + NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER", _whModel)
                                              : _processOrder.SHIPPING_ORDER_ID;

            // At this point SHIPPING_ORDER_ID is either the caller's id or the owner's
            // SO_ALPHA_PREFIX followed by the next number of the "SHIPPING_ORDER" sequence. The
            // rule defaults are applied after that id is settled.
            CommonMethod.SetDataDefault(_processOrder, processor.GetDefaultSetting());
            // A missing warehouse falls back to the current warehouse's WH_GID.
            if (string.IsNullOrEmpty(_processOrder.WH_ID))
            {
                _processOrder.WH_ID = _whModel.WH_GID;
            }
            if (!string.IsNullOrEmpty(_processOrder.DEST_WH_ID))
            {
                // The global destination id is the tenant TTID, a dot, and the warehouse id.
                // Example: TTID "T1" and DEST_WH_ID "W01" give "T1.W01".
                _processOrder.DEST_WH_GID = LoginUser.TTID + "." + _processOrder.DEST_WH_ID;
            }
            //出库默认配置
            //default shipping_order
            if (!string.IsNullOrEmpty(_processOrder.DEST_WH_ID))
            {
                _processOrder.DEST_WH_GID = LoginUser.TTID + "." + _processOrder.DEST_WH_ID;
            }
            // Each flag becomes "N" only when it is null or empty. Any value the caller supplied
            // is kept.
            _processOrder.IS_BILLING = string.IsNullOrEmpty(_processOrder.IS_BILLING) ? "N" : _processOrder.IS_BILLING;
            _processOrder.IS_CANCEL = string.IsNullOrEmpty(_processOrder.IS_CANCEL) ? "N" : _processOrder.IS_CANCEL;
            _processOrder.IS_EDI_SYNC = string.IsNullOrEmpty(_processOrder.IS_EDI_SYNC) ? "N" : _processOrder.IS_EDI_SYNC;
            _processOrder.IS_EDI_SYNC_T = string.IsNullOrEmpty(_processOrder.IS_EDI_SYNC_T) ? "N" : _processOrder.IS_EDI_SYNC_T;
            _processOrder.IS_INVOICE_PRINT = string.IsNullOrEmpty(_processOrder.IS_INVOICE_PRINT) ? "N" : _processOrder.IS_INVOICE_PRINT;
            _processOrder.IS_RECEIPT_PRINT = string.IsNullOrEmpty(_processOrder.IS_RECEIPT_PRINT) ? "N" : _processOrder.IS_RECEIPT_PRINT;
            _processOrder.IS_WAVE = string.IsNullOrEmpty(_processOrder.IS_WAVE) ? "N" : _processOrder.IS_WAVE;
            //订单生成方式确定则差生生成方式的配置_ProcessOrder.IS_SHIPPING_ALLOWED=Y允许再次下次
            _processOrder.IS_SHIPPING_ALLOWED = string.IsNullOrEmpty(_processOrder.IS_SHIPPING_ALLOWED) ? "Y" : _processOrder.IS_SHIPPING_ALLOWED;
            _processOrder.ConvertNULL();
            // The status is forced to New and the order to active, whatever came in.
            _processOrder.ORDER_STATUS_SC = OrderStatus.New.ToString();
            _processOrder.IS_ACTIVE = "Y";
            if (string.IsNullOrEmpty(_processOrder.PRIORITY))
            {
                _processOrder.PRIORITY = "Middle";
            }
            // A blank source counts as a manual order, which is the value CheckOwnerOpSetting
            // tests against IS_MANUL.
            _processOrder.ORDER_FROM_SC = string.IsNullOrEmpty(_processOrder.ORDER_FROM_SC) ? "FromManual" : _processOrder.ORDER_FROM_SC;
            _processOrder.ORDER_DATE = !_processOrder.ORDER_DATE.HasValue ? DateTime.Now : _processOrder.ORDER_DATE;
            // Counts distinct SKU ids. Details for A, A and B give 2. The detail list must not be
            // null here.
            _processOrder.SKU_COUNT = _processOrder.ShippingOrderDetailList.Select(n => n.SKU_ID).Distinct().Count();
            // The status was set to New just above, so this runs whenever a return vendor id is
            // given. An unknown vendor throws; a known vendor's name is copied onto the order.
            if (_processOrder.ORDER_STATUS_SC == OrderStatus.New.ToString() && !string.IsNullOrWhiteSpace(_processOrder.RETURN_VENDOR_ID))
            {
                var vendorservice = _unity.Resolve<VendorService>();
                vendor vendor = _crud.GetByID<vendor>(_processOrder.RETURN_VENDOR_ID);
                if (vendor == null)
                {
                    throw new BusinessException(C.R("OutboundInfoService_000018"));
                }
                else
                {
                    _processOrder.RETURN_VENDOR_NAME = vendor.VENDOR_NAME;
                }
            }
            // Runs last so the appointment conditions see the defaulted fields. Only a true result
            // sets "Y"; otherwise the incoming IS_APPOINTMENT is kept.
            _processOrder.IS_APPOINTMENT = IsAppointment(_processOrder) ? "Y" : _processOrder.IS_APPOINTMENT;
        }
        /// <summary>
        /// 判断 OutboundId 是否已经存在
        /// </summary>
        private void CheckOutboundId()
        {
            // A blank OUTBOUND_ID skips the check. Otherwise any stored order with the same
            // OUTBOUND_ID whose status is not cancelled causes a rejection, so ids of cancelled
            // orders can be reused.
            if (string.IsNullOrEmpty(_processOrder.OUTBOUND_ID))
            {
                return;
            }
            if (_crud.Get<shipping_order>(q => q.OUTBOUND_ID == _processOrder.OUTBOUND_ID && q.ORDER_STATUS_SC != CommonStatus.Cancelled) != null)
            {
                throw new BusinessException(C.R("OUTBOUND_ID") + "：" + _processOrder.OUTBOUND_ID + C.R("OutboundInfoService_000011"));
            }
        }
        /// <summary>
        /// 生成 运单编码
        /// </summary>
        /// <param name="orderModel"></param>
        private void BuildWayBillNO(shipping_order orderModel)
        {
            // Asks the carrier numbering for one waybill number and takes the first. When none
            // comes back, any existing WAYBILL_NO stays.
            string waybillNO = _commonMethod.BuildWayBillNO(_processOrder.CARRIER_ID, 1, "10", orderModel, _whModel, _unity).FirstOrDefault();

            if (waybillNO != null)
            {
                orderModel.WAYBILL_NO = waybillNO;
            }
        }
        /// <summary>
        /// 获取系统设置
        /// </summary>
        /// <param name="sysId"></param>
        /// <returns></returns>
        public string GetSettingValue(string sysId)
        {
            // Settings are looked up per SKU owner. A missing setting yields an empty string,
            // which IsSettingSwitchOn treats as off.
            var sysSet = _cacheSysSetting.GetSetting(_processOrder.SKU_OWNER_ID, sysId);
            if (sysSet != null)
            {
                return sysSet.VALUE;
            }
            return string.Empty;
        }
        /// <summary>
        /// 系统设置开关是否开启
        /// </summary>
        /// <param name="sysId"></param>
        /// <returns></returns>
        public bool IsSettingSwitchOn(string sysId)
        {
            // Only an exact, case-sensitive "Y" counts as on; "y" or "Yes" do not.
            return "Y".Equals(GetSettingValue(sysId));
        }
        /// <summary>
        /// 自动预约
        /// </summary>
        /// <param name="shippingOrderEditDto"></param>
        /// <returns></returns>
        private bool IsAppointment(ShippingOrderEditDTO shippingOrderEditDto)
        {
            //OMS不能自动预约
            if (shippingOrderEditDto.ORDER_FROM_SC == "FromOms" || shippingOrderEditDto.ORDER_FROM_SC == "OMS")
            {
                return false;
            }
            //自动预约开，则逐一判断条件
            string constraintId = GetSettingValue("SYS-10112");
            // Setting SYS-10112 names the constraint that decides auto appointment. When it is
            // blank, auto appointment is off.
            if (string.IsNullOrWhiteSpace(constraintId))
            {
                return false;
            }
            // The named constraint must exist and be marked active "Y". Otherwise no appointment
            // is made.
            var condition = _unity.Resolve<CrudRepository<constraints>>().Get(x => x.CONSTRAINT_ID == constraintId && x.IS_ACTIVE == "Y");
            if (condition == null)
            {
                return false;
            }

            // Only constraint lines for these three tables are read, and lines for any other table
            // are ignored. With no matching lines, the result is false.
            string[] tables = new string[] { "SHIPPING_ORDER", "VENDOR", "CUSTOMER" };
            var listConditionDetail = _unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.constraints_detail>>().GetByQuery(x => x.CONSTRAINT_ID == constraintId && tables.Contains(x.TABLE_NAME_SC));

            if (listConditionDetail.Count == 0)
            {
                return false;
            }

            // Lines are grouped by table, and each group is tested by a ConditionProcessor over
            // the matching DTO. The result is true only if every present group is satisfied. The
            // first failure, or a missing vendor or customer, returns false.
            foreach (var condetail in listConditionDetail.ToLookup(x => x.TABLE_NAME_SC).ToDictionary(x => x.Key, x => x.ToList()))
            {
                // Each line's LINE_ID becomes an Int32 sort key. CONDITIONS fills both Group and
                // Logic.
                var dc = condetail.Value.Select(n => new Common.ConditionSetting
                {
                    SortId = Convert.ToInt32(n.LINE_ID),
                    Table = n.TABLE_NAME_SC,
                    Field = n.TABLE_FIELD,
                    Op = n.OPERATOR,
                    Val = n.VALUE,
                    Group = n.CONDITIONS,
                    Logic = n.CONDITIONS
                }).ToList();
                switch (condetail.Key)
                {
                    case "SHIPPING_ORDER":
                        {
                            var orderCon = new ConditionProcessor<ShippingOrderEditDTO>(_unity);
                            orderCon.Init(dc);
                            orderCon.SetData(new List<ShippingOrderEditDTO> { shippingOrderEditDto });
                            if (!orderCon.IsSatisfyCondition())
                            {
                                return false;
                            }
                            continue;

                        }
                    case "VENDOR":
                        {
                            // The vendor is found through RETURN_VENDOR_ID. When it is not found,
                            // the vendor conditions cannot be checked and false is returned.
                            VendorEditDTO vendordto = _unity.Resolve<BaseDataServiceEx>().GetEditModel<vendor, VendorEditDTO>(x => x.VENDOR_ID == shippingOrderEditDto.RETURN_VENDOR_ID);
                            if (vendordto == null)
                            {
                                return false;
                            }
                            var vendorCon = new ConditionProcessor<VendorEditDTO>(_unity);
                            vendorCon.Init(dc);
                            vendorCon.SetData(new List<VendorEditDTO> { vendordto });
                            if (!vendorCon.IsSatisfyCondition())
                            {
                                return false;
                            }
                            continue;
                        }
                    case "CUSTOMER":
                        {
                            // The customer is found through CUSTOMER_ID. A missing customer ends
                            // the check with false.
                            CustomerEditDTO customdto = _unity.Resolve<BaseDataServiceEx>().GetEditModel<customer, CustomerEditDTO>(x => x.CUSTOMER_ID == shippingOrderEditDto.CUSTOMER_ID);
                            if (customdto == null)
                            {
                                return false;
                            }
                            var customCon = new ConditionProcessor<CustomerEditDTO>(_unity);
                            customCon.Init(dc);
                            customCon.SetData(new List<CustomerEditDTO> { customdto });
                            if (!customCon.IsSatisfyCondition())
                            {
                                return false;
                            }
                            continue;
                        }
                }
            }
            // Reached only when every table group present passed its conditions.
            return true;
        }
        #endregion

        /// <summary>
        /// 判断单据明细中是否含有重复的SKU
        /// </summary>
        private void CheckRepeatSkuOrderDetail() 
        {
            //判断货主开关，是否允许重复SKU
            if (!this._cacheSysSetting.IsSettingSwitchOn("SYS-10084", this._processOrder.SKU_OWNER_ID))
            {
                return;
            }

            // Runs only when switch SYS-10084 is on for the SKU owner. It adds one message per
            // detail row of each SKU that appears more than once; for example, SKU X on three
            // lines adds three messages. All messages are then thrown together in a single
            // BusinessException.
            var msg = new StringBuilder();
            var orderDetailInfo = this._processOrder.ShippingOrderDetailList.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.Count());
            foreach (var skuItem in orderDetailInfo)
            {
                if (skuItem.Value > 1)
                {
                    var orderDetailList = this._processOrder.ShippingOrderDetailList.Where(n => n.SKU_ID == skuItem.Key);
                    foreach (var orderDetail in orderDetailList)
                    {
                        msg.Append(string.Format(C.R("OutboundInfoService_000043"), C.R("OutboundInfoService_000044"), skuItem.Key));
                    }
                }
            }

            if (msg.Length > 0)
            {
                throw new BusinessException(msg.ToString());
            }
        }
        /// <summary>
        /// 判断系统中是否存在相同的SKU
        /// </summary>
        private void CheckRepeatSkuExist() 
        {
            //判断货主开关，是否允许重复SKU
            if (!this._cacheSysSetting.IsSettingSwitchOn("SYS-10084", this._processOrder.SKU_OWNER_ID))
            {
                return;
            }

            var msg = new StringBuilder();
            // Runs under the same SYS-10084 switch. Each distinct SKU in the incoming details is
            // matched against lines already saved under this SHIPPING_ORDER_ID, read through the
            // cached OrderDetails.
            var skuIds = this._processOrder.ShippingOrderDetailList.Select(n => n.SKU_ID).Distinct().ToList();

            var orderDetails = this.OrderDetails.Where(n => skuIds.Contains(n.SKU_ID)).ToList();
            // Adds one message per saved line that matches, so a SKU saved on two lines is
            // reported twice.
            foreach (var orderDetail in orderDetails)
            {
                msg.Append(string.Format(C.R("OutboundInfoService_000043"), C.R("OutboundInfoService_000044"), orderDetail.SKU_ID));
            }

            if (msg.Length > 0)
            {
                throw new BusinessException(msg.ToString());
            }
        }
        /// <summary>
        /// 设置明细的字段
        /// </summary>
        /// <param name="detail"></param>
        private void SetDefaultValue(ShippingOrderDetailEditDTO detail, ShippingOrderEditDTO orderDTO) 
        {
            // Copies the header's OWNER_ID onto the detail, so a detail always carries its order's
            // owner.
            detail.OWNER_ID = orderDTO.OWNER_ID;
        }
    }
}
