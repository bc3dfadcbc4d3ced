/*
 * Manages inventory serial-number rows (inv_serial) for one owner and SKU context at a time.
 * Callers first set context with Init, SetProcessData or SetSerialsProcessData, then run a check
 * or a state change. Loaded rows are cached in _invSerials through the InvSerials property, which
 * queries by serial number and narrows by owner or SKU according to a per-owner system setting;
 * Reset clears that cache and the rule caches whenever new input is set. Pick and review move
 * serials from New to WaitingShipping, cancelling moves them back to New, and shipping deletes
 * them, each after checks that throw BusinessException naming the offending serials. Because this
 * state lives in instance fields, each result depends on what the previous set call left behind.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using Quantum.FrameWorkCore.ExceptionEx;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Processor.Serial
{
    /// <summary>
    /// Rule lookups (sku_rule, serial_rule) decide per SKU whether serial entry is required. Status
    /// updates are applied to loaded, in-memory entities and are not committed here; only Delete
    /// commits, through _unitofWork.
    /// </summary>
    public class InvSerialService
    {
       
        protected readonly IWmsWorkContext _unity;
        protected readonly BaseService _baseService;
        protected readonly CacheOwnerInfo _ownerInfo;
        protected readonly CrudRepositoryBase _crud;
        protected readonly UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Separate unit of work used by Create (Insert) and Shipping (Delete), unlike _unitofWork,
        /// which Delete commits directly.
        /// </summary>
        private readonly UnitOfWorkWrap<scmwmsContext> _newUnitofWork;

        public InvSerialService(IWmsWorkContext unity)
        {
            _unity = unity;
            _baseService = new BaseService();
            _ownerInfo = unity.Resolve<CacheOwnerInfo>();
            _crud = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _newUnitofWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            // AutoFillModelData on this instance is called for every entity that Generate, Pick,
            // Reveiw, Move and the rollback touch.
            fillDataService = _baseService;
        }


        #region [变量区]

        private string _ownerId;
        private string _skuId;
        /// <summary>
        /// SKU list used only by the multi-SKU members (SkuRules, SerialRules,
        /// GetSkuSerialProperty, GetReceiptSkuProperty); _skuId drives the single-SKU path.
        /// </summary>
        private List<string> _skuIds;
        private string _serialBusinessType;
        /// <summary>
        /// Serial numbers supplied by the caller; _invSerials holds the rows loaded for them, and
        /// the two are compared by count in the checks.
        /// </summary>
        private List<string> _analyzeSerials;
        private List<serial_rule> _serialRules;
        private serial_rule _serialRule;
        private serial_rule_shipping_type _serialRuleShippingType;
        private serial_rule_receipt_type _serialRuleReceiptType;
        private List<inv_serial> _invSerials;
        private owner _owner;
        private BaseService fillDataService;
        /// <summary>
        /// When true, InvSerials drops Shipped rows after loading; nothing in the class sets it
        /// back to false.
        /// </summary>
        private bool isUsingNewService=false;
        /// <summary>
        /// When true, CheckInvSerialExists and CheckInvSerialCanShipping return without checking;
        /// the pick, move and cancel status checks still run.
        /// </summary>
        private bool isNotCheckInvSerialStatus = false;

        #endregion

        #region [属性区]

        public void UsingNewService()
        {
            isUsingNewService = true;
        }

        /// <summary>
        /// Sets up the multi-SKU context; _skuId is left as it was, so a later single-SKU call
        /// still sees the old value.
        /// </summary>
        public void SetProcessData(string ownerId, List<string> skuIds, string serialBusinessType = null)
        {
            _ownerId =ownerId ;
            _skuIds = skuIds;
            _serialBusinessType = serialBusinessType;
            Reset();
        }

        /// <summary>
        /// Clears the cached rows and rules so the next property read queries again;
        /// _serialRuleShippingType, _serialRuleReceiptType and the owner/SKU fields are kept.
        /// </summary>
        private void Reset()
        {
            _serialRules = null;
            _serialRule = null;
            _invSerials = null;
            _analyzeSerials = null;
        }

        /// <summary>
        /// 是否允许重复Set
        /// </summary>
        public bool IsAllowRepeatRegister
        {
            get;
            set;
        }


       

        /// <summary>
        /// 是否过滤SerialFrom,有时候需要查询虚拟序列号
        /// </summary>
        public bool IsNotFilterSerialFrom { get; set; }



        public void SetSerialsProcessData(List<string> analyzeSerials, string ownerId = null, string skuId = null, string serialBusinessType = null)
        {
            // The shortcut compares the list by reference, not by content, and ignores
            // serialBusinessType: passing the same List object with the same owner and SKU keeps
            // the cached rows, while a new list with equal items reloads.
            if (IsAllowRepeatRegister && _analyzeSerials != null && _analyzeSerials == analyzeSerials && _ownerId == ownerId && _skuId == skuId)
            {
                return;
            }
            Reset();
            _ownerId = ownerId;
            _skuId = skuId;
            _analyzeSerials = analyzeSerials;
            _serialBusinessType = serialBusinessType;
        }

        /// <summary>
        /// Injects rows already loaded by the caller without calling Reset, so owner, SKU and rule
        /// caches stay from the previous context and InvSerials will not query as long as the list
        /// is non-empty.
        /// </summary>
        public void SetSerialsProcessData(List<string> analyzeSerials, List<inv_serial> invSerials)
        {
            _invSerials = invSerials;
            _analyzeSerials = analyzeSerials;

        }

        /// <summary>
        /// A non-zero status first narrows the cached rows to that status, and the narrowed list
        /// replaces the cache for later calls. The count is then compared with the input: for
        /// example 5 requested and 4 matching rows throws, naming the serial the rows lack and,
        /// when set, the owner and SKU.
        /// </summary>
        public void CheckInvSerial(int status = 0)
        {
            if (status != 0)
            {
                _invSerials = InvSerials.Where(n => n.SERIAL_STATUS == status).ToList();
            }
            if (InvSerials.Count != _analyzeSerials.Count)
            {
                var ownerSkuDesc = string.Empty;
                if (!string.IsNullOrWhiteSpace(_ownerId))
                {
                    ownerSkuDesc += string.Format(C.R("Processor_Serial_000020"), _ownerId);
                }
                if (!string.IsNullOrWhiteSpace(_skuId))
                {
                    ownerSkuDesc += string.Format(C.R("Processor_Serial_000021"), _skuId);
                }
                throw new BusinessException(string.Format(C.R("Processor_Serial_000022"), ownerSkuDesc, string.Join(",", _analyzeSerials.Except(_invSerials.Select(n => n.SERIAL_NO)))));
            }
        }

        public List<inv_serial> InvSerials
        {
            get
            {
                // An empty list also enters this branch, but BuildInvSerialByUniqueLevel only
                // queries when _invSerials is null, so an empty cache stays empty until Reset.
                if (_invSerials == null || !_invSerials.Any())
                {
                    BuildInvSerialByUniqueLevel();
                    if (isUsingNewService)
                    {
                        _invSerials = _invSerials.Where(n => n.SERIAL_STATUS != InvSerialStatus.Shipped).ToList(); //查询出库序列号的时候会查询历史数据，需要过滤
                    }
                    // A PACK_QTY of 0 is stored back as 1 on the cached entities, so MatchLot sums
                    // treat each such serial as one unit.
                    _invSerials.Where(w => 0==w.PACK_QTY).ForEach(f => { f.PACK_QTY = 1; });
                }
                return _invSerials;
            }
        }

        /// <summary>
        /// Throws if any loaded row has a status other than the given one; rows that were never
        /// found do not trigger it.
        /// </summary>
        public void CheckSerialStatus(int status)
        {
            var noExistSerials = InvSerials.Where(n => n.SERIAL_STATUS != status);
            if (noExistSerials.Count() > 0)
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000023"), string.Join(",", noExistSerials.Select(n => n.SERIAL_NO))));
            }
        }
        public List<string> AnalyzeSerials
        {
            get { return _analyzeSerials; }
        }




        public List<sku_rule> SkuRules
        {
            // Queried through the owner cache on each read, not stored in this class; _skuIds must
            // be set or ToArray fails on null.
            get { return _ownerInfo.GetSkuRules(_ownerId, _skuIds.ToArray()); }
        }

        public owner Owner
        {
            get
            {
                return _ownerInfo.GetOwner(_ownerId, false);
            }
        }

        public void CheckOwnerSerialControl()
        {
            if (string.IsNullOrWhiteSpace(Owner.SERIAL_CONTROL))
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000024"), Owner.OWNER_ID));
            }
        }
        public List<serial_rule> SerialRules
        {
            get
            {
                // Only a non-empty result is cached; if no rules match, every read queries again.
                if (_serialRules == null || _serialRules.Count == 0)
                {
                    var serialRuleIds = SkuRules.Select(n => n.SERIAL_RULE_ID).Distinct();
                    _serialRules = _crud.GetByQuery<serial_rule>(n => serialRuleIds.Contains(n.SERIAL_RULE_ID));
                }
                return _serialRules;
            }
        }
        public sku_rule SkuRule
        {
            get
            {
                // Depends on _skuId, so Init or SetSerialsProcessData must have supplied it; a
                // null rule makes SerialRule fail on SERIAL_RULE_ID.
                return _ownerInfo.GetSkuRule(_ownerId, _skuId);
            }
        }
        public serial_rule SerialRule
        {
            get
            {
                // Cached until the next Reset clears it.
                if (_serialRule == null)
                {
                    _serialRule = _crud.GetByID<serial_rule>(SkuRule.SERIAL_RULE_ID);
                }
                return _serialRule;
            }
        }
       
        #endregion

        #region [方法区]

        public List<Quantum.FrameWorkCore.WebUI.SelectOption> SearchSerialRule(string ownerId, string skuId)
        {
            var listKey = new List<Quantum.FrameWorkCore.WebUI.SelectOption>();
            // Only rules flagged IS_SERIAL = Y with a rule id count; the result is an empty list
            // when none exist, and options are ordered by rule id.
            var listSkuRule = _crud.GetByQuery<sku_rule>(n => n.OWNER_ID == ownerId && n.SKU_ID == skuId && n.IS_SERIAL == "Y" && n.SERIAL_RULE_ID != null, false);
            if (listSkuRule.Count() > 0)
            {
                var serialRuleIds = listSkuRule.Select(n => n.SERIAL_RULE_ID).Distinct();
                var listSerialRule = _crud.GetByQuery<serial_rule>(n => serialRuleIds.Contains(n.SERIAL_RULE_ID), false);
                listKey = listSerialRule.Select(n => new Quantum.FrameWorkCore.WebUI.SelectOption() { KeyA = n.SERIAL_RULE_ID, text = n.SERIAL_RULE_NAME, Value = n.SERIAL_RULE_ID }).OrderBy(n => n.KeyA).ToList();
            }
            return listKey;
        }

        /// <summary>
        /// A SKU is marked Y only when its sku_rule is serial-controlled with a rule id, the
        /// serial_rule exists, and _serialBusinessType appears in that rule's comma-separated
        /// SERIAL_BUSINESS list; a blank business type always yields N.
        /// </summary>
        public List<SkuSerialProperty> GetSkuSerialProperty()
        {
            var listSkuSerialProperty = new List<SkuSerialProperty>();
            var isSerial = string.Empty;
            foreach (var skuId in _skuIds)
            {
                var skuRule = SkuRules.FirstOrDefault(n => n.OWNER_ID == _ownerId && n.SKU_ID == skuId && "Y" == n.IS_SERIAL && !string.IsNullOrWhiteSpace(n.SERIAL_RULE_ID));
                isSerial = "N";
                if (skuRule != null)
                {
                    var serialRule = SerialRules.FirstOrDefault(n => n.SERIAL_RULE_ID == skuRule.SERIAL_RULE_ID);
                    // Matching is exact per item: SERIAL_BUSINESS "A,B" splits into "A" and "B",
                    // but "A, B" yields " B" with a leading space, which does not match "B".
                    if (serialRule != null && !string.IsNullOrWhiteSpace(_serialBusinessType) && GetSerialBusiness(serialRule.SERIAL_BUSINESS).Contains(_serialBusinessType))
                    {
                        isSerial = "Y";
                    }
                }
               
                listSkuSerialProperty.Add(new SkuSerialProperty() { OwnerId = _ownerId, SkuId = skuId, IsSerial = isSerial });
            }
            return listSkuSerialProperty;
        }

        /// <summary>
        /// 入库是否需要录入序列号特性
        /// </summary>
        /// <returns></returns>
        public List<SkuSerialProperty> GetReceiptSkuProperty()
        {
            var listSkuSerialProperty = new List<SkuSerialProperty>();
            var isSerial = string.Empty;
            foreach (var skuId in _skuIds)
            {
                var skuRule = SkuRules.FirstOrDefault(n => n.OWNER_ID == _ownerId && n.SKU_ID == skuId);
                isSerial = "N";
                if (skuRule != null && "Y" == skuRule.IS_SERIAL)
                {
                    isSerial = "Y";
                }
              
                listSkuSerialProperty.Add(new SkuSerialProperty() { OwnerId = _ownerId, SkuId = skuId, IsSerial = isSerial });
            }
            return listSkuSerialProperty;
        }

        public List<string> GetSerialBusiness(string serialBusiness)
        {
            if (!string.IsNullOrWhiteSpace(serialBusiness))
            {
                // No trimming or empty-entry removal is done, so "A,,B" produces an empty item
                // between A and B.
                return serialBusiness.Split(',').ToList();
            }
            return new List<string>();
        }

        /// <summary>
        /// 是否序列号货品
        /// </summary>
        /// <returns></returns>
        public bool IsSerialSku()
        {
            // Reads SkuRule up to three times; each read goes through the owner cache.
            return SkuRule != null && "Y" == SkuRule.IS_SERIAL && !string.IsNullOrWhiteSpace(SkuRule.SERIAL_RULE_ID);
        }

        public void CheckPicked()
        {
            // Throws unless every loaded row is WaitingShipping.
            var listInvSerial = InvSerials.Where(n => n.SERIAL_STATUS != InvSerialStatus.WaitingShipping).ToList();
            if (listInvSerial.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("InvSerialService_Check1"), string.Join(", ", listInvSerial.Select(n => n.SERIAL_NO))));
            }
        }

        public List<inv_serial> Search(SearchParameters searchParameter)
        {
            return _crud.GetByPage<inv_serial>(searchParameter).ToList();
        }

        /// <summary>
        /// Deletes in batches of 1000 scoped to owner and SKU, committing each batch before
        /// building the next, so a failure part way leaves earlier batches already committed. For
        /// example, 2500 serials gives 2500 % 1000 = 500 &gt; 0, so loop = 2 + 1 = 3 batches of
        /// 1000, 1000 and 500; exactly 1000 serials stay at loop = 1.
        /// </summary>
        public void Delete(List<string> serialList,string ownerId,string skuId)
        {
            if (serialList.Count==0)
            { 
                return;
            }
            var loop = 1;
            if (serialList.Count > 1000)
            {
                loop = serialList.Count % 1000 > 0 ? serialList.Count / 1000+1 : serialList.Count / 1000; 
            }
            for (int i = 0; i < loop; i++)
            {
              var tmp=serialList.Skip(i* 1000).Take(1000).ToList();
                if (tmp.Any())
                {
                    _crud.BatchDelete<inv_serial>(n => tmp.Contains(n.SERIAL_NO) && n.OWNER_ID == ownerId && n.SKU_ID == skuId);
                    _unitofWork.Commit(true);
                }
            }
        }

        public List<shipping_serial_detail_history> GetOutSerialNoByCartonNos(string orderId,List<string> cartonNos)
        {
            return this._crud.GetByQuery<shipping_serial_detail_history>(a => a.SHIPPING_ORDER_ID == orderId && cartonNos.Contains(a.CARTON_NO));
        }

        #region 新服务

        public void BuildInvSerialByUniqueLevel()
        {
            if (_invSerials == null)
            {
                _invSerials = new List<inv_serial>();
                // The SYS-10156 setting for this owner chooses the scope below: OWNER filters by
                // owner, SKU filters by owner and SKU, and any other value keeps every row found
                // by serial number.
                var uniqueLevel = CacheSysSetting.GetSettingValue(_unity, "SYS-10156", _ownerId);
                if (_analyzeSerials == null || !_analyzeSerials.Any())
                {
                    // The empty list assigned above remains in _invSerials when this throws.
                    throw new BusinessException(C.R("InvSerialService_Check2"));
                }
                _invSerials = _crud.GetByIDs<inv_serial>(s => s.SERIAL_NO, _analyzeSerials);
                if (!IsNotFilterSerialFrom)
                {
                    // Rows whose SERIAL_FROM is "Shipping" are excluded unless
                    // IsNotFilterSerialFrom is set.
                    _invSerials = _invSerials.Where(s => s.SERIAL_FROM!= "Shipping").ToList();
                }
                
                switch (uniqueLevel)
                {
                    case "OWNER":
                        if (string.IsNullOrEmpty(_ownerId))
                        {
                            throw new BusinessException(C.R("InvSerialService_Check3"));
                        }
                        _invSerials = _invSerials.Where(s => s.OWNER_ID == _ownerId).ToList();
                        break;
                    case "SKU":
                        if (string.IsNullOrEmpty(_ownerId) || string.IsNullOrEmpty(_skuId))
                        {
                            throw new BusinessException(C.R("InvSerialService_Check4"));
                        }
                        _invSerials = _invSerials.Where(s => s.OWNER_ID == _ownerId && s.SKU_ID == _skuId).ToList();
                        break;
                    default:
                        break;
                }
            }
        }

        public void SetIsNotCheckInvSerialStatus(bool isNotCheckInvSerialStatus)
        {
            this.isNotCheckInvSerialStatus = isNotCheckInvSerialStatus;
        }

        public List<inv_serial> GetInvSerials()
        {
            return _invSerials ?? new List<inv_serial>();
        }

        public List<inv_serial> GetInvSerials(List<string> serialNos)
        {
            // The result has one entry per input serial in the same order, with null for serials
            // not in the cache; nothing is queried.
            return serialNos.Select(n => GetInvSerial(n)).ToList();
        }

        public inv_serial GetInvSerial(string serialNo)
        {
            if (_invSerials == null ||  _invSerials.Count == 0)
            {
                return null;
            }
            return _invSerials.FirstOrDefault(n => n.SERIAL_NO == serialNo);
        }

        /// <summary>
        /// Extra condition applied by Get; it persists on the instance until SetFilter is called
        /// again.
        /// </summary>
        private Expression<Func<inv_serial, bool>> filter;

        /// <summary>
        /// 设置查询额外条件
        /// </summary>
        /// <param name="filter"></param>
        public void SetFilter(Expression<Func<inv_serial, bool>> filter)
        {
            this.filter = filter;
        }

        public inv_serial Get(string serialNo)
        {
           // Queries the database directly and ignores the _invSerials cache and the unique-level
           // scope.
           var  result= _crud.GetQueryableByQuery<inv_serial>(a => a.SERIAL_NO == serialNo);
            if (filter != null)
            {
                result = result.Where(filter);
            }
            return result.FirstOrDefault();
        }

        /// <summary>
        /// 更新用户自定义字段
        /// </summary>
        public void UpdateUdf(UDFSettingDTO udf)
        {
            // Reading InvSerials here loads the rows if they are not cached yet, so
            // _analyzeSerials must already be set.
            if (udf!=null && InvSerials != null)
            {
                foreach (var num in InvSerials)
                {
                    num.Extend(udf, "SERIAL_");
                }
            }
        }
        /// <summary>
        /// Throws if any loaded row already has the given status.
        /// </summary>
        public void CheckInvSerialUnique(int status)
        {
            var invSerials = InvSerials.Where(n => n.SERIAL_STATUS == status);
            if (invSerials.Any())
            {
                throw new BusinessException(string.Format(C.R("InvSerialService_Check5"), string.Join(", ", invSerials.Select(n => n.SERIAL_NO))));
            }
        }

        /// <summary>
        /// Any row found that is not Shipped counts as a duplicate, so a serial can be registered
        /// again only after it has shipped.
        /// </summary>
        public void CheckInvSerialUnique()
        {
            var invSerials = InvSerials.Where(n => n.SERIAL_STATUS!= InvSerialStatus.Shipped).ToArray();
            if (invSerials.Length > 0)
            {
                
                throw new BusinessException(string.Format(C.R("InvSerialService_Check5"), string.Join(", ", invSerials.Select(n => n.SERIAL_NO))));
            }
        }

        /// <summary>
        /// Sets context without Reset, so cached rows and rules from earlier input remain.
        /// </summary>
        public void Init(string ownerId, string skuId)
        {
            _ownerId = ownerId;
            _skuId = skuId;
        }

        /// <summary>
        /// 新建库存序列号: 序列号不能已存在, 按序列号明细生成(新建状态)后经工作单元写入
        /// </summary>
        public void Create(List<SerialDetail> serials)
        {
            CheckSerialUnique(serials);
            _newUnitofWork.Insert(Generate(serials));
        }

        private List<inv_serial> Generate(List<SerialDetail> serials)
        {
            // ToDictionary throws on a repeated SERIAL_NO in the input, so duplicates within one
            // batch fail before anything is inserted.
            var serials2 = serials.ToDictionary(n => n.SERIAL_NO, n => n);
            var result = WmsAutoMapper.Mapper.Map<List<SerialDetail>, List<inv_serial>>(serials);
            result.ForEach(n =>
            {
                // LOT, INV and UDF values are copied onto the mapped entity; UDF fields get the
                // "SERIAL_" prefix, and an existing SERIAL_GUID is kept.
                n.Extend(serials2[n.SERIAL_NO].LOT, string.Empty);
                n.Extend(serials2[n.SERIAL_NO].INV, string.Empty);
                var udf = serials2[n.SERIAL_NO].UDF;
                if (udf != null)
                {
                    n.Extend(udf, "SERIAL_");
                }
                if (string.IsNullOrEmpty(n.SERIAL_GUID))
                {
                    n.SERIAL_GUID = GenrateId();
                }
                n.SERIAL_STATUS = CommonStatus.New;
                fillDataService.AutoFillModelData(n);
            });
            return result;
        }

        private string GenrateId()
        {
            return CommonMethod.GenerateGUID();
        }
        private void CheckSerialUnique(List<SerialDetail> serials)
        {
            // Replaces the current input with the new serial numbers, so after Create the cache
            // holds the lookup result for them, not the inserted rows.
            SetSerialsProcessData(serials.Select(s => s.SERIAL_NO).ToList(), _ownerId, _skuId);
            CheckInvSerialUnique();
        }

        /// <summary>
        /// Groups the loaded serials by a key built from the given fields, then for each lot takes
        /// serials from the same key group, largest PACK_QTY first, until the lot's quantity is
        /// covered. With no fields, or no rows, the result is empty.
        /// </summary>
        public Dictionary<inv_serial, SerialLot> MatchLot(List<SerialLot> lots, List<string> serialNos, params string[] fields)
        {
            var result = new Dictionary<inv_serial, SerialLot>();
            SetSerialsProcessData(serialNos, _ownerId, _skuId);
            CheckInvSerialExists(serialNos);
            if (fields.Length > 0 && InvSerials.Count > 0)
            {
                // key为属性名拼接的key
                var serialKeyValues = new Dictionary<string, List<inv_serial>>();
                foreach (var serial in InvSerials)
                {
                    var key = CommonMethod.GenerateUniqueKey<inv_serial>(serial, fields);
                    if (!serialKeyValues.ContainsKey(key))
                    {
                        serialKeyValues.Add(key, new List<inv_serial>());
                    }
                    serialKeyValues[key].Add(serial);
                }
                foreach (var serialLot in lots)
                {
                    var key = CommonMethod.GenerateUniqueKey(serialLot.Lot, fields);
                    if (serialKeyValues.ContainsKey(key))
                    {
                        var existsSerialByKey = serialKeyValues[key];
                        // 1.计算存在的序列号需要匹配的数量
                        var matchQty = Math.Min(existsSerialByKey.Sum(n => n.PACK_QTY) ?? 0, Convert.ToDecimal(serialLot.SerialQty));
                        if (matchQty == 0)
                        {
                            continue;
                        }
                        // 2. 选择出相对最优的匹配组合
                        var result2 = existsSerialByKey.Where(n => n.PACK_QTY <= matchQty).OrderByDescending(n => n.PACK_QTY).ToList();
                        var matchedSerails = new List<inv_serial>();
                        foreach (var serial in result2)
                        {
                            if (serial.PACK_QTY <= matchQty)
                            {
                                result.Add(serial, serialLot);
                                matchedSerails.Add(serial);
                                matchQty = CommonMethod.GetDecReduce(matchQty, serial.PACK_QTY);
                                if (matchQty == 0)
                                {
                                    break;
                                }
                            }
                        }
                        // RemoveAll is applied to the group with the matched serials, so later
                        // lots with the same key work on what remains; Dictionary.Add above would
                        // throw if the same serial were added twice.
                        existsSerialByKey.RemoveAll(matchedSerails);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Requires every requested serial to exist, belong to the current owner and SKU, and be
        /// New before all are set to WaitingShipping.
        /// </summary>
        public void Pick(List<string> serialNos)
        {
            SetSerialsProcessData(serialNos, _ownerId, _skuId);
            // serialNos里存在得到loginSerial序列号集合中
            CheckInvSerialExists(serialNos);
            CheckInvSerialSkuMatch();
            // 序列号对象里所有序列号必须都是正常状态
            CheckInvSerialCanPick();
            InvSerials.ForEach(n =>
            {
                n.SERIAL_STATUS = InvSerialStatus.WaitingShipping;
                fillDataService.AutoFillModelData(n);
            });
        }

        /// <summary>
        /// 复核序列号
        /// </summary>
        /// <param name="serialNos"></param>
        public void Reveiw(List<string> serialNos)
        {
            SetSerialsProcessData(serialNos, _ownerId, _skuId);
            CheckInvSerialExists(serialNos);
            CheckInvSerialCanPick();
            InvSerials.ForEach(n =>
            {
                n.SERIAL_STATUS = InvSerialStatus.WaitingShipping;
                fillDataService.AutoFillModelData(n);
            });
        }

        /// <summary>
        /// Only non-empty parts of invKey overwrite the row. CASE_ID is written to both CASE_ID and
        /// CARTON_NUMBER unless options.IsIgnoreCase is set; serials must be New.
        /// </summary>
        public void Move(List<string> serialNos,InvKey invKey,InvMoveOptions options=null)
        {
            if (options == null)
            {
                options = new InvMoveOptions();
            }
            SetSerialsProcessData(serialNos, _ownerId, _skuId);
            CheckInvSerialExists(serialNos);
            CheckInvSerialCanPick();
            InvSerials.ForEach(n =>
            {
                if (!string.IsNullOrEmpty(invKey.LOC))
                {
                    n.LOC = invKey.LOC;
                }
                if (!options.IsIgnoreCase && !string.IsNullOrEmpty(invKey.CASE_ID))
                {
                    n.CASE_ID = invKey.CASE_ID;
                    n.CARTON_NUMBER = invKey.CASE_ID;
                }
                if (!string.IsNullOrEmpty(invKey.LPN_ID))
                {
                    n.LPN_ID = invKey.LPN_ID;
                }
                fillDataService.AutoFillModelData(n);
            });
        }

        /// <summary>
        /// 取消复核
        /// </summary>
        /// <param name="serialNos"></param>
        public void CancelReveiw(List<string> serialNos)
        {
            InvserialRollBackOpen(serialNos);
        }

        public void CancelPick(List<string> serialNos)
        {
            InvserialRollBackOpen(serialNos);
        }

        /// <summary>
        /// Loads by serial number directly, bypassing SetSerialsProcessData, the unique-level scope
        /// and the SERIAL_FROM filter, then requires WaitingShipping before setting New. Owner, SKU
        /// and rule caches are not reset.
        /// </summary>
        private void InvserialRollBackOpen(List<string> serialNos)
        {
            _invSerials = _crud.GetByIDs<inv_serial>(s => s.SERIAL_NO, serialNos);
           
            CheckInvSerialExists(serialNos);
            CheckInvSerialCancelPick();
            InvSerials.ForEach(n =>
            {
                n.SERIAL_STATUS = InvSerialStatus.New;
                fillDataService.AutoFillModelData(n);
            });
        }

        public void Shipping(List<string> serialNos)
        {
            SetSerialsProcessData(serialNos, _ownerId, _skuId);
            CheckInvSerialExists(serialNos);
            CheckInvSerialCanShipping();
            // The extra Contains filter limits deletion to serials named in this call, even if the
            // cache holds more.
            var serials = InvSerials.Where(s => serialNos.Contains(s.SERIAL_NO)).ToList();
            _newUnitofWork.Delete(serials);
        }

        public void Move(List<string> serialNos, string toLoc)
        {
            SetSerialsProcessData(serialNos, _ownerId, _skuId);
            CheckInvSerialExists(serialNos);
            CheckInvSerialCanMove();
            InvSerials.ForEach(n =>
            {
                n.LOC = toLoc;
                fillDataService.AutoFillModelData(n);
            });
        }

        public void CheckInvSerialExists(List<string> serialNos)
        {
            if (isNotCheckInvSerialStatus)
            {
                return;
            }
            // Only counts are compared: it throws when fewer rows were found than requested,
            // listing the missing ones; extra rows do not trigger it.
            if (serialNos.Count > InvSerials.Count)
            {
                var notExistSerials = serialNos.Except(InvSerials.Select(n => n.SERIAL_NO)).ToList();
                throw new BusinessException(C.R("序列号[" + string.Join(", ", notExistSerials) + "]不存在"));
            }
        }

        private void CheckInvSerialSkuMatch()
        {
            // A row matches only when both OWNER_ID and SKU_ID equal the context values; a null
            // context value therefore fails every row that has a value.
            var result = InvSerials.Where(n => n.OWNER_ID != _ownerId || n.SKU_ID != _skuId).ToList();
            if (result.Count > 0)
            {
                throw new BusinessException(C.R("序列号[" + string.Join(", ", result.Select(n => n.SERIAL_NO)) +
                    "]货品和当前货品不一致[" + _ownerId + "," + _skuId + "]"));
            }
        }

        private void CheckInvSerialCanShipping()
        {
            if (isNotCheckInvSerialStatus)
            {
                return;
            }
            var result = InvSerials.Where(n => n.SERIAL_STATUS != InvSerialStatus.WaitingShipping).ToList();
            if (result.Count > 0)
            {
                throw new BusinessException(C.R("序列号[" + string.Join(", ", result.Select(n => n.SERIAL_NO)) + "]不是待发货状态"));
            }
        }

        private void CheckInvSerialCanPick()
        {
            var result = InvSerials.Where(n => n.SERIAL_STATUS != InvSerialStatus.New).ToList();
            if (result.Count > 0)
            {
                throw new BusinessException(C.R("序列号[" + string.Join(", ", result.Select(n => n.SERIAL_NO)) + "]不是正常状态"));
            }
        }

        private void CheckInvSerialCanMove()
        {
            CheckInvSerialStatus(InvSerialStatus.New);
        }

        /// <summary>
        /// Accepts a set of allowed statuses; the message lists each status's description from
        /// InvSerialStatus, joined by commas.
        /// </summary>
        private void CheckInvSerialStatus(params int[] status)
        {
            var result = InvSerials.Where(n => !status.Contains(n.SERIAL_STATUS)).ToList();
            if (result.Count > 0)
            {
                throw new BusinessException(C.R("序列号[" + string.Join(", ", result.Select(n => n.SERIAL_NO)) + "]不是" +
                    status.Select(n => n.GetDescription(typeof(InvSerialStatus))).Plain(",") + "状态"));
            }
        }

        /// <summary>
        /// Same rule as CheckInvSerialCanShipping but not skipped by isNotCheckInvSerialStatus.
        /// </summary>
        private void CheckInvSerialCancelPick()
        {
            var result = InvSerials.Where(n => n.SERIAL_STATUS != InvSerialStatus.WaitingShipping).ToList();
            if (result.Count > 0)
            {
                throw new BusinessException(C.R("序列号[" + string.Join(", ", result.Select(n => n.SERIAL_NO)) + "]不是待发货状态"));
            }
        }

        #endregion

    }
    #endregion
}
