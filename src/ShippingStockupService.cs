/*
 * Runs stock-up picking for a wave or for one or more shipping orders from a list of scanned rows,
 * each naming a location, a quantity and optional tracking values. A caller sets the scan data and
 * options through the Set methods and then calls StockupExec. StockupExec takes locks, finds the
 * order or wave and its owner, and checks the input. It then loads the matching inventory and the
 * open stock-up lines and splits each scan's quantity over those lines. Inside one commit it runs
 * allocation, pick, serial, container and optional shipping processors for each order. All of
 * these steps share state through the private fields below, so the steps must run in the order
 * ProcessStockupExec uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Autofac;
using Autofac.Core;
using Dapper;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Consear;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.LogEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Get;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Export.Data;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ParamService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.TMS;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Platform;
using QuantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;
using StockupProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.StockupProcessor;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 订单备货
    /// </summary>
    public partial class ShippingStockupService : ShippingOrderAppService
    {
        /// <summary>
        /// Repository used for every direct lookup in this class: orders, waves, rules, locations,
        /// containers and stock-up rows.
        /// </summary>
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Set only by SetWaveOrder; when it is non-null, SearchSetStockupDatas loads lines by wave
        /// instead of by order, and StockupExec updates this wave afterwards.
        /// </summary>
        private wave _waveData;

        private CacheOwnerInfo _ownerInfo;
        /// <summary>
        /// Detail rows of the owner's stock-up rule plus those of every SKU-specific rule; filtered
        /// by STOCKUP_RULE_ID and by the IS_STOCKUP_* flags when the query conditions are built.
        /// </summary>
        private List<stockup_rule_detail> _stockupRuleDetails;
        /// <summary>
        /// Warehouse settings taken once in InitUnity and passed to the number generator when pick
        /// ids are made.
        /// </summary>
        private WHConfigQueryDTO _whModel;
        /// <summary>
        /// The scanned rows; BuildStockupDatas gives each one a fresh GUID, which is copied into
        /// SSD_UDF9 of every line built from that scan so that later pick details can be traced
        /// back to it.
        /// </summary>
        private List<StockupParamDTO> _searchDatas;
        /// <summary>
        /// Extra scan values applied to every row; its SKU_ID also names the lock scope, and its
        /// LOC the second lock.
        /// </summary>
        private StockupParamDTO _trackingData;
        public List<string> _serialNos { get; set; }

        /// <summary>
        /// Property names of StockupParamDTO that are never used as line-matching conditions and
        /// that are passed on to pick detail generation.
        /// </summary>
        private List<string> _ignoreTrackingField { get; set; }

        private CacheShippingOrderRelatedData shippingRelatedData;
        private owner _owner;
        /// <summary>
        /// SKU id to the stock-up rule that governs it: the SKU's own rule when one exists,
        /// otherwise the owner's rule.
        /// </summary>
        private Dictionary<string, stockup_rule> _skuStockupRuleDic;
        /// <summary>
        /// Inventory rows matching the scans, loaded by SearchSetStockupInvDatas or given through
        /// SetStockupPickDatas; used to generate pick details.
        /// </summary>
        private List<vinventory> _invDatas;

        /// <summary>
        /// Stock-up lines of the order(s) or wave whose STOCKUP_QTY is still above PICKED_QTY;
        /// BuildStockupDatas raises PICKED_QTY on these in-memory copies while it splits
        /// quantities.
        /// </summary>
        private List<shipping_stockup_detail> _stockupDatas;

        private StockupProcessor stockupProc;
        private AllocationProcessor allocationProc;
        private PickProcessor pickProc;
        private ShippingProcessor shippingProc;
        private ShippingContainerService containerService;

        /// <summary>
        /// The rows to execute, one per (scan, line) pair, each carrying this time's quantity in
        /// both STOCKUP_QTY and PICKED_QTY.
        /// </summary>
        private List<shipping_stockup_detail> _stockupExecDatas;

        private SerialServiceNew _serialService;

        /// <summary>
        /// When set, its values are copied onto every built row with a TO_ prefix.
        /// </summary>
        private InvKey toInvKey = null;

        /// <summary>
        /// When true, ByOrderExec also reviews the containers and ships the picked details after
        /// picking.
        /// </summary>
        private bool IsShipping = false;

        private bool OrderPriority = false;//是否根据订单优先级备货
        private string OrderPriorityField = null;//订单优先级排序字段


        private UDFSettingDTO _pickUdfSetting;

        /// <summary>
        /// Fields that a scan may overwrite on the matched lines instead of matching on them;
        /// SetUpdateStockupFields keeps it non-null, and BuildStockupDatas relies on that.
        /// </summary>
        private List<string> _updateStockupFields;

        /// <summary>
        /// Scan to the stored lines it was split over; ProcessUpdateStockupData writes the scan's
        /// update-field values onto these lines.
        /// </summary>
        private Dictionary<StockupParamDTO, List<shipping_stockup_detail>> _updateStockupData;

        private bool _isWave = false;
        /// <summary>
        /// Wave id when _isWave is set; otherwise one order id, or several ids separated by commas.
        /// </summary>
        private string _orderId = null;

        /// <summary>
        /// With a single order id, true restricts SetOrder to SHIPPING_ORDER_ID; false also accepts
        /// the external order id and the SO id.
        /// </summary>
        private bool _isExactMatchOrder = false;

        public ShippingStockupService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            InitUnity();
        }

        /// <summary>
        /// 初始化Unity的各种属性: every dependency comes from the same work context.
        /// </summary>
        private void InitUnity()
        {
            _repo = Unity.Resolve<CrudRepositoryBase>();
            _ownerInfo = Unity.Resolve<CacheOwnerInfo>();
            shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            stockupProc = Unity.Resolve<StockupProcessor>();
            allocationProc = Unity.Resolve<AllocationProcessor>();
            pickProc = Unity.Resolve<PickProcessor>();
            shippingProc = Unity.Resolve<ShippingProcessor>();
            containerService = Unity.Resolve<ShippingContainerService>();
            _serialService = Unity.Resolve<SerialServiceNew>();
            // Warehouse model resolved once per service instance.
            _whModel = CommonMethod.GetWh(Unity);
        }

        /// <summary>
        /// Exposes the order cache so a caller can reuse what this service has registered.
        /// </summary>
        public CacheShippingOrderRelatedData CacheOrderRelatedData => this.shippingRelatedData;

        /// <summary>
        /// Must run before StockupExec: it decides between the wave path and the order path and
        /// supplies the scans. isShip turns on shipping after the pick.
        /// </summary>
        public void SetParam(string orderId, List<StockupParamDTO> searchDatas, StockupParamDTO trackingData, bool isWave = false, bool isShip = false, bool isExactMatchOrder = false)
        {
            _isWave = isWave;
            _orderId = orderId;
            _isExactMatchOrder = isExactMatchOrder;
            _searchDatas = searchDatas;
            _trackingData = trackingData;
            IsShipping = isShip;
        }

        public void SetIgnoreTrackingField(List<string> fields)
        {
            this._ignoreTrackingField = fields;
        }

        /// <summary>
        /// Serial numbers to be picked together with the stock-up; they are used only when the list
        /// is non-empty.
        /// </summary>
        public void SetParam(List<string> serialNos)
        {
            this._serialNos = serialNos;

        }

        public void SetUdfSetting(UDFSettingDTO udfSetting)
        {
            _pickUdfSetting = udfSetting;
        }


        /// <summary>
        /// With isOrderPriority set and a non-empty field name, BuildStockupDatas fills the lines
        /// order by order, sorting the cached orders by priorityField.
        /// </summary>
        public void SetPickPriority(bool isOrderPriority, string priorityField)
        {
            this.OrderPriority = isOrderPriority;
            this.OrderPriorityField = priorityField;
        }

        public void SetToInvKey(InvKey toInvKey)
        {
            this.toInvKey = toInvKey;
        }

        /// <summary>
        /// Null becomes an empty list, so the Any checks on this field in
        /// BuildStockupByUpdateFields, BuildUpdateStockupData and ProcessUpdateStockupData do not
        /// fail on null.
        /// </summary>
        public void SetUpdateStockupFields(List<string> updateStockupFields)
        {
            this._updateStockupFields = updateStockupFields == null ? new List<string>() : updateStockupFields;

        }

        public void SetOrder(string orderid, bool isExactMatchOrder = false)
        {
            shipping_order tempVal = null;
            // The exact match compares only the internal order id. The wide match also compares
            // the external and SO ids, so a scanned customer-facing number still finds the order.
            if (isExactMatchOrder)
            {
                tempVal = _repo.Get<shipping_order>(q => q.SHIPPING_ORDER_ID == orderid, true);
            }
            else
            {
                tempVal = _repo.Get<shipping_order>(q => q.SHIPPING_ORDER_ID == orderid || q.EXTERNAL_ORDER_ID == orderid || q.SO_ID == orderid, true);
            }

            if (tempVal == null)
            {
                // No order matched, so the run stops before any lock on the owner is taken.
                throw new BusinessException(C.R("Outbound_001142"));
            }

            // The order is registered in the cache under its internal id, which the later steps
            // read back through GetOrder.
            shippingRelatedData.Register(tempVal.SHIPPING_ORDER_ID, (Expression<Func<shipping_order_detail, bool>>)null);
            // The owner drives the stock-up rule fallback and the SKU owner id used by the second
            // lock.
            this._owner = this._ownerInfo.GetOwner(tempVal.OWNER_ID);
        }
        public void SetOrder(List<string> orderids)
        {
            var orders = new List<v_shipping_list>();
            // Fill loads the listed orders into the supplied list; only the first order's owner is
            // used, so all listed orders are treated as one owner's.
            this.shippingRelatedData.Fill(orderids, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, orders);
            if (orders == null || !orders.Any())
            {
                throw new BusinessException(C.R("Outbound_001142"));
            }
            this._owner = this._ownerInfo.GetOwner(orders.First().OWNER_ID);
        }

        public void SetWaveOrder(string waveid)
        {
            // Loads the wave and sets _waveData, which switches line loading to the wave and makes
            // StockupExec update this wave afterwards.
            _waveData = _repo.Get<wave>(q => q.WAVE_ID == waveid, true);
            if (_waveData == null)
            {
                throw new BusinessException(C.R("Outbound_001142"));
            }

            this._owner = this._ownerInfo.GetOwner(_waveData.OWNER_ID);
        }

        /// <summary>
        /// Rejects an empty scan list, any scan without a location, and any scan whose PICKED_QTY
        /// is zero or negative, before any data is searched.
        /// </summary>
        private void CheckParam()
        {
            if (this._searchDatas == null || !this._searchDatas.Any())
            {
                throw new BusinessException(C.R("VAS_000147"));
            }

            if (this._searchDatas.Any(a => string.IsNullOrEmpty(a.LOC)))
            {
                throw new BusinessException(C.R("Outbound_001144"));
            }

            if (this._searchDatas.Any(a => a.PICKED_QTY <= 0))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000023"));
            }

        }

        /// <summary>
        /// 校验输入货位: every location the stock-up rows name must exist, since the inventory search
        /// after it looks the stock up by those locations.
        /// </summary>
        private void CheckLocInputSysVal()
        {
            var locs = this._searchDatas.Select(s => s.LOC).Distinct().ToList();
            var existing = _repo.GetQueryableByQuery<location>(l => locs.Contains(l.LOC), false).Select(l => l.LOC).ToList();
            var missing = locs.Except(existing).ToList();
            if (missing.Any())
            {
                throw new BusinessException(string.Format(C.R("SkuManage_000740"), C.R("LOC"), string.Join(",", missing)));
            }
        }

        private void CheckCacheStockupRule()
        {
            // Rebuilt on each run, so rule details from an earlier call do not carry over.
            _stockupRuleDetails = new List<stockup_rule_detail>();

            stockup_rule ownerStockupRule = null;
            // An owner without a rule adds no details here; its SKUs then need rules of their own,
            // or the check at the end throws.
            if (!string.IsNullOrEmpty(this._owner.STOCKUP_RULE_ID))
            {
                ownerStockupRule = _repo.Get<stockup_rule>(q => q.STOCKUP_RULE_ID == _owner.STOCKUP_RULE_ID, true);
                _stockupRuleDetails.AddRange(_repo.GetByQuery<stockup_rule_detail>(q => q.STOCKUP_RULE_ID == _owner.STOCKUP_RULE_ID, true, true));
            }
            List<string> skuIds = new List<string>();
            // The tracking row's SKU is included so that its rule can be found when the conditions
            // are built in GetSearchParameters.
            if (!string.IsNullOrWhiteSpace(_trackingData?.SKU_ID)) skuIds.Add(_trackingData.SKU_ID);
            if (_searchDatas.Any(a => !string.IsNullOrWhiteSpace(a.SKU_ID))) skuIds.AddRange(_searchDatas.Select(s => s.SKU_ID).Distinct().ToList());
            var skus = _ownerInfo.GetSkus(_owner.OWNER_ID, skuIds.Distinct().ToArray());

            var skuRuleDatas = _ownerInfo.GetSkuRules(_owner.OWNER_ID, skuIds.Distinct().ToArray());

            // Rules equal to the owner's rule are left out, because their details were already
            // added above and adding them again would duplicate them.
            var stockupRuleIds = skuRuleDatas.Where(w => w.STOCKUP_RULE_ID != _owner.STOCKUP_RULE_ID).Select(s => s.STOCKUP_RULE_ID).Distinct().ToList();

            var rules = _repo.GetByQuery<stockup_rule>(q => stockupRuleIds.Contains(q.STOCKUP_RULE_ID), true, true);
            _stockupRuleDetails.AddRange(_repo.GetByQuery<stockup_rule_detail>(q => stockupRuleIds.Contains(q.STOCKUP_RULE_ID), true, true));

            // Each SKU maps to its own rule, looked up in the loaded rules. A SKU whose rule is
            // the owner's rule is not in that list, because the owner's rule was filtered out
            // above, so it falls back to ownerStockupRule, which is the same rule.
            _skuStockupRuleDic = skus.ToDictionary(k => k.SKU_ID, v => rules.FirstOrDefault(f => f.STOCKUP_RULE_ID == skuRuleDatas.First(a => a.OWNER_ID == v.OWNER_ID && a.SKU_ID == v.SKU_ID).STOCKUP_RULE_ID) ?? ownerStockupRule);


            // A null value means the SKU has no rule of its own and the owner has none either; the
            // exception lists those SKU ids.
            if (_skuStockupRuleDic.Any(a => (a.Value == null)))
            {
                throw new BusinessException(string.Format(C.R("Outbound_001146"), string.Join(",", _skuStockupRuleDic.Where(a => (a.Value == null)).Select(s => s.Key).ToArray())));
            }

        }

        private void WaveStockupExec()
        {
            // The tracking SKU narrows the first lock so that scans of different SKUs on the same
            // wave can run side by side.
            var wid = _trackingData.SKU_ID;
            using (var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("AutoAllocate", _orderId, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes, wid))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                quantumLockManager.Lock();
                // Loading the wave inside the first lock sets _owner, and the second lock below
                // needs _owner to build its key.
                SetWaveOrder(_orderId);

                // The second lock covers the SKU owner, the SKU and the tracking location, so
                // concurrent allocation of the same stock is held off while this stock-up runs.
                using (var quantumLockManager2 = QuantumLockManagerProxy.GetQuantumLockManager("AutoAllocate", _owner.SKU_OWNER_ID, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes, wid, null, _trackingData.LOC))
                {
                    quantumLockManager2.SetWhId(CommonMethod.GetWhGid(Unity));
                    quantumLockManager2.Lock();


                    ProcessStockupExec();
                }
            }
        }

        private void OrderStockupExec()
        {
            var wid = _trackingData.SKU_ID;
            // One lock manager is created with an empty key and then initialised and locked once
            // for each order id in the list below, with three retries for each.
            using (var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("AutoAllocate", "", null, QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                var orderIds = _orderId.Split(',').ToList();
                foreach (var orderId in orderIds)
                {
                    quantumLockManager.Init(orderId, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, wid);
                    quantumLockManager.Lock();
                }
                // One id may be an external or SO number and goes through the single-order lookup;
                // a comma list is treated as internal ids.
                if (orderIds.Count == 1)
                {
                    SetOrder(_orderId, _isExactMatchOrder);
                }
                else
                {
                    SetOrder(orderIds);
                }

                // Taken only after SetOrder, because its key uses the owner that SetOrder
                // resolves.
                using (var quantumLockManager2 = QuantumLockManagerProxy.GetQuantumLockManager("AutoAllocate", _owner.SKU_OWNER_ID, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes, wid, null, _trackingData.LOC))
                {
                    quantumLockManager2.SetWhId(CommonMethod.GetWhGid(Unity));
                    quantumLockManager2.Lock();

                    ProcessStockupExec();
                }
            }
        }

        /// <summary>
        /// The order of these calls matters. Checks run first, then the rules are cached for the
        /// condition builders. Inventory and open lines are loaded next. BuildStockupDatas fills
        /// _stockupExecDatas, and StockupExecMain consumes it.
        /// </summary>
        private void ProcessStockupExec()
        {
            this.CheckParam();
            this.CheckLocInputSysVal();
            this.CheckCacheStockupRule();
            this.SearchSetStockupInvDatas();
            this.SearchSetStockupDatas();
            this.BuildStockupDatas();
            this.StockupExecMain();
        }

        public void StockupExec()
        {
            if (_isWave)
            {
                WaveStockupExec();
            }
            else
            {
                OrderStockupExec();
            }
            // After the locks are released, the wave is refreshed: the wave itself on the wave
            // path, or the wave the single cached order belongs to.
            if (_waveData != null) UpdateWave(_waveData.WAVE_ID);
            else if (!string.IsNullOrEmpty(shippingRelatedData.GetOrder().WAVE_ID))
            {
                UpdateWave(shippingRelatedData.GetOrder().WAVE_ID);
            }
        }

        /// <summary>
        /// Call after StockupExec with the same parameters: it reloads the still-open lines and
        /// reports whether the scanned SKU or location has nothing left to pick.
        /// </summary>
        public StockupPickResultDTO StockupResult()
        {

            var result = new StockupPickResultDTO();

            var skuIds = new List<string>();
            if (_searchDatas.Any(a => !string.IsNullOrWhiteSpace(a.SKU_ID))) skuIds.AddRange(_searchDatas.Select(s => s.SKU_ID).Distinct().ToList());

            var locIds = new List<string>();
            if (_searchDatas.Any(a => !string.IsNullOrWhiteSpace(a.LOC))) locIds.AddRange(_searchDatas.Select(s => s.LOC).Distinct().ToList());

            this.StockupResultSetStockupDatas();

            // SKU_PICK_COMPLETE is set only when exactly one SKU was scanned and no open line
            // remains for it at the first scanned location. For example, one SKU scanned at
            // location L, with the only open lines of that SKU elsewhere, sets the flag.
            if (skuIds.Any() && skuIds.Count == 1 && !_stockupDatas.Any(a => a.LOC == locIds.First() && a.SKU_ID == skuIds.First()))
            {
                result.SKU_PICK_COMPLETE = true;
            }

            // LOC_PICK_COMPLETE is set when all scans name one location and no open line of any
            // SKU remains there.
            if (locIds.Count == 1 && !_stockupDatas.Any(a => a.LOC == locIds.First()))
            {
                result.LOC_PICK_COMPLETE = true;
            }
            return result;
        }

        /// <summary>
        /// Lets a caller hand in ready-made rows and inventory and then call StockupExecMain or
        /// StockupExecMainNoCommit, skipping the search and split steps.
        /// </summary>
        public void SetStockupPickDatas(List<shipping_stockup_detail> datas, List<vinventory> invDatas)
        {
            this._stockupExecDatas = datas;
            this._invDatas = invDatas;
        }

        public void StockupExecMain()
        {

            if (_stockupExecDatas == null || !_stockupExecDatas.Any())
            {
                throw new BusinessException(C.R("Outbound_001147"));
            }

            // With auto-commit off, the processors' changes are not committed by the processors
            // themselves, so the single Commit below covers the whole stock-up.
            this.allocationProc.DisabledAutoCommit();
            this.pickProc.DisabledAutoCommit();
            this.stockupProc.DisabledAutoCommit();
            this.containerService.DisabledAutoCommit();
            this.shippingProc.DisabledAutoCommit();

            AppServiceCommon.Commit(() =>
            {
                // Each order is executed on its own because the processors and the cache are set
                // up per order in ByOrderExec.
                var orderItems = _stockupExecDatas.GroupBy(n => n.SHIPPING_ORDER_ID);
                var orderIds = orderItems.Select(s => s.Key).ToList();
                var lineIds = _stockupExecDatas.Select(s => s.LINE_ID).Distinct().ToList();
                // Writes the scanned update-field values onto the affected lines first, so that
                // the stored rows read next belong to the same unit of work.
                this.ProcessUpdateStockupData();

                // The stored rows of the same orders and lines, split by order below and handed to
                // the pick processor next to the new rows.
                var alldata = this._repo.GetByQuery<shipping_stockup_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && lineIds.Contains(q.LINE_ID), true);

                foreach (var orderitem in orderItems)
                {
                    var orderid = orderitem.First();
                    ByOrderExec(orderitem.ToList(), alldata.Where(w => w.SHIPPING_ORDER_ID == orderitem.Key).ToList());
                }
            }, this);
        }

        /// <summary>
        /// Same flow as StockupExecMain, but with no Commit wrapper and without
        /// ProcessUpdateStockupData; the caller owns the transaction.
        /// </summary>
        public void StockupExecMainNoCommit()
        {

            if (_stockupExecDatas == null || !_stockupExecDatas.Any())
            {
                throw new BusinessException(C.R("Outbound_001147"));
            }

            this.allocationProc.DisabledAutoCommit();
            this.pickProc.DisabledAutoCommit();
            this.stockupProc.DisabledAutoCommit();
            this.containerService.DisabledAutoCommit();
            this.shippingProc.DisabledAutoCommit();
         

            var orderItems = _stockupExecDatas.GroupBy(n => n.SHIPPING_ORDER_ID);
            var orderIds = orderItems.Select(s => s.Key).ToList();
            var lineIds = _stockupExecDatas.Select(s => s.LINE_ID).Distinct().ToList();

            var alldata = this._repo.GetByQuery<shipping_stockup_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && lineIds.Contains(q.LINE_ID), true);

            foreach (var orderitem in orderItems)
            {
                var orderid = orderitem.First();
                ByOrderExec(orderitem.ToList(), alldata.Where(w => w.SHIPPING_ORDER_ID == orderitem.Key).ToList());
            }
        }

        /// <summary>
        /// Replaces the order cache. Later registrations and all processors then use the caller's
        /// instance.
        /// </summary>
        public void SetRelateData(CacheShippingOrderRelatedData shippingRelatedData)
        {
            this.shippingRelatedData = shippingRelatedData;
        }


        /// <summary>
        /// stockupDatas are this order's rows to execute, and orgStockupDatas the stored lines they
        /// came from. Allocation output feeds pick, pick output feeds serials and shipping, and
        /// containers get the allocated picks.
        /// </summary>
        private void ByOrderExec(List<shipping_stockup_detail> stockupDatas, List<shipping_stockup_detail> orgStockupDatas)
        {
            var orderid = stockupDatas.First().SHIPPING_ORDER_ID;
            // Registers the order in the shared cache; the trade partner read next comes from this
            // registration.
            shippingRelatedData.Register(orderid, (Expression<Func<shipping_order_detail, bool>>)null);
            var tradePartner = this.shippingRelatedData.GetParter();

            allocationProc.SetRelatedData(this.shippingRelatedData);
            pickProc.SetRelatedData(this.shippingRelatedData);
            stockupProc.SetRelatedData(this.shippingRelatedData);

            ((OutboundFlowAbstratorProcessor)allocationProc).SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true });
            // With IsNotReloadDetail and the pick step skipped, allocation only reserves stock for
            // the supplied details and does not reload the order detail.
            allocationProc.SkipStep = OrderOptionStep.Pick;
            allocationProc.IsUsedNewUpdateOrder = true;
            pickProc.SkipStep = OrderOptionStep.Pick;
            pickProc.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true });


            var pickDetails = GeneratePickDetails(stockupDatas);

            // The configured pick UDF values are copied onto every detail with the PICK_ prefix,
            // after any values a scan carried.
            FillingPickUdf(pickDetails);

            if (pickDetails.Any(a => !string.IsNullOrEmpty(a.SHIPPING_CONTAINER_ID)))
            {
                // Validated before allocation, so a container of another customer, or one not in
                // New status, stops the run before any stock is reserved.
                CheckShippingContainer(pickDetails.Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList(), tradePartner);
            }

            allocationProc.SetProcessData(pickDetails);
            allocationProc.Exceute(orderid);

            pickProc.IsUsedNewUpdateOrder = true;
            pickProc.SetIsProcessIgnoreStatus(true);
            // The pick processor gets both the mapped new rows and the stored lines, so it can
            // update stock-up progress on the stored lines.
            pickProc.SetStockups(WmsAutoMapper.Mapper.Map<List<shipping_stockup_detail>, List<ShippingWaveStockupDTO>>(stockupDatas), orgStockupDatas);
            // Picks run on the details allocation produced, not on the generated ones.
            pickProc.SetProcessData(allocationProc.PickDetails);
            pickProc.Exceute(orderid);

            if (this._serialNos != null && this._serialNos.Any())
            {
                // Serials are generated for the first detail's owner and SKU only, so the serial
                // list is applied to one SKU.
                var ownerId = pickDetails.FirstOrDefault().OWNER_ID;
                var skuId = pickDetails.FirstOrDefault().SKU_ID;
                using (var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("SerialShipped", null, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    quantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                    _serialService.Init(ownerId, skuId);
                    // Each serial is locked only for serial-tracked SKUs; the lock lasts until the
                    // using block ends, which is after the serial pick below.
                    if (_serialService.IsSerialSku())
                    {
                        foreach (var serialNo in this._serialNos)
                        {
                            quantumLockManager.Init(serialNo, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                            quantumLockManager.Lock();
                        }
                    }

                    // Each pick detail is paired with its picked quantity (0 when null) so that
                    // serials can be spread over the picks.
                    var serialDetails = _serialService.GenerateDetails(orderid, this.pickProc.PickDetails.ToDictionary(t => t, v => v.PICKED_QTY.GetValueOrDefault()), this._serialNos, new List<string>());
                    _serialService.SetProcessData(serialDetails);
                    _serialService.Pick();
                }

            }


            if (pickDetails.Any(a => !string.IsNullOrEmpty(a.SHIPPING_CONTAINER_ID)))
            {
                // Picks are grouped by container; each container is set for the order's customer
                // and gets the allocated picks whose PICK_ID belongs to its group.
                foreach (var g in pickDetails.Where(w => !string.IsNullOrEmpty(w.SHIPPING_CONTAINER_ID)).GroupBy(g => g.SHIPPING_CONTAINER_ID))
                {
                    containerService.SetData(g.Key, tradePartner.CUSTOMER_ID);


                    var pickIds = g.Select(s => s.PICK_ID).ToList();
                    containerService.Attached(allocationProc.PickDetails.Where(w => pickIds.Contains(w.PICK_ID)).ToList(), true);
                }
            }

            if (this.IsShipping)
            {
                if (pickDetails.Any(a => !string.IsNullOrEmpty(a.SHIPPING_CONTAINER_ID)))
                {
                    foreach (var g in pickDetails.Where(w => !string.IsNullOrEmpty(w.SHIPPING_CONTAINER_ID)).GroupBy(g => g.SHIPPING_CONTAINER_ID))
                    {
                        // Every container used is reviewed before shipping; the flags passed here
                        // are those the review call expects.
                        containerService.Init(g.Key).AllPcReview("N", "Y", "Y", true, true);
                    }
                }

                shippingProc.IsUsedNewUpdateOrder = true;
                shippingProc.SetIsProcessIgnoreStatus(true);
                shippingProc.SetRelatedData(this.shippingRelatedData);
                // Shipping runs on the pick processor's details, so only what was actually picked
                // is shipped.
                shippingProc.SetProcessData(pickProc.PickDetails);
                shippingProc.Exceute(orderid);
            }
        }


        private void CheckShippingContainer(List<string> shippingContainerIds, shipping_trade_partner orderTradePartner)
        {
            if (shippingContainerIds.Any())
            {
                // A container needs a customer to belong to, so an order without a trade partner
                // customer cannot use containers.
                if (orderTradePartner == null || string.IsNullOrEmpty(orderTradePartner.CUSTOMER_ID))
                {
                    throw new BusinessException(C.R("WebApiService_000132"));
                }

                // Container ids with no stored row are allowed and pass these checks; only
                // existing containers are checked.
                var exitsContainers = _repo.GetByQuery<shipping_container>(q => shippingContainerIds.Contains(q.SHIPPING_CONTAINER_ID), true);

                if (exitsContainers.Any())
                {
                    // Every existing container must belong to this customer and be in New status;
                    // each error lists the container ids that fail.
                    if (exitsContainers.Any(a => a.CUSTOMER_ID != orderTradePartner.CUSTOMER_ID))
                    {
                        throw new BusinessException(C.R("WebApiService_000133") + string.Join(",", exitsContainers.Where(w => w.CUSTOMER_ID != orderTradePartner.CUSTOMER_ID).Select(s => s.SHIPPING_CONTAINER_ID).ToArray()));
                    }

                    if (exitsContainers.Any(a => a.STATUS != ShippingContainerStatus.New))
                    {
                        throw new BusinessException(C.R("WebApiService_000134") + string.Join(",", exitsContainers.Where(w => w.STATUS != ShippingContainerStatus.New).Select(s => s.SHIPPING_CONTAINER_ID).ToArray()));
                    }
                }
            }

        }


        private List<ShippingPickDetailQueryDTO> GeneratePickDetails(List<shipping_stockup_detail> stockupDatas)
        {
            var pickDetails = stockupProc.GeneratePickDetail(stockupDatas, _invDatas, ignoreFields: this._ignoreTrackingField);
            // One pick id per detail is drawn in a single call; the loop takes them in order, one
            // per detail.
            var pids = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PICK_DETAIL", pickDetails.Count, wh: _whModel);
            
            foreach (var item in pickDetails)
            {
                item.PICK_ID = pids.First();
                pids.RemoveAt(0);
                // Without scans, for example when rows come through SetStockupPickDatas, the
                // details keep what GeneratePickDetail produced.
                if (this._searchDatas != null)
                {
                    // The detail's stock-up line id leads to the built row, whose SSD_UDF9 holds
                    // the GUID of the scan it came from.
                    var tempData = stockupDatas.First(f => f.LINE_ID == item.STOCKUP_LINE_ID);
                    var stockdata = this._searchDatas.First(f => f.GUID == tempData.SSD_UDF9);
                    // Non-empty target location, LPN, case, UDF and container values from the scan
                    // replace the generated ones.
                    if (!string.IsNullOrEmpty(stockdata.TO_LOC)) item.TO_LOC = stockdata.TO_LOC;
                    if (!string.IsNullOrEmpty(stockdata.TO_LPN_ID)) item.TO_LPN_ID = stockdata.TO_LPN_ID;
                    if (!string.IsNullOrEmpty(stockdata.TO_CASE_ID)) item.TO_CASE_ID = stockdata.TO_CASE_ID;
                    if (stockdata.PICK_UDF != null) item.Extend(stockdata.PICK_UDF);
                    if (!string.IsNullOrEmpty(stockdata.SHIPPING_CONTAINER_ID)) item.SHIPPING_CONTAINER_ID = stockdata.SHIPPING_CONTAINER_ID;
                    // The scan is filled back with SKU, order and owner from the detail wherever
                    // the scan left them empty.
                    if (string.IsNullOrEmpty(stockdata.SKU_ID)) stockdata.SKU_ID = item.SKU_ID;
                    if (string.IsNullOrEmpty(stockdata.SHIPPING_ORDER_ID)) stockdata.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
                    if (string.IsNullOrEmpty(stockdata.OWNER_ID)) stockdata.OWNER_ID = item.OWNER_ID;
                }
            }
            return pickDetails;
        }

        private void FillingPickUdf(List<ShippingPickDetailQueryDTO> pickDetails)
        {
            if (this._pickUdfSetting != null)
            {
                pickDetails.ForEach(n => n.Extend(this._pickUdfSetting, "PICK_"));
            }
        }


        /// <summary>
        /// Used when no line matches a scan: conditions on update fields are dropped, so those
        /// fields become values to write instead of filters. For example, with update field X in
        /// the list, a scan whose X differs from every line's X still matches on its other fields.
        /// </summary>
        private List<ShippingStockupDetailQueryDTO> BuildStockupByUpdateFields(StockupParamDTO stockupParam, QueryModel query)
        {
            var stockupdetails = new List<ShippingStockupDetailQueryDTO>();
            if (this._updateStockupFields.Any())
            {
                // Narrows the same query object BuildStockupDatas built for this scan.
                query.Items = query.Items.Where(n => !(this._updateStockupFields.Contains(n.Field))).ToList();
                stockupdetails = _stockupDatas.AsQueryable().Where(query).ToList().MapTo<List<ShippingStockupDetailQueryDTO>>();
            }
            return stockupdetails;
        }

        private void BuildUpdateStockupData(StockupParamDTO stockupParam, List<shipping_stockup_detail> stockupDetails)
        {
            if (!this._updateStockupFields.Any())
            {
                return;
            }
            if (this._updateStockupData == null)
            {
                this._updateStockupData = new Dictionary<StockupParamDTO, List<shipping_stockup_detail>>();
            }
            // Entries are kept per scan object; lines from the same scan are added to one list.
            if (this._updateStockupData.ContainsKey(stockupParam) == false)
            {
                this._updateStockupData.Add(stockupParam, new List<shipping_stockup_detail>());
            }
            this._updateStockupData[stockupParam].AddRange(stockupDetails);
        }

        private void ProcessUpdateStockupData()
        {
            if (this._updateStockupData == null || !this._updateStockupData.Keys.Any())
            {
                return;
            }
            // Only names found on both the line entity and the scan DTO are written; a listed
            // field missing on either type is skipped in the loop.
            var stockupDetailFieldInfos = typeof(shipping_stockup_detail).GetProperties().Where(n => this._updateStockupFields.Contains(n.Name)).ToList();
            var stockupParamFieldInfos = typeof(StockupParamDTO).GetProperties().Where(n => this._updateStockupFields.Contains(n.Name)).ToList();
            foreach (var fieldId in _updateStockupFields)
            {
                var temp1 = stockupDetailFieldInfos.FirstOrDefault(n => n.Name == fieldId);
                var temp2 = stockupParamFieldInfos.FirstOrDefault(n => n.Name == fieldId);
                if (temp1 == null || temp2 == null)
                {
                    continue;
                }
                foreach (var item in this._updateStockupData)
                {
                    var val = temp2.GetValue(item.Key);
                    // An empty or null scan value leaves the lines unchanged; any other value is
                    // written as its string form.
                    if (val != null && string.IsNullOrEmpty(val.ToString()) == false)
                    {
                        foreach (var stockupDetail in item.Value)
                        {
                            temp1.SetValue(stockupDetail, val.ToString());
                        }
                    }
                }
            }
        }

        private void BuildStockupDatas()
        {
            // All pack ids are registered in one call, so the per-line Init and GetPackByUom below
            // can draw on them.
            var packIds = _stockupDatas.Select(n => n.PACK_ID).Distinct().ToList();
            var tempPackServcie = this.Unity.Resolve<ISkuPackService>();
            tempPackServcie.Register2(packIds);


            var details = new List<shipping_stockup_detail>();

            var itemSearchField = typeof(StockupParamDTO).GetProperties();


            // Quantity already given to each order and line in this call, keyed "order|line", so
            // that two scans hitting the same line do not both fill its open quantity.
            var takenQty = new Dictionary<string, decimal>();
            foreach (var item in this._searchDatas)
            {
                item.GUID = Guid.NewGuid().ToString();
                var searchDatas = new QueryModel();
                // A scan with a SKU uses that SKU's rule; without one it uses the owner's rule.
                // Only detail fields flagged for tracking become match conditions.
                var stockupRuleDetails = !string.IsNullOrEmpty(item.SKU_ID) ? _stockupRuleDetails.Where(w => w.STOCKUP_RULE_ID == this._skuStockupRuleDic[item.SKU_ID].STOCKUP_RULE_ID && w.IS_STOCKUP_TRACKING == "Y").ToList() : _stockupRuleDetails.Where(w => w.STOCKUP_RULE_ID == _owner.STOCKUP_RULE_ID && w.IS_STOCKUP_TRACKING == "Y").ToList();
                // Quantity fields and empty values never become conditions; each remaining
                // non-empty value that the rule tracks becomes an equality filter on the open
                // lines.
                foreach (var pitem in itemSearchField.Where(w => !w.Name.Contains("_QTY") && w.GetValue(item) != null && w.GetValue(item).ToString().Trim() != string.Empty).ToList())
                {
                    if (!this._ignoreTrackingField.IsEmpty())
                    {
                        if (_ignoreTrackingField.Contains(pitem.Name)) continue;
                    }
                    if (stockupRuleDetails.Any(a => a.FIELD_ID == pitem.Name))
                    {
                        searchDatas.Items.Add(new ConditionItem { Field = pitem.Name, Method = QueryMethod.Equal, Value = pitem.GetValue(item).ToString() });
                    }
                }
                var stockupdetails = new List<ShippingStockupDetailQueryDTO>();
                // A scan with no tracked values has no conditions, so every open line of the order
                // or wave is a candidate.
                _stockupDatas.AsQueryable().Where(searchDatas).ToList().MapTo(stockupdetails);

                if (!stockupdetails.Any())
                {
                    stockupdetails = this.BuildStockupByUpdateFields(item, searchDatas);
                    if (!stockupdetails.Any())
                    {
                        // A scan that matches no line even without its update fields adds nothing
                        // and is skipped without an error here.
                        continue;
                    }
                }
                var cacheLoc = this.Unity.Resolve<CacheLocationData>();
                // Locations are looked up ignoring case, by upper-cased codes, to get each line's
                // logical pick location for sorting.
                cacheLoc.IsIgoneCase = true;
                cacheLoc.RegisterIds(stockupdetails.Select(s => s.LOC.ToUpper()).Distinct().ToList());
                stockupdetails.ForEach(f =>
                {
                    f.PK_LOGICAL_LOC = cacheLoc.GetLocation(f.LOC.ToUpper())?.PK_LOGICAL_LOC;
                });
                //按订单优先级
                if (!OrderPriority || shippingRelatedData.VOrders == null || !shippingRelatedData.VOrders.Any() || string.IsNullOrEmpty(this.OrderPriorityField))
                {
                    // Default fill order: logical pick location, then order id, then SKU, so the
                    // quantity goes to lines in walking order.
                    stockupdetails = stockupdetails.OrderBy(o => o.PK_LOGICAL_LOC).ThenBy(o => o.SHIPPING_ORDER_ID).ThenBy(o => o.SKU_ID).ToList();
                }
                else
                {
                    List<ShippingStockupDetailQueryDTO> temp = new List<ShippingStockupDetailQueryDTO>();
                    // Orders are visited sorted by the priority field, and each order's lines are
                    // sorted by logical location and SKU. Only lines whose order appears in
                    // VOrders are kept.
                    foreach (var oitem in CommonMethod.OrderBy(shippingRelatedData.VOrders.AsQueryable(), this.OrderPriorityField).ToList())
                    {
                        temp.AddRange(stockupdetails.Where(w => w.SHIPPING_ORDER_ID == oitem.SHIPPING_ORDER_ID).OrderBy(o => o.PK_LOGICAL_LOC).ThenBy(o => o.SKU_ID));
                    }
                    stockupdetails = temp;
                }
                var qty = item.PICKED_QTY;
                foreach (var stockupitem in stockupdetails)
                {
                    var stockup_detail = new shipping_stockup_detail();
                    // Filled from the line first, then from the scan, then from toInvKey with the
                    // TO_ prefix, in that order.
                    stockup_detail.Extend(stockupitem);
                    stockup_detail.Extend(item);

                    if (toInvKey != null)
                    {
                        stockup_detail.Extend(toInvKey, "TO_");
                    }

                    // Open quantity of the line, reduced by what earlier scans in this call
                    // already took. For example, a line with STOCKUP_QTY 10 and PICKED_QTY 4 has
                    // an open quantity of 6; if an earlier scan took 2, only 4 is left for this
                    // scan.
                    var max_moqty = CommonMethod.GetDecReduce(stockupitem.STOCKUP_QTY, stockupitem.PICKED_QTY);
                    var takenKey = stockupitem.SHIPPING_ORDER_ID + "|" + stockupitem.LINE_ID;
                    takenQty.TryGetValue(takenKey, out var takenBefore);
                    max_moqty -= takenBefore;
                    // A line that is already full is passed over.
                    if (max_moqty <= 0) continue;
                    // The scan quantity is split in fill order. For example, a scan of 7 over
                    // lines with 5 and 4 open gives 5 to the first line, leaving 2; the second
                    // line gets 2, qty reaches 0 and the loop stops.
                    if (qty >= max_moqty)
                    {
                        stockup_detail.PICKED_QTY = max_moqty;
                        // The mapped row's PICKED_QTY is raised in memory; quantity taken by
                        // earlier scans in the same call is tracked per line in takenQty so the
                        // same line is not filled twice.
                        stockupitem.PICKED_QTY += max_moqty;
                        qty -= max_moqty;
                        max_moqty = 0;
                    }
                    else
                    {
                        stockup_detail.PICKED_QTY = qty;
                        stockupitem.PICKED_QTY += qty;
                        qty = 0;
                    }
                    takenQty[takenKey] = takenBefore + Convert.ToDecimal(stockup_detail.PICKED_QTY);
                    stockup_detail.SSD_UDF9 = item.GUID;
                    // The new row carries only this time's amount, both as stock-up quantity and
                    // as picked quantity.
                    stockup_detail.STOCKUP_QTY = stockup_detail.PICKED_QTY;

                    // A scanned unit must exist in the line's pack; its pack quantity is stored
                    // with the unit.
                    if (!string.IsNullOrEmpty(item.UOM_ID))
                    {
                        tempPackServcie.Init(stockupitem.PACK_ID);
                        var packdetail = tempPackServcie.GetPackByUom(item.UOM_ID);
                        if (packdetail == null)
                        {
                            throw new BusinessException(string.Format(C.R("Outbound_001148"), item.UOM_ID));
                        }
                        stockup_detail.UOM_ID = item.UOM_ID;
                        stockup_detail.PACK_QTY = packdetail.PACK_QTY;
                    }

                    details.Add(stockup_detail);
                    if (qty == 0) break;
                }
                // Any quantity left after every matching line is full is added to the last line
                // built from this scan; this can push that line above its original remaining
                // need. A scan whose lines were all filled by earlier scans gets no line, as it
                // would in a later call.
                if (qty > 0 && details.LastOrDefault()?.SSD_UDF9 == item.GUID)
                {
                    details.Last().STOCKUP_QTY += qty;
                    details.Last().PICKED_QTY += qty;
                }

                // lineIds covers only the lines built from this scan, registered under this
                // scan's key.
                var lineIds = details.Where(n => n.SSD_UDF9 == item.GUID).Select(n => n.SHIPPING_ORDER_ID + "|" + n.LINE_ID).ToList();
                // Only the stored lines this scan was split over are recorded for the update-field
                // write.
                this.BuildUpdateStockupData(item, this._stockupDatas.Where(n => lineIds.Contains(n.SHIPPING_ORDER_ID + "|" + n.LINE_ID)).ToList());
            }
            // Built rows from all scans, in scan order, ready for StockupExecMain.
            _stockupExecDatas = details;
        }

        /// <summary>
        /// The stockup lines of the wave, or of the order(s), still to be picked (STOCKUP_QTY above PICKED_QTY).
        /// </summary>
        private void SearchSetStockupDatas()
        {
            if (_waveData != null)
            {
                var waveId = _waveData.WAVE_ID;
                this._stockupDatas = this._repo.GetByQuery<shipping_stockup_detail>(q => q.WAVE_ID == waveId && q.STOCKUP_QTY > (q.PICKED_QTY ?? 0), true);
                return;
            }

            // A single id may be an external or SO number: the order SetOrder found is used.
            var orderIds = _orderId.Split(',').ToList();
            // The cached order's internal id is used, because SetOrder may have found it by
            // another number.
            if (orderIds.Count == 1)
            {
                orderIds = new List<string> { shippingRelatedData.GetOrder().SHIPPING_ORDER_ID };
            }
            this._stockupDatas = this._repo.GetByQuery<shipping_stockup_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && q.STOCKUP_QTY > (q.PICKED_QTY ?? 0), true);
        }

        /// <summary>
        /// The lines still to be picked after the stockup ran, for StockupResult's completion checks.
        /// </summary>
        private void StockupResultSetStockupDatas()
        {
            this.SearchSetStockupDatas();
        }

        private void SearchSetStockupInvDatas()
        {
            var searchParameters = GetSearchParameters();
            // One query over all scans, read without tracking; each scan is then checked against
            // these rows below.
            this._invDatas = this.UnitOfWork.DataContext.vinventory.AsNoTracking().Where(searchParameters.QueryModel).ToList();
            // No matching stock for any of the scans stops the run before the lines are read.
            if (!_invDatas.Any())
            {
                throw new BusinessException(C.R("Outbound_001149"));
            }

            foreach (var item in _searchDatas)
            {
                var qsearch = new SearchParameters();
                // Conditions are built from this one scan's own values to pick out its share of
                // the loaded inventory.
                CommonMethod.GetSqlWhereByModel<StockupParamDTO, vinventory>(qsearch, item, "", false, true, false, true, null, false);
                var items = this._invDatas.AsQueryable().Where(qsearch.QueryModel).ToList();
                if (!items.Any())
                {
                    throw new BusinessException(C.R("Outbound_001150"));
                }

                // Each scan is checked against the whole available quantity of its matching rows.
                // For example, a scan of 12 against rows with 5 and 6 available throws, since 11
                // is less than 12.
                if (item.PICKED_QTY > items.Sum(s => s.AVAILABLE_QTY))
                {
                    throw new BusinessException(C.R("Outbound_001150"));
                }
            }
        }

        /// <summary>
        /// Builds the inventory query for all scans at once: each field becomes an In list, and
        /// each date field becomes a day range covering all scanned dates.
        /// </summary>
        private SearchParameters GetSearchParameters()
        {
            var searchParameters = new SearchParameters();
            var conditionItems = new List<ConditionItem>();

            var itemSearchField = typeof(StockupParamDTO).GetProperties();

            foreach (var item in _searchDatas)
            {
                // For the scans, rule details flagged for scan or lot attribute count, and only
                // string properties are used.
                var stockupRuleDetails = !string.IsNullOrEmpty(item.SKU_ID) ? _stockupRuleDetails.Where(w => w.STOCKUP_RULE_ID == this._skuStockupRuleDic[item.SKU_ID].STOCKUP_RULE_ID && (w.IS_STOCKUP_SCAN.Equals("Y") || w.IS_STOCKUP_LOTATTR == "Y")).ToList() : _stockupRuleDetails.Where(w => w.STOCKUP_RULE_ID == _owner.STOCKUP_RULE_ID && (w.IS_STOCKUP_SCAN.Equals("Y") || w.IS_STOCKUP_LOTATTR == "Y")).ToList();
                foreach (var pitem in itemSearchField.Where(w => !w.Name.Contains("_QTY") && w.GetValue(item) != null && w.PropertyType == typeof(string) && w.GetValue(item).ToString().Trim() != string.Empty).ToList())
                {
                    if (stockupRuleDetails.Any(a => a.FIELD_ID == pitem.Name))
                    {
                        //单据匹配
                        if (pitem.Name.Contains("_DATE"))
                        {
                            // A date matches the whole day: the value is converted to a DateTime,
                            // and the range runs from that day up to, but not including, the next
                            // day, in yyyy/MM/dd form.
                            conditionItems.Add(new ConditionItem { Field = pitem.Name, Method = QueryMethod.GreaterThanOrEqual, Value = Convert.ToDateTime(pitem.GetValue(item)).ToString("yyyy/MM/dd") });
                            conditionItems.Add(new ConditionItem { Field = pitem.Name, Method = QueryMethod.LessThan, Value = Convert.ToDateTime(pitem.GetValue(item)).AddDays(1).ToString("yyyy/MM/dd") });
                        }
                        else
                        {
                            conditionItems.Add(new ConditionItem { Field = pitem.Name, Method = QueryMethod.Equal, Value = pitem.GetValue(item).ToString() });
                        }
                    }
                }
            }

            if (_trackingData != null)
            {
                //单据匹配

                var qsearch = new QueryModel();
                // The tracking row uses details flagged for tracking instead, and properties of
                // any type.
                var stockupRuleDetails = !string.IsNullOrEmpty(_trackingData.SKU_ID) ? _stockupRuleDetails.Where(w => w.STOCKUP_RULE_ID == this._skuStockupRuleDic[_trackingData.SKU_ID].STOCKUP_RULE_ID && w.IS_STOCKUP_TRACKING == "Y").ToList() : _stockupRuleDetails.Where(w => w.STOCKUP_RULE_ID == _owner.STOCKUP_RULE_ID && w.IS_STOCKUP_TRACKING == "Y").ToList();
                foreach (var pitem in itemSearchField.Where(w => !w.Name.Contains("_QTY") && w.GetValue(_trackingData) != null && w.GetValue(_trackingData).ToString().Trim() != string.Empty).ToList())
                {
                    if (stockupRuleDetails.Any(a => a.FIELD_ID == pitem.Name) && !searchParameters.QueryModel.Items.Any(a => a.Field == pitem.Name))
                    {
                        if (pitem.Name.Contains("_DATE"))
                        {
                            conditionItems.Add(new ConditionItem { Field = pitem.Name, Method = QueryMethod.GreaterThanOrEqual, Value = Convert.ToDateTime(pitem.GetValue(_trackingData)).ToString("yyyy/MM/dd") });
                            conditionItems.Add(new ConditionItem { Field = pitem.Name, Method = QueryMethod.LessThan, Value = Convert.ToDateTime(pitem.GetValue(_trackingData)).AddDays(1).ToString("yyyy/MM/dd") });
                        }
                        else
                        {
                            conditionItems.Add(new ConditionItem { Field = pitem.Name, Method = QueryMethod.Equal, Value = pitem.GetValue(_trackingData).ToString() });
                        }
                    }
                }
            }

            // Conditions from all scans and the tracking row are merged by field name.
            foreach (var g in conditionItems.GroupBy(g => g.Field))
            {
                if (g.Key.Contains("_DATE"))
                {
                    // Dates merge into one span from the earliest lower bound to the latest upper
                    // bound. For example, scans on days D and D+2 give D up to D+3, so the days in
                    // between match too.
                    searchParameters.QueryModel.Items.Add(new ConditionItem { Field = g.Key, Method = QueryMethod.GreaterThanOrEqual, Value = g.Where(w => w.Method == QueryMethod.GreaterThanOrEqual).Min(m => Convert.ToDateTime(m.Value)).ToString("yyyy/MM/dd") });
                    searchParameters.QueryModel.Items.Add(new ConditionItem { Field = g.Key, Method = QueryMethod.LessThan, Value = g.Where(w => w.Method == QueryMethod.LessThan).Max(m => Convert.ToDateTime(m.Value)).ToString("yyyy/MM/dd") });
                }
                else
                {
                    // Other fields merge into one In condition holding every collected value.
                    searchParameters.QueryModel.Items.Add(new ConditionItem { Field = g.Key, Method = QueryMethod.In, Value = g.Select(s => s.Value).ToArray() });
                }
            }
            return searchParameters;
        }

        public List<v_shipping_stockup_detail> GetShippingStockupDetails(SearchParameters searchParameters)
        {
            // Paged read of the stock-up detail view with the caller's search parameters.
            return _repo.GetByPage<v_shipping_stockup_detail>(searchParameters).ToList();
        }

        /// <summary>
        /// Checks a reduced stock-up quantity: the status must be 10 or 20, and the new amount must
        /// be positive, below the current STOCKUP_QTY and not below PICKED_QTY. For example,
        /// STOCKUP_QTY 10 with PICKED_QTY 4 accepts values from 4 up to less than 10.
        /// </summary>
        private static void CheckStockupData(decimal stockupQty, shipping_stockup_detail stockupModel)
        {
            if (10.Equals(stockupModel.STOCKUP_STATUS_SC) == false && 20.Equals(stockupModel.STOCKUP_STATUS_SC) == false)
            {
                throw new BusinessException(C.R("备货明细状态必须为开放或部分备货"));
            }
            if (stockupQty <= 0)
            {
                throw new BusinessException(C.R("StockUpNumGenZone"));
            }
            if (stockupQty >= stockupModel.STOCKUP_QTY)
            {
                throw new BusinessException(C.R("备货量只能改小"));
            }
            if (stockupQty < stockupModel.PICKED_QTY)
            {
                throw new BusinessException(C.R("备货量不能小于拣货量"));
            }
        }

        /// <summary>
        /// 自动指派备货任务: the stock-up lines are assigned to users by the task licences
        /// (IUserLisenseService.AutoAssignOrderStockupTask, tasks of every warehouse counted), as
        /// OutboundInfoService.AutoAssignOrderStockupTask does; the caller commits.
        /// </summary>
        public void AutoAssignOrderStockupTask(List<shipping_stockup_detail> stockupDetails)
        {
            var userLisenseService = Unity.Resolve<IUserLisenseService>();
            userLisenseService.IsIncludeAllWarehouseTask = true;
            userLisenseService.AutoAssignOrderStockupTask(stockupDetails.ToAssignTaskRuleVO(Unity));
        }
    }
}
