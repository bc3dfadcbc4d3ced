/*
 * Validates serial-number scans against one shipping order and SKU and writes shipping serial
 * history records for the serials that pass. A caller first sets the order and SKU with
 * SetProcessData, optionally adds options, a group field and UDF settings, and then calls Scan
 * (barcode path) or ScanSerialNos (inventory-serial path). Each path runs ordered checks against
 * the order, the SKU and serial rules, interception, repeat scans, earlier shipments, picked
 * quantity and inventory; the first failing check throws a BusinessException. Parsed serials, pick
 * lines and lazily loaded rules, the order and serial lists live in shared fields that persist
 * between calls until SetProcessData resets them. After a scan that did not write records,
 * GeneratePickInfo splits the scanned quantity over pick lines for the four-argument
 * ProcessSerial, and inserts are committed through the unit of work unless auto-commit is turned
 * off.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Reflection;

namespace SCM.WMS7.Service.Common.Processor.Serial
{
    public partial class SerialService : IHasRelatedData
    {
        /// <summary>
        /// Context from which the constructor resolves the cache, repository and unit of work, and
        /// through which later calls resolve the barcode parser, the intercept service and the
        /// warehouse id.
        /// </summary>
        protected readonly IWmsWorkContext _unity;
        protected readonly BaseService _baseService;
        protected readonly CacheOwnerInfo _ownerInfo;

        protected readonly CrudRepositoryBase _crud;
        /// <summary>
        /// Unit of work shared with the repository; Commit persists through it, and the
        /// four-argument ProcessSerial also removes inventory rows through its data context.
        /// </summary>
        protected readonly UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitofWork;
        protected ShippingOrderRelatedData _relatedData;

        /// <summary>
        /// These four identify the current scan; SetProcessData replaces the given order type and
        /// owner with the values on the loaded order.
        /// </summary>
        protected string _orderId;
        protected string _orderType;
        protected string _ownerId;
        protected string _skuId;
        /// <summary>
        /// 复核为RF,装箱为PACK
        /// </summary>
        protected string _checkType;
        /// <summary>
        /// Serial numbers parsed from the current barcode, narrowed by interception and repeat
        /// filtering; InvSerials and ShippedSerials are built from whatever this list holds when
        /// they are first read.
        /// </summary>
        protected List<string> _analyzeSerials;
        /// <summary>
        /// Stays null until ProcessInterceptSerial runs; Scan's empty-result branch reads it, so
        /// interception must run before that branch.
        /// </summary>
        protected List<string> _interceptSerials;
        /// <summary>
        /// Lazy cache for InvSerials; ScanSerialNos assigns it directly instead.
        /// </summary>
        protected List<inv_serial> _invSerials;
        /// <summary>
        /// Lazy cache for ShippedSerials, cleared by Reset.
        /// </summary>
        protected List<shipping_serial_detail_history> _shippedSerials;
        protected serial_rule _serialRule;
        protected serial_rule_shipping_type _serialRuleShippingType;
        protected shipping_order _shippingOrder;
        /// <summary>
        /// Parsed serials with pack quantities, kept in step with _analyzeSerials whenever serials
        /// are filtered out.
        /// </summary>
        protected List<SerialEntity> _serialEntities;
        /// <summary>
        /// Serials found already recorded by ProcessRepeatSerial; set to an empty list even when
        /// the repeat check is off.
        /// </summary>
        protected List<string> _existSerials;
        protected SerialNOQueryDTO _serialQuery;
        /// <summary>
        /// Pick lines set only by BuildPickDetail; quantity checks and GeneratePickInfo read it, so
        /// BuildPickDetail must run first.
        /// </summary>
        protected List<shipping_pick_detail> _pickDetails;
        /// <summary>
        /// 是否不能重复扫描,出库配置如果重复扫描直接过滤掉
        /// </summary>
        protected bool _isNoCanRepeatScan = false;

        /// <summary>
        /// Name of an inv_serial property; when it resolves, serials sharing a value of it are
        /// counted once as a pack. Reset clears it.
        /// </summary>
        protected string _groupField;
        protected PropertyInfo _invGroupProp;
        /// <summary>
        /// UDF settings copied into each record written by ScanSerialNos; cleared by Reset.
        /// </summary>
        protected UDFSettingDTO _udf;

        /// <summary>
        /// Optional settings; null means shipped-serial checks by order, quantity check on, and no
        /// lot attribute filter in BuildPickDetail. Reset keeps it.
        /// </summary>
        protected SerialOptions _options;

        //子服务
        protected InvSerialService _invSerialService;
        protected ShippingSerialService _shippingSerialService;

        /// <summary>
        /// Set by SetProcessData and used only by BuildPickDetail when the options mark BOM
        /// shipping.
        /// </summary>
        protected string _suitCodeId;

        /// <summary>
        /// When false, Commit does nothing and the caller commits the unit of work itself.
        /// </summary>
        private bool _isAutoCommit = true;

        /// <summary>
        /// Resolves shared services from the context and creates the inventory and shipping serial
        /// sub-services on the same context.
        /// </summary>
        public SerialService(IWmsWorkContext unity)
        {
            _unity = unity;
            _baseService = new BaseService();
            _ownerInfo = unity.Resolve<CacheOwnerInfo>();
            _crud = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            _invSerialService = new InvSerialService(unity);
            _shippingSerialService = new ShippingSerialService(unity);
        }

        /// <summary>
        /// The order data set with SetRelatedData, else the cached order data of the context.
        /// </summary>
        protected ShippingOrderRelatedData RelatedData => _relatedData ?? (_relatedData = _unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheShippingOrderRelatedData>());

        /// <summary>
        /// Turning auto-commit off lets several scans write through the same unit of work and be
        /// committed together by the caller.
        /// </summary>
        public void SetIsAutoCommit(bool isAutoCommit)
        {
            _isAutoCommit = isAutoCommit;
        }

        protected void Commit()
        {
            // Commit is the last step of ScanSerialNos and of both ProcessSerial overloads, so
            // this flag decides whether those calls persist their inserts.
            if (_isAutoCommit)
            {
                _unitofWork.Commit(true);
            }
        }

        public sku Sku
        {
            get
            {
                // Not cached here; each read asks the owner cache with the current owner and SKU
                // ids.
                return _ownerInfo.GetSku(_ownerId, _skuId, false);
            }
        }

        public sku_rule SkuRule
        {
            get
            {
                // Read on each access; SerialRule and SerialRuleShippingType dereference it, so
                // CheckSkuRule runs before them in Scan to turn a missing rule into a business
                // error.
                return _ownerInfo.GetSkuRule(_ownerId, _skuId);
            }
        }

        public serial_rule SerialRule
        {
            get
            {
                if (_serialRule == null)
                {
                    // Cached on first read; Reset clears it for each SetProcessData call.
                    _serialRule = _crud.GetByID<serial_rule>(SkuRule.SERIAL_RULE_ID);
                }
                return _serialRule;
            }
        }

        public serial_rule_shipping_type SerialRuleShippingType
        {
            get
            {
                if (_serialRuleShippingType == null)
                {
                    // Matched by the SKU rule's serial rule id and the order type; a null result
                    // means the property and receiving-record checks are skipped.
                    _serialRuleShippingType = _crud.Get<serial_rule_shipping_type>(n => n.RULE_ID == SkuRule.SERIAL_RULE_ID && n.ORDER_TYPE_SC == _orderType);
                }
                return _serialRuleShippingType;
            }
        }

        public shipping_order ShippingOrder
        {
            get
            {
                if (_shippingOrder == null)
                {
                    // Loaded by _orderId on first read unless SetOrderParam already supplied the
                    // order.
                    _shippingOrder = _crud.GetByID<shipping_order>(_orderId);
                }
                return _shippingOrder;
            }
        }

        public shipping_udf ShippingUdf
        {
            // Reads the UDF row of whichever order was last registered with RelatedData.
            get { return RelatedData.GetUdf(); }
        }

        /// <summary>
        /// Preloads the order so ShippingOrder skips the lookup; Reset keeps it only while its id
        /// equals _orderId, so call this after SetProcessData or with the same order id.
        /// </summary>
        public void SetOrderParam(SCM.WMS7.Model.Models.shipping_order order)
        {
            _shippingOrder = order;
            RelatedData.Register(_shippingOrder);
        }

        /// <summary>
        /// 根据条码条码获取序列号库存
        /// </summary>
        public List<inv_serial> InvSerials
        {
            get
            {
                // Built on first read by handing the current parsed serials, owner and SKU to the
                // inventory sub-service, so reading it before interception and repeat filtering
                // would include serials later dropped.
                if (_invSerials == null)
                {
                    _invSerialService.SetSerialsProcessData(_analyzeSerials, _ownerId, _skuId);
                    _invSerials = _invSerialService.InvSerials;
                }
                return _invSerials;
            }
        }

        /// <summary>
        /// 出库已复核的序列号
        /// </summary>
        public List<shipping_serial_detail_history> ShippedSerials
        {
            get
            {
                if (_shippedSerials == null)
                {
                    // In the "ShippingSerialDetailHistory" mode any history record of these
                    // serials for the same owner and SKU counts, across all orders; otherwise the
                    // shipping sub-service looks them up for the current order.
                    if (_options != null
                        && !string.IsNullOrEmpty(_options.JudgeSerialUniqueMode)
                        && _options.JudgeSerialUniqueMode == "ShippingSerialDetailHistory")
                    {
                        _shippedSerials = _crud.GetQueryableByQuery<shipping_serial_detail_history>(n => _analyzeSerials.Contains(n.SERIAL_NO) && n.SKU_ID == _skuId && n.OWNER_ID == _ownerId).ToList();
                    }
                    else
                    {
                        _shippingSerialService.SetProcessData(_orderId, _ownerId, _skuId);
                        _shippingSerialService.SetSerailData(_analyzeSerials);
                        _shippedSerials = _shippingSerialService.ShippedSerials;
                    }
                }
                return _shippedSerials;
            }
        }

        /// <summary>
        /// 获取解析后的序列号
        /// </summary>
        public List<string> AnalyzeSerials
        {
            get
            {
                return _analyzeSerials;
            }
        }

        /// <summary>
        /// 获取序列号解析值
        /// </summary>
        public SerialNOQueryDTO SerialQuery
        {
            get
            {
                return _serialQuery;
            }
        }

        /// <summary>
        /// 获取拦截的序列号
        /// </summary>
        public List<string> InterceptSerials
        {
            get
            {
                return _interceptSerials;
            }
        }

        /// <summary>
        /// 获取已存在的序列号
        /// </summary>
        public List<string> ExistSerials
        {
            get
            {
                return _existSerials;
            }
        }

        /// <summary>
        /// 获取拣货记录
        /// </summary>
        public List<shipping_pick_detail> PickDetails
        {
            get
            {
                return _pickDetails;
            }
        }

        public PropertyInfo InvGroupProp
        {
            get
            {
                // Resolved by reflection on inv_serial; stays null when no group field is set or
                // no property has that name, and a null value turns grouping off everywhere.
                if (_invGroupProp == null && !string.IsNullOrEmpty(_groupField))
                {
                    _invGroupProp = typeof(inv_serial).GetProperty(_groupField);
                }
                return _invGroupProp;
            }
        }

        public void SetProcessData(string orderId, string orderType, string ownerId, string skuId, string checkType = null, bool isNoCanRepeatScan = false, string suitCodeId = null)
        {
            // The passed order type and owner are stored first but are replaced below by the
            // values on the loaded order; if the order is missing both become null.
            _orderId = orderId;
            _orderType = orderType;
            _ownerId = ownerId;
            _skuId = skuId;
            _checkType = checkType;
            _isNoCanRepeatScan = isNoCanRepeatScan;

            // Must run before the order reads below; it clears the per-scan caches and cached
            // rules, drops a cached order of another id, and keeps the options.
            Reset();

            // Registering the id makes ShippingUdf and other related-data reads refer to this
            // order; replace RelatedData with SetRelatedData before this call, not after.
            RelatedData.Register(_orderId);
            _orderType = ShippingOrder?.ORDER_TYPE_SC;
            _ownerId = ShippingOrder?.OWNER_ID;
            _suitCodeId = suitCodeId;
        }

        private void Reset()
        {
            //新增查询SerialQuery之前应该先重置
            _analyzeSerials = null;
            _invSerials = null;
            _shippedSerials = null;
            _interceptSerials = null;
            _existSerials = null;
            _pickDetails = null;
            _groupField = null;
            _invGroupProp = null;
            _udf = null;
            _serialRule = null;
            _serialRuleShippingType = null;
            if (_shippingOrder != null && _shippingOrder.SHIPPING_ORDER_ID != _orderId)
            {
                _shippingOrder = null;
            }
        }

        protected bool IsSimulateSerial()
        {
            // True only when the order exists and its UDF field SO_UDF23 is "Y"; Scan then treats
            // the barcode like an all-zero serial and writes no serial records.
            return ShippingOrder != null && "Y" == ShippingUdf.SO_UDF23;
        }

        /// <summary>
        /// 序列号扫描
        /// </summary>
        /// <param name="serialNo"></param>
        public virtual void Scan(string serialNo, string skuProperty, string checkCode, bool processSerial = true, bool isAssignSerialShip = false)
        {
            // Configuration checks run before parsing: order, SKU rule, serial rule, then the
            // scanned property. CheckSkuRule must precede CheckSerialRule because SerialRule
            // dereferences SkuRule.
            var startTime = DateTime.Now;

            //校验设置
            CheckOrderExist();
            CheckSkuRule();
            CheckSerialRule();
            CheckSerialRuleShippingTypeSkuProperty(skuProperty);

            //解析验证序列号信息
            _serialQuery = GetSerialByBarcode(serialNo);
            LogEx.LogInfo($"ScanSerialAndShippedBySku-a、解析验证序列号耗时{(DateTime.Now - startTime).TotalMilliseconds}ms");

            // Quantity-only path: no serial lists are set and no records are written; only the
            // parsed count is checked against picked quantity. For example, a count of 5 with 3
            // picked throws.
            if (_serialQuery.IsAllZero || IsSimulateSerial())
            {
                //全0序列号保证拣货不为0

                startTime = DateTime.Now;
                //拣货记录
                BuildPickDetail(skuProperty);
                decimal pickedQty = _pickDetails.Sum(n => n.PICKED_QTY) ?? 0m;
                LogEx.LogInfo($"ScanSerialAndShippedBySku-全0序列号：验证拣货数量,耗时{(DateTime.Now - startTime).TotalMilliseconds}ms");

                if (_serialQuery.SERIAL_NO_COUNT > pickedQty)
                {
                    throw new BusinessException($"发货数量{_serialQuery.SERIAL_NO_COUNT}大于可发货数量{pickedQty.ToString("F0")}");
                }
            }
            else
            {
                // From here the parsed lists are narrowed step by step, and each later check sees
                // only the serials still left.
                _analyzeSerials = _serialQuery.SERIAL_NO_LIST;
                _serialEntities = _serialQuery.SerialList;

                startTime = DateTime.Now;
                // Assign-serial shipping requires a single-line order and every parsed serial
                // matched to an assigned serial before interception runs.
                if (isAssignSerialShip)
                {
                    //需要验证有没有分配序列号
                    CheckOrderDetailSingle();

                    CheckMatchAssignSerial();
                }

                //序列号拦截
                ProcessInterceptSerial();
                LogEx.LogInfo($"ScanSerialAndShippedBySku-b、序列号拦截,耗时{(DateTime.Now - startTime).TotalMilliseconds}ms");

                //过滤重复序列号
                startTime = DateTime.Now;
                ProcessRepeatSerial();
                LogEx.LogInfo($"ScanSerialAndShippedBySku-c、重复性检验,耗时{(DateTime.Now - startTime).TotalMilliseconds}ms");

                // Checks and processing run only when some serials survive interception and repeat
                // filtering; with none left the scan ends in an error.
                if (_serialEntities.Count > 0)
                {
                    startTime = DateTime.Now;
                    //是否已复核验证
                    CheckSerialShipped();
                    LogEx.LogInfo($"ScanSerialAndShippedBySku-d、验证序列号是否发货,耗时{(DateTime.Now - startTime).TotalMilliseconds}ms");

                    startTime = DateTime.Now;
                    //拣货数量验证
                    BuildPickDetail(skuProperty);
                    // BuildPickDetail must come first because the quantity check sums the pick
                    // lines it leaves in _pickDetails.
                    CheckSerialShippedQty(skuProperty);
                    LogEx.LogInfo($"ScanSerialAndShippedBySku-e、验证拣货数量,耗时{(DateTime.Now - startTime).TotalMilliseconds}ms");

                    startTime = DateTime.Now;
                    //库存验证
                    CheckSerialRuleShippingTypeReceivingRecord();
                    LogEx.LogInfo($"ScanSerialAndShippedBySku-f、验证库存,耗时{(DateTime.Now - startTime).TotalMilliseconds}ms");

                    startTime = DateTime.Now;
                    //校验码验证
                    CheckSkuCheckCode(checkCode);
                    LogEx.LogInfo($"ScanSerialAndShippedBySku-g、验证货品校验码,耗时{(DateTime.Now - startTime).TotalMilliseconds}ms");

                    // With processSerial false the scan only validates; the caller can then use
                    // GeneratePickInfo and the four-argument ProcessSerial with the state left
                    // here.
                    if (processSerial)
                    {
                        startTime = DateTime.Now;
                        //序列号处理
                        ProcessSerial(serialNo, skuProperty, checkCode);
                        LogEx.LogInfo($"ScanSerialAndShippedBySku-处理序列号,耗时{(DateTime.Now - startTime).TotalMilliseconds}ms");
                    }
                }
                else
                {
                    // The query is replaced before throwing; the error names intercepted serials
                    // first, then serials already recorded, and otherwise the raw barcode.
                    _serialQuery = new SerialNOQueryDTO();
                    if (_interceptSerials.Any())
                    {
                        throw new BusinessException(string.Format(C.R("Processor_Serial_000036"), string.Join(",", _interceptSerials)));
                    }

                    if (_existSerials.Any())
                    {
                        throw new BusinessException(string.Format(C.R("Processor_Serial_000037"), string.Join(",", _existSerials)));
                    }

                    throw new BusinessException(string.Format(C.R("Processor_Serial_000038"), serialNo));
                }

                // Writes the filtered lists back so SerialQuery exposes only the serials that
                // passed, which GeneratePickInfo and ProcessSerial read later.
                _serialQuery.SERIAL_NO_LIST = _analyzeSerials;
                _serialQuery.SerialList = _serialEntities;
            }
        }

        /// <summary>
        /// 获取拣货信息
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> GeneratePickInfo()
        {
            // Needs state from a prior Scan: _pickDetails from BuildPickDetail and the parsed
            // count in _serialQuery. An empty dictionary means nothing to allocate.
            int oneQty = 1;

            //序列号只处理一个货品的单品的情况
            if (_pickDetails == null || _pickDetails.Count == 0)
            {
                return new Dictionary<shipping_pick_detail, decimal>();
            }

            decimal shipQty = GetShipedQty();
            if (shipQty == 0)
            {
                return new Dictionary<shipping_pick_detail, decimal>();
            }

            var dictionary = new Dictionary<shipping_pick_detail, decimal>();
            // For rule "GS1" the whole quantity goes to one pick line; for other rules it is
            // spread over lines in list order.
            if (SerialRule != null && SerialRule.SERIAL_RULE_ID == "GS1")
            {
                //GS1 单品无外箱的情况需特殊处理
                if (SerialQuery.SerialList.First().PACK_QTY == oneQty)
                {
                    var skuModle = Sku;
                    pack_detail caseModle = _crud.Get<pack_detail>(x => x.PACK_ID == skuModle.PACK_ID && x.PACK_LEVEL == "3");
                    decimal caseQty = 1;
                    // A missing case pack level or a non-positive quantity keeps caseQty at 1, so
                    // every remainder is 0 and the fallback loop below decides.
                    if (caseModle != null)
                    {
                        if ((caseModle?.PACK_QTY ?? 0) > 0)
                        {
                            caseQty = caseModle?.PACK_QTY ?? 0;
                        }
                    }
                    foreach (var pickInfo in _pickDetails)
                    {
                        //拣货总数不能整除一箱的情况都需要这样处理
                        decimal? remainderQty = pickInfo.PICKED_QTY % caseQty;
                        if (remainderQty > 0 && remainderQty >= shipQty)
                        {
                            dictionary.Add(pickInfo, shipQty);
                            shipQty = 0;
                            break;
                        }

                    }
                }
                // Fallback: the first line whose picked quantity covers the whole ship quantity;
                // if no single line does, the result stays empty.
                if (dictionary.Count == 0)
                {
                    foreach (var pickInfo in _pickDetails)
                    {
                        if (pickInfo.PICKED_QTY >= shipQty)
                        {
                            dictionary.Add(pickInfo, shipQty);
                            shipQty = 0;
                            break;
                        }
                    }
                }
            }
            else
            {
                // Greedy split. Example: ship 5 over lines picked 3 and 4 gives 3 to the first and
                // 2 to the second, then stops at zero.
                foreach (var pickInfo in _pickDetails)
                {
                    if (shipQty > 0)
                    {
                        decimal pickQty = CommonMethod.GetDecValue(pickInfo.PICKED_QTY);
                        if (shipQty >= pickQty)
                        {
                            shipQty = CommonMethod.GetDecReduce(shipQty, pickQty);
                        }
                        else
                        {
                            pickQty = shipQty;
                            shipQty = CommonMethod.GetDecReduce(shipQty, pickQty);
                        }
                        dictionary.Add(pickInfo, pickQty);

                        if (shipQty == 0)
                        {
                            break;
                        }
                    }
                }
            }
            return dictionary;
        }

        private decimal GetShipedQty()
        {
            // Zero when no scan has been parsed, which makes GeneratePickInfo return an empty
            // result.
            if (_serialQuery == null)
            {
                return 0m;
            }
            return _serialQuery.SERIAL_NO_COUNT;
        }

        /// <summary>
        /// 解析序列号条码(按货主、货品的条码规则, 见 BaseInfoService.GetSerialByBarcode)
        /// </summary>
        protected SerialNOQueryDTO GetSerialByBarcode(string serialNo)
        {
            // Uses the owner taken from the loaded order, so SetProcessData must run first.
            return _unity.Resolve<SCM.WMS7.Service.IService.IBaseInfoService>().GetSerialByBarcode(_ownerId, _skuId, serialNo);
        }

        /// <summary>
        /// 指定序列号发货只适用于单行出库单: 订单有多行时报错
        /// </summary>
        protected void CheckOrderDetailSingle()
        {
            if (_crud.GetQueryableByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == _orderId, false).Count() > 1)
            {
                throw new BusinessException(C.R("出库订单" + _orderId + "不是单行订单,不能指定序列号发货"));
            }
        }

        /// <summary>
        /// 序列号拦截(发货作业拦截类型): 被拦截的序列号记入 InterceptSerials, 并从本次扫描中剔除
        /// </summary>
        protected void ProcessInterceptSerial()
        {
            // The intercept service receives the current parsed serials, order, SKU and the
            // shipping intercept type; a null result is treated as no interception.
            var interceptService = _unity.Resolve<SCM.WMS7.Service.IService.IInvSerialManagerService>();
            interceptService.SetParam(_analyzeSerials, _orderId, _orderType, new List<string> { _skuId }, _ownerId, SysCodeSetting.SHIPPING_SERIAL_INTERCEP_TTYPE);
            _interceptSerials = interceptService.SerialInterceptProcess() ?? new List<string>();
            if (_interceptSerials.Count > 0)
            {
                // Intercepted serials are removed from both lists so they stay in step; the
                // removed ones remain listed in InterceptSerials.
                _analyzeSerials = _analyzeSerials.Except(_interceptSerials).ToList();
                _serialEntities = _serialEntities.Where(n => _analyzeSerials.Contains(n.SERIAL_NO)).ToList();
            }
        }

        /// <summary>
        /// 验证指定的序列号是否匹配分配的
        /// </summary>
        protected void CheckMatchAssignSerial()
        {
            // Counts detail UDF rows of this order whose SOD_UDF9 holds one of the parsed serials;
            // the count must equal the number of parsed serials. Example: 3 parsed and 2 matching
            // rows throws.
            int matchCount = _crud.GetQueryableByQuery<shipping_detail_udf>(n => n.SHIPPING_ORDER_ID == _orderId && AnalyzeSerials.Contains(n.SOD_UDF9)).Count();
            if (matchCount != AnalyzeSerials.Count)
            {
                throw new BusinessException(C.R("出库订单" + _orderId + ",解析后的序列号" + string.Join(",", AnalyzeSerials) + "和指定的序列号不匹配,指定序列号发货失败"));
            }
        }

        protected void ProcessRepeatSerial()
        {
            // Set to an empty list first so Scan can read it even when the repeat check is off.
            _existSerials = new List<string>();
            if (!_isNoCanRepeatScan)
            {
                return;
            }

            // Reads ShippingOrder, so the order must exist; Scan runs CheckOrderExist earlier.
            // Without a wave the search covers this order only.
            if (string.IsNullOrWhiteSpace(ShippingOrder.WAVE_ID))
            {
                _existSerials = _crud.GetQueryableByQuery<shipping_serial_detail_history>(n => n.SHIPPING_ORDER_ID == _orderId && _analyzeSerials.Contains(n.SERIAL_NO)).Select(p=>p.SERIAL_NO).ToList();
            }
            else
            {
                // With a wave, serials recorded on any order of the same wave count as repeats.
                var shippingOrderIds = _crud.GetQueryableByQuery<shipping_order>(n => n.WAVE_ID == ShippingOrder.WAVE_ID).Select(p=>p.SHIPPING_ORDER_ID).ToList();
                _existSerials = _crud.GetQueryableByQuery<shipping_serial_detail_history>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && _analyzeSerials.Contains(n.SERIAL_NO)).Select(p => p.SERIAL_NO).ToList();
            }

            //过滤存在的序列号
            if (_existSerials.Count > 0)
            {
                // The lists are trimmed, and then the scan ends with an error naming every
                // repeated serial.
                _analyzeSerials = _analyzeSerials.Except(_existSerials).ToList();
                _serialEntities = _serialEntities.Where(n => _analyzeSerials.Contains(n.SERIAL_NO)).ToList();

                if (_existSerials.Any())
                {
                    throw new BusinessException(C.R("序列号" + string.Join(",", _existSerials) + ",重复扫描"));
                }
            }
        }

        /// <summary>
        /// 给序列号集合生成拣货信息（无需转化为Session）
        /// </summary>
        /// <param name="invSerials"></param>
        public virtual void ScanSerialNos(List<inv_serial> invSerials, bool isIgnoreSkuProperty = false, string serialNo = "")
        {
            // Entry point for inventory serial rows instead of a barcode: there is no parsing,
            // interception or repeat filtering, and each serial counts as a pack of 1.
            // SetProcessData must already have set the order and SKU.
            if (invSerials == null || invSerials.Count == 0)
            {
                throw new ArgumentNullException("invSerials", C.R("序列号库存为空"));
            }

            _invSerials = invSerials;
            _analyzeSerials = invSerials.Select(n => n.SERIAL_NO).ToList();
            _serialEntities = invSerials.Select(s => new SerialEntity() { SERIAL_NO = s.SERIAL_NO, PACK_QTY = 1 }).ToList();
            string[] skuProperties = null;
            if (isIgnoreSkuProperty)
            {
                // An empty property list skips the property check and the lot filter in
                // BuildPickDetail, and lets the quantity check count recorded serials of any
                // property.
                skuProperties = new string[0];
            }
            else
            {
                skuProperties = invSerials.Select(n => n.SKU_PROPERTY).Distinct().ToArray();
            }
            try
            {
                if (!isIgnoreSkuProperty)
                {
                    CheckSerialRuleShippingTypeSkuProperty(skuProperties);
                }

                //是否已复核验证
                CheckSerialShipped();
                //拣货数量验证
                BuildPickDetail(skuProperties);
                CheckSerialShippedQty(skuProperties);
                //库存验证
                CheckSerialRuleShippingTypeReceivingRecord();

                // Compares only the first inventory serial's SKU with the current SKU.
                CheckSkuMatch();

                var record = new List<shipping_serial_detail_history>();

                foreach (var serial in invSerials)
                {
                    string serial_ = serial.SERIAL_NO;
                    var shippedSerialModel = ShippedSerials.FirstOrDefault(n => n.SERIAL_NO == serial_);
                    if (shippedSerialModel != null)
                    {
                        throw new BusinessException(C.R($"序列号:{serial_}已经复核过了"));
                    }

                    var model = new shipping_serial_detail_history();
                    // Changes the passed-in inventory object in place before it is mapped into the
                    // record.
                    serial.SERIAL_STATUS = 50;

                    //按属性分组
                    if (InvGroupProp != null)
                    {
                        string propValue = Convert.ToString(InvGroupProp.GetValue(serial));//如果这里无法获取需要通过reflection解析这个实体
                        if (!string.IsNullOrEmpty(propValue))
                        {
                            model.SERIAL_NO_GROUP = propValue;
                        }
                    }

                    // The inventory row takes the order's owner before mapping, so the record
                    // carries the order's owner as well.
                    if (serial.OWNER_ID != ShippingOrder.OWNER_ID)
                    {
                        serial.OWNER_ID = ShippingOrder.OWNER_ID;
                    }
                    WmsAutoMapper.Mapper.Map(serial, model);

                    if (_udf != null)
                    {
                        model.Extend(_udf, "SSHD_");
                    }

                    //特殊数据处理

                    if (!string.IsNullOrEmpty(serialNo))
                    {
                        //传料箱条码
                        if (serial.SERIAL_NO == serialNo || serial.LOT_ATTR04 == serialNo)
                        {
                            model.SSHD_UDF8 = "N";  //记录为通过料箱分批
                        }
                    }


                    //基本
                    model.WH_ID = CommonMethod.GetWhGid(_unity);
                    model.SHIPPING_ORDER_ID = _orderId;
                    model.SERIAL_GUID = Guid.NewGuid().ToString("N");
                    model.SKU_PROPERTY = serial.SKU_PROPERTY;
                    model.SHIPPING_SERIAL_STATUS = 10;

                    // Every record takes the order line of the first remaining pick line.
                    if (!StringHelper.IsEmpty(_pickDetails))
                    {
                        var pickSample = _pickDetails.FirstOrDefault();
                        model.ORDER_LINE_ID = CommonMethod.GetDecValue(pickSample.ORDER_LINE_ID);
                    }
                    model.SERIAL_FROM = serial.SERIAL_FROM;

                    _baseService.AutoFillModelData(model);
                    record.Add(model);
                }

                if (record.Any())
                {
                    // One batch insert for all records, followed by Commit, which persists only
                    // when auto-commit is on.
                    _crud.BatchInsert(record.ToArray());
                }
                Commit();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        protected void CheckSkuMatch()
        {
            // Skipped when no SKU is set or no inventory serial was found; otherwise a mismatch on
            // the first serial throws.
            if (!string.IsNullOrEmpty(_skuId) && InvSerials.Count > 0 && InvSerials.First().SKU_ID != _skuId)
            {
                throw new BusinessException(C.R($"复核货品[{_skuId}]和序列号对应的货品[{InvSerials.First().SKU_ID}]不符"));
            }
        }

        protected void CheckLpnMatch()
        {
            // Distinct non-empty LPN ids of the inventory serials; each must appear on at least
            // one pick line of this order. Example: LPNs A and B with picks only on A throws and
            // names B.
            var lpnIds = InvSerials.Where(n => !string.IsNullOrEmpty(n.LPN_ID.GetRealString())).Select(n => n.LPN_ID).Distinct().ToList();
            if (lpnIds.Count > 0)
            {
                var lpnPickIds = _crud.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == _orderId && lpnIds.Contains(n.LPN_ID)).Select(n => n.LPN_ID).Distinct().ToList();

                // Each distinct LPN must appear on at least one pick line of this order; those that
                // don't are listed in the error.
                if (lpnPickIds.Count != lpnIds.Count)
                {
                    var lpnLeftIds = lpnIds.Except(lpnPickIds).ToList();
                    throw new BusinessException(C.R($"复核托盘[{string.Join(",", lpnLeftIds)}]和分配托盘不符合"));
                }
            }
        }

        /// <summary>
        /// 检验订单是否不存在
        /// </summary>
        public void CheckOrderExist()
        {
            // Reading ShippingOrder here also loads and caches the order for the later checks.
            if (ShippingOrder == null)
            {
                throw new BusinessException(C.R("出库订单[" + _orderId + "]不存在"));
            }

        }
        /// <summary>
        /// 检验SkuRule
        /// </summary>
        public void CheckSkuRule()
        {
            // Three outcomes fail: no SKU rule, serial flag "Y" without a serial rule id, or
            // serial flag not "Y".
            if (SkuRule == null)
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000040"),
                        _ownerId, _skuId));
            }

            if (SkuRule.IS_SERIAL == "Y")
            {
                if (string.IsNullOrEmpty(SkuRule.SERIAL_RULE_ID))
                {
                    throw new BusinessException(string.Format(C.R("Processor_Serial_000041"), _ownerId, _skuId));
                }
            }
            else
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000042"), _ownerId, _skuId));
            }
        }

        protected void CheckSkuCheckCode(string checkCode)
        {
            // Applies only when the SKU rule requires a check code; a required code with no
            // positive length configured always fails.
            if (SkuRule != null && SkuRule.IS_CHECK_CODE == "Y")
            {
                if (SkuRule.CHECK_CODE_LENGTH.HasValue && SkuRule.CHECK_CODE_LENGTH.Value > 0)
                {
                    if (string.IsNullOrEmpty(checkCode))
                    {
                        throw new BusinessException(string.Format(C.R("Processor_Serial_000043"),
                            _ownerId, _skuId));
                    }

                    // Example with length 4: "A1B2" passes, "A1B" fails on length, and "A1-2"
                    // fails because only ASCII letters and digits are allowed.
                    if (checkCode.Length != SkuRule.CHECK_CODE_LENGTH.Value)
                    {
                        throw new BusinessException(string.Format(C.R("Processor_Serial_000044"),
                            _ownerId, _skuId));
                    }
                    if (!Regex.Match(checkCode, @"^[A-Za-z0-9]+$").Success)
                    {
                        throw new BusinessException(string.Format(C.R("Processor_Serial_000044"),
                            _ownerId, _skuId));
                    }
                }
                else
                {
                    throw new BusinessException(string.Format(C.R("Processor_Serial_000045"),
                            _ownerId, _skuId));
                }
            }
        }

        /// <summary>
        /// 检验SerialRule
        /// </summary>
        public void CheckSerialRule()
        {
            // Reads SerialRule, which looks the rule up by the SKU rule's serial rule id.
            if (SerialRule == null)
            {
                throw new BusinessException(C.R("Processor_Serial_000046"));
            }
        }
        /// <summary>
        /// 检验出库订单的货品属性和具体扫描的一致
        /// </summary>
        public void CheckSerialRuleShippingTypeSkuProperty(params string[] skuPropertys)
        {
            // Only when a property list is configured: every scanned property must appear exactly
            // in the comma-separated list, with no trimming. Example: configured "A,B" and scanned
            // "C" throws.
            if (SerialRuleShippingType != null && !string.IsNullOrEmpty(SerialRuleShippingType.SKU_PROPERTY))
            {
                var illegalSkuProperty = skuPropertys.Except(SerialRuleShippingType.SKU_PROPERTY.Split(',')).ToArray();
                if (illegalSkuProperty.Length > 0)
                {
                    throw new BusinessException(C.R($"货品[{_skuId}]的货品属性[{string.Join(",", illegalSkuProperty)}]和序列号出库类型货品属性[{SerialRuleShippingType.SKU_PROPERTY}]不匹配"));
                }
            }
        }

        /// <summary>
        /// 序列号是否已经复核了
        /// </summary>
        protected void CheckSerialShipped()
        {
            //是否允许多次扫描设置
            if (ShippedSerials.Count > 0)
            {
                var shippedSerialNos = ShippedSerials.Select(n => n.SERIAL_NO).ToList();
                if (_options != null
                    && !string.IsNullOrEmpty(_options.JudgeSerialUniqueMode)
                    && _options.JudgeSerialUniqueMode == "ShippingSerialDetailHistory")
                {
                    throw new BusinessException(C.R("序列号[" + string.Join(",", shippedSerialNos) + "]在发货记录中存在,重复扫描"));
                }
                else
                {
                    throw new BusinessException(string.Format(C.R("Processor_Serial_000048"), _orderId, _skuId, string.Join(",", shippedSerialNos)));
                }
            }
        }

        /// <summary>
        /// 序列号数量不大于拣货数量、已复核数
        /// </summary>
        protected void CheckSerialShippedQty(params string[] skuProperties)
        {
            // Direct shipping options skip the quantity check entirely.
            if (_options != null && _options.IsDirectyShipped)
            {
                return;
            }
            // Allowed quantity is the picked total minus what is already recorded as New for this
            // order and SKU, leaving out the serials now being scanned. Example: picked 10,
            // recorded 6, scanning a pack of 5 throws because 5 exceeds 4.
            decimal pickQty = _pickDetails.Sum(n => n.PICKED_QTY) ?? 0m;

            decimal totalShippedQty = 0m;
            // One property must match exactly; several match any of them; an empty list counts
            // recorded serials of every property.
            if (skuProperties.Length == 1)
            {
                string skuProperty = skuProperties[0];
                totalShippedQty = GetSerialRelatedShipedQty(
                    _crud.GetQueryableByQuery<shipping_serial_detail_history>(d => d.SHIPPING_ORDER_ID == _orderId && d.SKU_ID == _skuId &&
                    d.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New &&
                    d.SKU_PROPERTY.Equals(skuProperty) &&
                    !_analyzeSerials.Contains(d.SERIAL_NO)).ToList());
            }
            else
            {
                var tmp = _crud.GetQueryableByQuery<shipping_serial_detail_history>(d => d.SHIPPING_ORDER_ID == _orderId
                && d.SKU_ID == _skuId &&
                           d.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New &&
                          !_analyzeSerials.Contains(d.SERIAL_NO));
                if (skuProperties.Length > 0)
                {
                    tmp = tmp.Where(d => skuProperties.Contains(d.SKU_PROPERTY));
                }
                totalShippedQty = GetSerialRelatedShipedQty(tmp.ToList());
            }

            var canShipQty = pickQty - totalShippedQty;

            //当前的序列号数
            decimal serialQty = 0;
            // With grouping on, the current quantity comes from inventory serials; otherwise from
            // parsed pack quantities, where a pack of 0 or none counts as 1.
            if (InvSerials.Count > 0 && InvGroupProp != null)
            {
                serialQty = GetSerialRelatedShipedQty(InvSerials);
            }
            else
            {
                serialQty = _serialEntities.Sum(n => n.PACK_QTY.GetValueOrDefault() == 0 ? 1m : n.PACK_QTY.GetValueOrDefault());
            }

            if (serialQty > canShipQty)
            {
                throw new BusinessException(C.R("发货数量" + serialQty.ToString("F0") + "大于可发货数量" + canShipQty.ToString("F0")));
            }
        }

        /// <summary>
        /// 获取实发数量
        /// </summary>
        /// <param name="invSerails"></param>
        /// <returns></returns>
        public decimal GetSerialRelatedShipedQty(List<inv_serial> invSerails)
        {
            decimal shipedQty = 0m;
            // The parameter decides only whether anything is counted; the grouping itself runs
            // over the InvSerials property through a compiled accessor for the group property.
            if (invSerails.Count > 0 && InvGroupProp != null)
            {
                //序列号相关的数量
                var expression = new DefaultLambdaExpression<inv_serial>();
                expression.Append(InvGroupProp.Name);
                var func = expression.GetExpression<string>().Compile();

                // Serials with an empty group value each add their pack quantity (0 counts as 1);
                // a non-empty group adds its first serial's pack quantity once. Example: three
                // serials grouped "C1" with pack 10 plus two ungrouped with pack 0 gives 10 + 2 =
                // 12.
                foreach (var serials in InvSerials.GroupBy(func))
                {
                    //当序列属性分组不存在时每箱装一个计一个
                    shipedQty += string.IsNullOrEmpty(serials.Key) ? serials.Sum(n => n.PACK_QTY.GetValueOrDefault() == 0 ? 1m : n.PACK_QTY.GetValueOrDefault()) : serials.First().PACK_QTY.GetValueOrDefault() == 0 ? 1m : serials.First().PACK_QTY.GetValueOrDefault();
                }
            }

            return shipedQty;
        }

        /// <summary>
        /// 获取实发数量
        /// </summary>
        /// <param name="shippingSerails"></param>
        /// <returns></returns>
        public decimal GetSerialRelatedShipedQty(List<shipping_serial_detail_history> shippingSerails)
        {
            decimal shipedQty = 0m;

            //序列号相关的数量
            foreach (var serials in shippingSerails.GroupBy(n => n.SERIAL_NO_GROUP))
            {
                //当序列属性分组不存在时每箱装一个计一个
                shipedQty += string.IsNullOrEmpty(serials.Key) ? serials.Sum(n => n.PACK_QTY.GetValueOrDefault() == 0 ? 1m : n.PACK_QTY.GetValueOrDefault()) : serials.First().PACK_QTY.GetValueOrDefault() == 0 ? 1m : serials.First().PACK_QTY.GetValueOrDefault();
            }

            return shipedQty;
        }

        /// <summary>
        /// 构建拣货
        /// </summary>
        /// <param name="skuProperties"></param>
        public void BuildPickDetail(params string[] skuProperties)
        {
            // Picked lines of this order and SKU that are not cancelled or closed and have a
            // picked quantity above zero.
            int[] invalidStatus = { CommonStatus.Cancelled, CommonStatus.Closed };

            _pickDetails = _crud.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == _orderId && !invalidStatus.Contains(n.ORDER_STATUS_SC) && n.PICKED_QTY > 0 && n.SKU_ID == _skuId).ToList();


            // With properties given, only lines whose lot has a lot attribute row for this SKU
            // with one of those properties are kept.
            if (_pickDetails.Count > 0 && skuProperties.Length > 0)
            {
                var lotIds = _pickDetails.Select(n => n.LOT).Distinct().ToArray();

                var lotModleQuery = _crud.GetQueryableByQuery<lot_attribute>(n => lotIds.Contains(n.LOT) && skuProperties.Contains(n.SKU_PROPERTY) && n.SKU_ID == _skuId);
                if (_options!=null)
                {
                    // BOM shipping keeps lots with LOT_ATTR01 set, equal to the suit code when one
                    // is given; otherwise only lots without LOT_ATTR01 are kept. Null options add
                    // no filter.
                    if (_options.IsBomShipped)
                    {
                        lotModleQuery = lotModleQuery.Where(n => !string.IsNullOrEmpty(n.LOT_ATTR01));

                        if(!string.IsNullOrEmpty(_suitCodeId))
                        {
                            lotModleQuery=lotModleQuery.Where(n=>n.LOT_ATTR01==_suitCodeId);
                        }
                    }
                    else
                    {
                        lotModleQuery = lotModleQuery.Where(n => string.IsNullOrEmpty(n.LOT_ATTR01));
                    }
                }
                var validLotIds = lotModleQuery.Select(n => n.LOT).ToList();

                // The list is filtered only when some lot failed the query; when every lot is
                // valid it stays as loaded.
                if (validLotIds.Count != lotIds.Length)
                {
                    //过滤掉属性不符的记录
                    _pickDetails = _pickDetails.Where(n => validLotIds.Contains(n.LOT)).ToList();
                }
            }
        }

        /// <summary>
        /// 获取拣货记录
        /// </summary>
        /// <param name="skuProperty"></param>
        /// <returns></returns>
        public virtual List<shipping_pick_detail> GetPickDetails(string skuProperty)
        {
            // Rebuilds only when the list is missing or empty, so a non-empty list from an earlier
            // build is returned even for another property.
            if (_pickDetails == null || !_pickDetails.Any())
            {
                BuildPickDetail(skuProperty);
            }

            return _pickDetails;
        }

        /// <summary>
        /// 检验出库订单的上架校验、扫描校验是否通过
        /// </summary>
        protected void CheckSerialRuleShippingTypeReceivingRecord()
        {
            // Runs only when the receiving-record check is on, and then RF checks use the scan
            // flag while other check types use the shipping flag.
            if (SerialRuleShippingType != null && SerialRuleShippingType.IS_RECEIVING_RECORD_CHECK == "Y")
            {
                if (_checkType == "RF" ?
                    SerialRuleShippingType.IS_SCAN_CHECK == "Y" :
                    SerialRuleShippingType.IS_SHIPPING_CHECK == "Y")
                {
                    var serials = InvSerials;
                    List<string> illegalSerial;
                    // Every parsed serial must exist in inventory. Example: 3 parsed and 2 found
                    // throws and names the missing one; when all are found, each must have status
                    // 10.
                    if (serials.Count != _analyzeSerials.Count)
                    {
                        var illegalSerialString = string.Join(",", _analyzeSerials.Except(serials.Select(n => n.SERIAL_NO)));
                        throw new BusinessException(string.Format(C.R("Processor_Serial_000050"), illegalSerialString));
                    }
                    else
                    {
                        illegalSerial = serials.Where(n => !n.SERIAL_STATUS.Equals(10)).Select(n => n.SERIAL_NO).ToList();
                        if (illegalSerial.Count > 0)
                        {
                            throw new BusinessException(string.Format(C.R("Processor_Serial_000051"), string.Join(",", illegalSerial)));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 用于简单虚拟发货场景（核价扫描暂时用不到）
        /// </summary>
        /// <param name="serialNo"></param>
        public void ProcessSerial(string serialNo, string skuProperty, string checkCode, Dictionary<shipping_pick_detail, decimal> pickInfos)
        {
            // Expects a prior Scan with processSerial false and allocations from GeneratePickInfo;
            // returns without writing when no serials are left.
            if (_serialEntities == null || _serialEntities.Count == 0)
            {
                return;
            }

            var shippingHistories = new List<shipping_serial_detail_history>();
            var serialList = SerialQuery.SerialList;


            // Only inventory serials of the current SKU and owner are updated, mapped and later
            // removed.
            var invSerialList = InvSerials.Where(n => n.SKU_ID == _skuId && n.OWNER_ID == _ownerId).ToArray();
            var serialRule = SerialRule;

            var whId = CommonMethod.GetWhGid(_unity);
            // Lot attributes of the allocated lots are loaded once and copied into records that
            // take fields from a pick line.
            var lotIds = pickInfos.Keys.Select(n => n.LOT).Distinct().ToList();
            var lotModelList = _crud.GetByQuery<lot_attribute>(n => lotIds.Contains(n.LOT));

            var now = DateTime.Now;
            var user = UserContext.GetLoginUser();

            //一个货品拣货信息对应多个序列号(例外情况GS1单品扫描除外)
            foreach (var serial in serialList)
            {
                var invSerialModel = invSerialList.FirstOrDefault(n => n.SERIAL_NO == serial.SERIAL_NO);

                var shippingSerialModel = new shipping_serial_detail_history();

                // A serial found in inventory is copied from its row; otherwise the record is
                // filled from the parsed barcode with the current SKU and owner.
                if (invSerialModel != null)
                {
                    invSerialModel.SERIAL_STATUS = 60;
                    WmsAutoMapper.Mapper.Map(invSerialModel, shippingSerialModel);
                }
                else
                {
                    shippingSerialModel.SERIAL_NO = serial.SERIAL_NO;
                    shippingSerialModel.SKU_ID = _skuId;
                    shippingSerialModel.IS_EDI_SYNC_FLG = "N"; //序列号上都加上外部添加
                    shippingSerialModel.PACK_QTY = serial.PACK_QTY;
                    shippingSerialModel.EXTERNAL_LOT = serial.EXTERNAL_LOT;
                    shippingSerialModel.EXPIRE_DATE = serial.EXPIRE_DATE;
                    shippingSerialModel.CARTON_NUMBER = serial.CARTON_NO;
                    //序列号装箱时取的主机厂的属性
                    shippingSerialModel.OWNER_ID = _ownerId;
                }

                //除了各业务环节字段
                shippingSerialModel.WH_ID = whId;
                shippingSerialModel.SHIPPING_ORDER_ID = _orderId;
                shippingSerialModel.SERIAL_GUID = CommonMethod.GenerateGUID();
                shippingSerialModel.SKU_PROPERTY = skuProperty;
                shippingSerialModel.SHIPPING_SERIAL_STATUS = 10;

                //将原始序列号的值存储下来
                shippingSerialModel.ORIGINAL_SERIAL_NO = shippingSerialModel.SERIAL_NO;
                //特殊仓库需要解析的话
                shippingSerialModel.SSHD_UDF1 = checkCode;
                shippingSerialModel.FROM_SERIAL_NO = serialNo;
                // GS1 records also keep the pack quantity in SSHD_UDF2 and the rule marker in
                // SSHD_UDF3.
                if (serialRule.SERIAL_RULE_ID == "GS1")
                {
                    shippingSerialModel.SSHD_UDF3 = "GS1";
                    shippingSerialModel.SSHD_UDF2 = serial.PACK_QTY.ToString();//GS1装箱数量比较重要
                    shippingSerialModel.EXTERNAL_LOT = serial.EXTERNAL_LOT;
                }
                shippingSerialModel.CREATED_DATE = now;
                shippingSerialModel.CREATED_BY = user.UserID;
                shippingSerialModel.UPDATED_DATE = now;
                shippingSerialModel.UPDATED_BY = user.UserID;
                shippingHistories.Add(shippingSerialModel);
            }

            var tmp = new List<string>();
            //重要:GS1单品没外箱的情况，还是得有没有外箱的情况
            if (serialRule.SERIAL_RULE_ID == "GS1" && serialList.Count == 1 && pickInfos.Sum(n=>n.Value) == serialList.First().PACK_QTY)
            {
                var pick = pickInfos.First().Key;
                var lotModel = lotModelList.FirstOrDefault(n => n.LOT == pick.LOT);
                var history = shippingHistories.First();
                // Pick line fields and lot attributes are copied only when the record has no SKU
                // name yet.
                if (string.IsNullOrEmpty(history.SKU_NAME))
                {
                    pick.NonMap(history);

                    if (lotModel != null)
                    {
                        history.Extend(lotModel);
                    }
                }

                history.SDH_GUID = pick.PICK_ID;
                history.ORDER_LINE_ID = pick.ORDER_LINE_ID.Value;
                history.SHIPPING_SERIAL_STATUS = ShippingOrderSerialStatus.Shipped;
                history.ClearInDtoUserInfo();

                //自动填充字段
                history.AutoFillModelData(_unity);
                tmp.Add(history.SERIAL_NO);
            }
            else
            {
                foreach (var pickInfo in pickInfos)
                {
                    var pick = pickInfo.Key;
                    decimal qty = pickInfo.Value;
                    var lotModel = lotModelList.FirstOrDefault(n => n.LOT == pick.LOT);

                    // Records still marked New for the pick's SKU are attached largest pack first;
                    // packs bigger than the remaining quantity are skipped. Example: quantity 12
                    // with packs 10, 5 and 2 takes 10, skips 5, takes 2 and stops at 0.
                    foreach (var history in shippingHistories.Where(n => n.SKU_ID == pick.SKU_ID && n.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New).OrderByDescending(n => n.PACK_QTY).ToList())
                    {
                        if (qty < history.PACK_QTY)
                        {
                            continue;
                        }
                        if (string.IsNullOrEmpty(history.SKU_NAME))
                        {
                            pick.NonMap(history);

                            if (lotModel != null)
                            {
                                history.Extend(lotModel);
                            }
                        }

                        history.SDH_GUID = pick.PICK_ID;
                        history.ORDER_LINE_ID = pick.ORDER_LINE_ID.Value;
                        history.SHIPPING_SERIAL_STATUS = ShippingOrderSerialStatus.Shipped;
                        history.ClearInDtoUserInfo();

                        //自动填充字段
                        history.AutoFillModelData(_unity);
                        tmp.Add(history.SERIAL_NO);

                        qty -= history.PACK_QTY.GetValueOrDefault();
                        if (qty == 0)
                        {
                            break;
                        }
                    }
                }
            }

            // All records are inserted, including any left unattached, and the matched inventory
            // rows are removed before Commit.
            _crud.BatchInsert(shippingHistories.ToArray());
            _unitofWork.DataContext.inv_serial.RemoveRange(invSerialList);
            Commit();
        }

        /// <summary>
        /// 序列号处理,生成发货序列号记录
        /// </summary>
        public void ProcessSerial(string serialNo, string skuProperty, string checkCode)
        {

            // Writes one history record per remaining parsed serial without attaching pick lines
            // or removing inventory rows.
            var shippingHistories = new List<shipping_serial_detail_history>();

            var now = DateTime.Now;
            var user = UserContext.GetLoginUser();

            foreach (var serial in _serialEntities)
            {
                // Serials already present in ShippedSerials get no new record.
                if (ShippedSerials.FirstOrDefault(n => n.SERIAL_NO == serial.SERIAL_NO) != null)
                {
                    continue;
                }

                var inv = InvSerials.FirstOrDefault(n => n.SERIAL_NO == serial.SERIAL_NO);


                var shippingSerialModel = new shipping_serial_detail_history();

                if (inv != null)
                {
                    // The found inventory object is changed in place before mapping; its row is
                    // not removed here.
                    inv.SERIAL_STATUS = 60;
                    WmsAutoMapper.Mapper.Map(inv, shippingSerialModel);
                }
                else
                {
                    shippingSerialModel.SERIAL_NO = serial.SERIAL_NO;
                    shippingSerialModel.SKU_ID = _skuId;
                    shippingSerialModel.IS_EDI_SYNC_FLG = "N"; //序列号上都加上外部添加
                    shippingSerialModel.PACK_QTY = serial.PACK_QTY;
                    shippingSerialModel.EXTERNAL_LOT = serial.EXTERNAL_LOT;
                    shippingSerialModel.EXPIRE_DATE = serial.EXPIRE_DATE;
                    shippingSerialModel.CARTON_NUMBER = serial.CARTON_NO;
                    //序列号装箱时取的主机厂的属性
                    shippingSerialModel.OWNER_ID = _ownerId;
                }

                //除了各业务环节字段
                shippingSerialModel.WH_ID = CommonMethod.GetWhGid(_unity);
                shippingSerialModel.SHIPPING_ORDER_ID = _orderId;
                shippingSerialModel.SERIAL_GUID = Guid.NewGuid().ToString("N");

                shippingSerialModel.SKU_PROPERTY = skuProperty;
                shippingSerialModel.SHIPPING_SERIAL_STATUS = 10;

                //将原始序列号的值存储下来
                shippingSerialModel.ORIGINAL_SERIAL_NO = shippingSerialModel.SERIAL_NO;
                //特殊仓库需要解析的话
                shippingSerialModel.SSHD_UDF1 = checkCode;
                shippingSerialModel.FROM_SERIAL_NO = serialNo;
                if (SerialRule.SERIAL_RULE_ID == "GS1")
                {
                    shippingSerialModel.SSHD_UDF3 = "GS1";
                    shippingSerialModel.SSHD_UDF2 = serial.PACK_QTY.ToString();//GS1装箱数量比较重要
                    shippingSerialModel.EXTERNAL_LOT = serial.EXTERNAL_LOT;
                }

                shippingSerialModel.CREATED_DATE = now;
                shippingSerialModel.CREATED_BY = user.UserID;
                shippingSerialModel.UPDATED_DATE = now;
                shippingSerialModel.UPDATED_BY = user.UserID;

                // The record is filled and added to the batch inserted below, which Commit
                // persists when auto-commit is on.
                _baseService.AutoFillModelData(shippingSerialModel);
                shippingHistories.Add(shippingSerialModel);
            }
            _crud.BatchInsert(shippingHistories.ToArray());
            Commit();
        }

        /// <summary>
        /// Call after SetProcessData, because Reset clears the group field and the cached property.
        /// </summary>
        public void SetGroupField(string group)
        {
            _groupField = group;
        }

        /// <summary>
        /// Call after SetProcessData, because Reset clears the UDF settings.
        /// </summary>
        public void SetUdf(UDFSettingDTO udf)
        {
            _udf = udf;
        }

        /// <summary>
        /// Replaces the lazily resolved related data; call before SetProcessData or SetOrderParam
        /// so the order is registered on this object.
        /// </summary>
        public void SetRelatedData(ShippingOrderRelatedData relatedData)
        {
            _relatedData = relatedData;
        }

        /// <summary>
        /// Kept across SetProcessData calls until replaced.
        /// </summary>
        public void SetOptions(SerialOptions options)
        {
            _options = options;
        }
    }
}
