/*
 * Creates stockup lines for one shipping order whose SKUs include BOM main items, stocking each
 * main item together with its components from the same location. BomStockUp loads the order
 * through the shared related-data cache, reads the owner's stockup rule and its tracked fields,
 * and, when a main item is present, takes a warehouse stockup lock, loads the owner's available
 * inventory and subtracts what unfinished stockup lines already hold. OrginizationBomStock and
 * OrginizationNormalStock then build lines through GenerateStockUpDetail, which decrements the
 * in-memory inventory and order-line quantities so later steps see what is left. The lines go to
 * the order stockup processor and are committed, while an order without main items goes to
 * ShippingOrderAppService.Stockup instead.
 */
using Quantum.FrameWorkCore;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.CommonModel;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.SubsequentProcessing;
using SCM.WMS7.DTO.ProAndCus;
using SCM.WMS7.Model;
using System.Reflection;
using Quantum.FrameWorkCore.Caching;
using System.Data;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.SqlExecHelper;
using SCM.WMS7.DTO.WarehouseManage;
using FunctionStatusProxyService;
using FunctionStatusProxyService.Model;
using Quantum.Framework.Web;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.WarehouseManage.CommonService;
using SCM.WMS7.Service.Common.Interface.ReplenishStrategy;
using DataTable = System.Data.DataTable;
using System.Data.SqlTypes;
using SCM.WMS7.Service.MessageProcess;
using SCM.WMS7.Service.Common.AttributeCache;
using System.Collections.Concurrent;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Service.Common.EFEx;
using AutoMapper;
using SCM.WMS7.Service.Setting.AllocateRule;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.Service.IService;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Outbound;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorretraBomStockUpService : BaseService, IAppService
    {
        /// <summary>
        /// Container used to resolve the collaborators in the constructor, the warehouse id for the
        /// lock and the fallback ShippingOrderAppService.
        /// </summary>
        private IWmsWorkContext _unity;

        private CrudRepositoryBase _repo;
        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO _user;
        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                // Read once on first access and kept for the life of this service instance.
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        UnitOfWork<Model.Models.scmwmsContext> _unitofWork;
        public UnitOfWork<Model.Models.scmwmsContext> UnitOfWork
        {
            get { return _unitofWork; }
        }
        private UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public LorretraBomStockUpService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap)
        {
            this._unity = unity;
            this._repo = repo;
            this.unitOfWorkWrap = unitOfWorkWrap;
            // These are resolved from the container rather than injected. stockupOrderProcessor is
            // the processor from the OrderProcessor namespace that BomStockUp feeds, and
            // relatedData is the cache that Fill, Register and SetData populate.
            this._unitofWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            this.cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            this.stockupOrderProcessor = unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.StockupProcessor>();
            this.relatedData = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheShippingOrderRelatedData>();
        }
        public UnitOfWorkWrap<Model.Models.scmwmsContext> UnitOfWorkWrap
        {
            get { return unitOfWorkWrap; }
        }
        //cache container
        private CacheOwnerInfo cacheOwnerInfo;
        private ISkuPackService skuPackService;

        private InvInfoService invInfoService;
        /// <summary>
        /// 当前仓库
        /// </summary>
        private SCM.RoleManage.DTO.WHConfigQueryDTO _wh;

        //需要备货的商品字段
        private PropertyInfo[] trackFields;
        protected string[] trackFieldIds;

        private PropertyInfo[] trackInvFields;
        private stockup_rule _stockupRule;

        private List<stockup_rule_detail> _stockupRuleDetails;

        private shipping_order _order;
        /// <summary>
        /// 当前订单-备货对象
        /// </summary>
        public shipping_order Order
        {
            get { return this._order; }
        }

        public owner Owner
        {
            // Looked up through the owner cache, so it needs Order set and the owner added by
            // AddOwners first, as BomStockUp does before InitStockupRule.
            get { return this.cacheOwnerInfo.GetOwner(this.Order.OWNER_ID, false); }
        }
        //所有订单明细
        private List<v_shipping_detail_list> _orderDetails;

        private List<string> _trackFields;
        /// <summary>
        /// Next LINE_ID for a new stockup line. It is set in BomStockUp and advanced by Geneate.
        /// </summary>
        private decimal _lineId;

        /// <summary>
        /// Order SKUs marked as BOM main items. bomChildSkuIds holds the component SKUs their BOMs
        /// list.
        /// </summary>
        private List<string> bomMainSkuIds;
        private List<string> bomChildSkuIds;
        /// <summary>
        /// The owner's free inventory for this run, decremented in memory as lines are generated.
        /// </summary>
        private List<vinventory> _invList;
        private SCM.WMS7.Service.Common.Processor.OrderProcessor.StockupProcessor stockupOrderProcessor;
        private SCM.WMS7.Service.Common.Processor.StockupProcessor stockupProcessor;
        private ShippingOrderRelatedData relatedData;
        /// <summary>
        /// Per owner, then per SKU, the unfinished stockup lines filled by CacheStockupInfo and
        /// read by ReduceUnCompleteStockInvs.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<shipping_stockup_detail>>> stockupeds;
        private OutboundCommonMethod _outboundCommonMethod;

        /// <summary>
        /// 初始化备货规则
        /// </summary>
        public void InitStockupRule()
        {
            // An owner without STOCKUP_RULE_ID leaves both rule fields as they were, null on a
            // first run, so CheckStockRule then throws.
            if (!string.IsNullOrEmpty(Owner.STOCKUP_RULE_ID))
            {
                _stockupRule = _repo.Get<stockup_rule>(f => f.STOCKUP_RULE_ID == Owner.STOCKUP_RULE_ID);
                _stockupRuleDetails = _repo.GetByQuery<stockup_rule_detail>(f => f.STOCKUP_RULE_ID == Owner.STOCKUP_RULE_ID, true).ToList();
            }
        }
        private void CheckStockRule(List<stockup_rule_detail> stockupRuleDetails)
        {
            // A missing rule, or one whose IS_ACTIVE is anything but Y, stops the run before any
            // inventory is read.
            if (_stockupRule == null || _stockupRule.IS_ACTIVE != "Y")
            {
                throw new BusinessException(C.R("请设置货主的备货规则!"));
            }

            if (stockupRuleDetails == null || stockupRuleDetails.Count == 0)
            {
                throw new BusinessException(C.R("Outbound_000498"));
            }
        }

        /// <summary>
        /// 当前备货规则需要跟踪的字段
        /// </summary>
        public List<stockup_rule_detail> StockupRuleTrackFilters
        {
            get
            {
                // Assumes _stockupRuleDetails is set; callers reach this only after CheckStockRule
                // has rejected a null or empty list.
                return _stockupRuleDetails.Where(n =>
                {
                    return "Y".Equals(n.IS_STOCKUP_TRACKING);
                }).ToList();
            }
        }


        private void InitTrackFields()
        {
            // SKU_ID is left out because every stockup line already carries the SKU. Only the
            // remaining tracked fields are copied from inventory onto new lines.
            _trackFields = StockupRuleTrackFilters.Where(p => p.FIELD_ID != "SKU_ID").Select(p => p.FIELD_ID).ToList();

            if (_trackFields != null && _trackFields.Count > 0)
            {
                // Of the tracked fields, only LOC and LPN_ID are kept here. OrginizationBomStock
                // groups main-item and component inventory by these, so a BOM set is stocked from
                // one location or LPN.
                trackFieldIds = _trackFields.Where(p => new List<string> { "LOC", "LPN_ID" }.Contains(p)).ToArray();

                // Properties are matched by name, so Geneate copies a tracked field only when both
                // shipping_stockup_detail and vinventory have a property of that name.
                this.trackFields = typeof(shipping_stockup_detail).GetPropertyInfosFromCache().Where(n => _trackFields.Contains(n.Name)).ToArray();
                this.trackInvFields = typeof(vinventory).GetPropertyInfosFromCache().Where(n => _trackFields.Contains(n.Name)).ToArray();
            }
            else
            {
                // trackInvFields stays unset here. Geneate allows for that with a null check, and
                // with no trackFields its copy loop does not run.
                trackFieldIds = new string[0];
                this.trackFields = new System.Reflection.PropertyInfo[0];
            }
        }

        #region bom备货
        /// <summary>
        /// Stocks up one shipping order by id. The call order below matters because each step fills
        /// fields the next one reads: order and owner, unfinished stockups, rule, tracked fields,
        /// line numbering, then the order lines.
        /// </summary>
        public void BomStockUp(string id)
        {
            int[] invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
            int[] validStatus = new int[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            List<shipping_order> orders = new List<shipping_order>();
            List<shipping_process> processes = new List<shipping_process>();
            List<shipping_process_list> processLists = new List<shipping_process_list>();
            List<shipping_order_detail> details = new List<shipping_order_detail>();
            // The filter keeps only orders in New or PartStockup that are neither cancelled nor
            // closed. STOCKUP_STATUS_SC.Value throws on an order with no stockup status.
            relatedData.Fill(new List<string> { id }, orders, processes, processLists, details, null, null, null, null, null, null, null, null,
                n => validStatus.Contains(n.STOCKUP_STATUS_SC.Value) && !invalidStatus.Contains(n.ORDER_STATUS_SC));

            // Register and SetData place this order's rows in the related-data cache, which the
            // stockup processor later receives through SetRelatedData.
            relatedData.Register(id, null);

            List<shipping_order_detail> allOrderDetails = details.Where(n => n.SHIPPING_ORDER_ID == id).ToList();
            relatedData.SetData(orders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == id),
                processes.FirstOrDefault(n => n.ORDER_ID == id),
                processLists.Where(n => n.ORDER_ID == id).ToList(),
                allOrderDetails);

            this._order = relatedData.GetOrder();
            this._order.CheckExists(Tips.UNDEFINED);

            cacheOwnerInfo.AddOwners(new string[] { this._order.OWNER_ID }, false);

            // Must run before ReduceUnCompleteStockInvs, which reads stockupeds. It is built from
            // the SKUs of every detail that Fill returned.
            CacheStockupInfo(details);
            this.InitStockupRule();

            this.CheckStockRule(_stockupRuleDetails);

            this.InitTrackFields();

            List<shipping_stockup_detail> stockupDetails = _repo.GetByQuery<shipping_stockup_detail>(p => p.SHIPPING_ORDER_ID == id, true);
            // Numbering continues after this order's existing stockup lines: if the highest
            // existing LINE_ID is 3, new lines start at 4; with none, they start at 1.
            _lineId = stockupDetails != null && stockupDetails.Any() ? stockupDetails.Max(s => s.LINE_ID) + Decimal.One : Decimal.One;

            //获取订单明细
            this._orderDetails = _repo.GetByQuery<v_shipping_detail_list>(n => n.SHIPPING_ORDER_ID == id && validStatus.Contains((int)n.STOCKUP_STATUS_SC) && !invalidStatus.Contains(n.ORDER_STATUS_SC), true, true);
            // The view query repeats the status filter per line, so an order whose lines are all
            // finished or excluded stops here.
            if (!this._orderDetails.Any())
            {
                throw new BusinessException("没有需要处理的订单明细");
            }
            string ownerId = this._order.OWNER_ID;
            List<string> allOrderSkuIds = this._orderDetails.Select(p => p.SKU_ID).Distinct().ToList();
            // SKU and SKU UDF caches are filled for all order SKUs so that GetSkuUdf below can
            // read them.
            cacheOwnerInfo.AddSkus(ownerId, allOrderSkuIds.ToArray());
            cacheOwnerInfo.AddSkuUdfs(ownerId, allOrderSkuIds.ToArray());
            this.bomMainSkuIds = new List<string>();
            foreach (string skuId in allOrderSkuIds)
            {
                sku_udf skuUdf = cacheOwnerInfo.GetSkuUdf(ownerId, skuId);
                // A SKU counts as a BOM main item only when its SKU_UDF1 is 主件. A SKU without a
                // UDF row is not one.
                if (skuUdf?.SKU_UDF1 == "主件")
                {
                    bomMainSkuIds.Add(skuId);
                }
            }
            if (bomMainSkuIds.Any())
            {
                // The lock is scoped to the warehouse by SetWhId. It is held until the using block
                // ends, across the inventory read, the in-memory deductions, the processor run and
                // the commit.
                using (var qLockMan = QuantumLockManagerProxy.GetQuantumLockManager("Stockup", null, null, QuantumLockManagerProxy.LockCondition.NoWait, null, null, null))
                {
                    qLockMan.SetWhId(CommonMethod.GetWhGid(this._unity));

                    qLockMan.Lock();
                    _invList = GetAllInvs();

                    // Runs before CheckInvs, so stock entirely held by unfinished stockup lines is
                    // removed and counts as missing.
                    ReduceUnCompleteStockInvs(_invList);

                    CheckInvs();
                    // BOM rows are loaded only for this owner's main items. Their
                    // COMPONENT_SKU_IDs become the child SKUs.
                    List<bom_detail> bomDetails = _repo.GetByQuery<bom_detail>(p => p.OWNER_ID == ownerId && bomMainSkuIds.Contains(p.SKU_ID), true);
                    this.bomChildSkuIds = bomDetails.Select(p => p.COMPONENT_SKU_ID).Distinct().ToList();

                    List<string> bomAllSkuIds = bomMainSkuIds.Union(bomChildSkuIds).ToList();

                    // BOM stocking runs first and decrements _invList, so the ordinary lines built
                    // next draw only on what the sets left.
                    List<shipping_stockup_detail> bomStockUpDetails = OrginizationBomStock(ownerId, bomDetails);

                    // Order lines whose SKU is a main item or a component are left to the BOM
                    // path, even when no set consumes them.
                    List<v_shipping_detail_list> noBomOrderDetails = _orderDetails.Where(p => !bomAllSkuIds.Contains(p.SKU_ID)).ToList();
                    List<shipping_stockup_detail> normalStockUpDetails = OrginizationNormalStock(noBomOrderDetails);

                    //先调用备货
                    var option = new ShippingOrderOptions { IsNotReloadDetail = true, IsCreateStockupDetail = true };
                    // The processor is configured, given the shared related data and both line
                    // lists, and told not to commit; the Commit after this block writes the work.
                    // Ordinary lines are submitted here only together with BOM lines.
                    if (bomStockUpDetails.Any())
                    {
                        var allocates = bomStockUpDetails.Select(p => p.ORDER_LINE_ID.Value).Distinct().ToList();

                        stockupOrderProcessor.SetOptions(option);
                        stockupOrderProcessor.SetRelatedData(this.relatedData);
                        stockupOrderProcessor.SetProcessData(bomStockUpDetails.Concat(normalStockUpDetails).ToList());
                        stockupOrderProcessor.SetIsAutoCommit(false);
                        stockupOrderProcessor.Exceute(id);
                    };
                    // Commit runs whether or not any BOM line was built, and still inside the
                    // lock.
                    AppServiceCommon.Commit(this);
                }
            }
            else
            {
                // Without main items, the order goes to the standard stockup of
                // ShippingOrderAppService, and the lock and inventory steps above are not used.
                var allocateAppService = this._unity.Resolve<ShippingOrderAppService>();
                allocateAppService.Stockup(new List<string> { id }, null);
            }
        }

        /// <summary>
        /// Subtracts from the loaded inventory what unfinished stockup lines in stockupeds hold but
        /// have not picked. Lines are matched to inventory by the rule's tracked fields plus
        /// OWNER_ID, and rows with nothing left are then dropped.
        /// </summary>
        private void ReduceUnCompleteStockInvs(List<vinventory> invList)
        {
            // stockupeds is built per owner by CacheStockupInfo. With no owner entries there is
            // nothing to subtract.
            if (!this.stockupeds.Any()) return;

            //按规则里面的字段汇总当前库存
            var trackFields = this.StockupRuleTrackFilters.Select(p => p.FIELD_ID).ToList();
            // Unlike InitTrackFields, this list keeps SKU_ID if the rule tracks it and adds
            // OWNER_ID. A stockup line therefore offsets only inventory with the same owner and
            // the same tracked values.
            trackFields.Add(nameof(vinventory.OWNER_ID));
            var invListGroup = invList.GroupBy(p => p.OWNER_ID).ToDictionary(k => k.Key, v => v.ToList());
            foreach (var invOwners in invListGroup)
            {
                // 当前货主
                string ownerId = invOwners.Key;

                if (!stockupeds.ContainsKey(ownerId)) continue;

                var invOwnerSkuGroup = invOwners.Value.GroupBy(p => p.SKU_ID).ToDictionary(k => k.Key, v => v.ToList());
                foreach (var invOwnerSku in invOwnerSkuGroup)
                {
                    var skuId = invOwnerSku.Key;
                    var skuStockups = stockupeds[ownerId];
                    if (skuStockups == null || !skuStockups.ContainsKey(skuId)) continue;

                    // 当前货主+SKUID - 备货明细
                    List<shipping_stockup_detail> stockups = stockupeds[ownerId][skuId];
                    // 当前货主+SKUID - 库存对象
                    List<vinventory> invs = invOwnerSku.Value.ToList();

                    //计算每行减掉的量
                    var stockupGoOutDetails = stockups.GroupBy(p => SCM.WMS7.Service.Common.CommonMethod.GenerateUniqueKey(p, trackFields.ToArray()))
                                   .ToDictionary(k => k.Key, v => v.ToList().Sum(p => CommonMethod.GetDecReduce(p.STOCKUP_QTY, p.PICKED_QTY)));
                    //当前库存分组
                    var invGroup = invs.GroupBy(p => SCM.WMS7.Service.Common.CommonMethod.GenerateUniqueKey(p, trackFields.ToArray())).ToDictionary(k => k.Key, v => v.ToList());
                    // For each inventory key, the outstanding quantity of the matching stockup
                    // lines is taken from the rows in list order. Keys with no stockup lines are
                    // left untouched.
                    foreach (var inv in invGroup)
                    {
                        var invGroupKey = inv.Key;
                        if (!stockupGoOutDetails.ContainsKey(invGroupKey)) continue;
                        decimal shouldReduceQty = stockupGoOutDetails[invGroupKey];
                        foreach (var invValue in inv.Value)
                        {
                            // Example: 8 outstanding over rows with 5 and 6 available takes 5 from
                            // the first row and 3 from the second, then stops at zero.
                            decimal reducedQty = Math.Min(shouldReduceQty, invValue.AVAILABLE_QTY.Value);
                            invValue.AVAILABLE_QTY = CommonMethod.GetDecReduce(invValue.AVAILABLE_QTY, reducedQty);
                            shouldReduceQty -= reducedQty;
                            if (shouldReduceQty <= 0) { break; }
                        }
                    }
                }
            }


            // Rows reduced to zero or below are removed, so CheckInvs and the stocking steps see
            // only stock with something still free.
            invList.RemoveAll(p => p.AVAILABLE_QTY <= 0);
 
        }

        //组织普通订单明细备货
        private List<shipping_stockup_detail> OrginizationNormalStock(List<v_shipping_detail_list> noBomOrderDetails)
        {
            // Lines are handled per SKU against the _invList rows of that SKU. The inventory
            // objects are shared, so stock taken by one SKU group is gone for every later step.
            Dictionary<string, List<v_shipping_detail_list>> detailsBySkuId = noBomOrderDetails.GroupBy(p => p.SKU_ID).ToDictionary(k => k.Key, v => v.ToList());
            List<shipping_stockup_detail> allStockUps = new List<shipping_stockup_detail>();
            foreach (var detailGrp in detailsBySkuId)
            {
                var skuId = detailGrp.Key;
                // Only the SKU is matched here because _invList already holds only the order
                // owner's stock.
                List<vinventory> invs = this._invList.Where(p => p.SKU_ID == skuId).ToList();
                Dictionary<v_shipping_detail_list, decimal> canStockQtyByDetail = new Dictionary<v_shipping_detail_list, decimal>();
                foreach (var detail in detailGrp.Value)
                {
                    decimal canStockQty = CalcCanStockQty(detail);
                    // Lines already fully allocated, picked, shipped or stocked up get no entry.
                    if (canStockQty <= 0) continue;
                    canStockQtyByDetail.Add(detail, canStockQty);
                }
                var stockUpDetails = GenerateStockUpDetail(this._order, canStockQtyByDetail, invs);
                allStockUps.AddRange(stockUpDetails);
            }
            return allStockUps;

        }

        private void CheckInvs()
        {

            // This is reached after ReduceUnCompleteStockInvs, so an empty list means no free
            // stock of the owner remains.
            if (this._invList == null || !this._invList.Any())
            {
                throw new BusinessException("未查询到符合条件的库存,请检查!");
            }

        }

        /// <summary>
        /// Resolves the allocate rule for a line: its own ALLOCATE_RULE_ID, else the SKU rule's,
        /// else the owner's. The result is null or empty if none of them sets one.
        /// </summary>
        private string GetAllocateRuleId(v_shipping_detail_list detail)
        {
            string allocateRuleId = detail.ALLOCATE_RULE_ID;
            if (string.IsNullOrEmpty(allocateRuleId))
            {
                allocateRuleId = this.cacheOwnerInfo.GetSkuRule(detail.OWNER_ID, detail.SKU_ID)?.ALLOCATE_RULE_ID;
                if (string.IsNullOrEmpty(allocateRuleId))
                {
                    allocateRuleId = this.cacheOwnerInfo.GetOwner(detail.OWNER_ID, false)?.ALLOCATE_RULE_ID;
                }
            }
            return allocateRuleId;
        }

        /// <summary>
        /// Builds stockup lines for BOM main items and their components so that each set comes from
        /// one trackFieldIds key. A main line is stocked only as far as every component's order
        /// lines and inventory at the same key can follow in BOM_QTY proportion.
        /// </summary>
        private List<shipping_stockup_detail> OrginizationBomStock(string ownerId, List<bom_detail> bomDetails)
        {
            var bomAllSkuIds = this.bomMainSkuIds.Union(this.bomChildSkuIds).ToList();
            // BOM rows are grouped by BOM_ID, and each main line looks up its BOM by OWNER_ID +
            // "_" + SKU_ID. A BOM is therefore found only when its id has that form.
            var fullBomDetails = bomDetails.GroupBy(g => g.BOM_ID).ToDictionary(k => k.Key, v => v.ToList());
            IEnumerable<v_shipping_detail_list> bomMainOrderDetails = this._orderDetails.Where(p => bomMainSkuIds.Contains(p.SKU_ID));
            var bomChildOrderDetails = _orderDetails.Where(p => bomChildSkuIds.Contains(p.SKU_ID));
            List<shipping_stockup_detail> allBomStockLog = new List<shipping_stockup_detail>();
            foreach (var detail in bomMainOrderDetails)
            {
                //为当前货主+主件
                string ownerSkuId = detail.OWNER_ID + "_" + detail.SKU_ID;
                if (!fullBomDetails.ContainsKey(ownerSkuId)) { continue; }
                var details = fullBomDetails[ownerSkuId];
                if (details == null || !details.Any()) continue;

                var mainSkuId = details.First().SKU_ID;

                // BOM_QTY is the component quantity per main unit. ToDictionary throws if a BOM
                // lists the same component twice.
                Dictionary<string, decimal> bomPercent = details.ToDictionary(k => k.COMPONENT_SKU_ID, v => v.BOM_QTY);
                List<vinventory> mainInvs = this._invList.Where(p => p.OWNER_ID == ownerId && p.SKU_ID == mainSkuId).ToList();

                // Main-item stock is split by the trackFieldIds values (LOC and LPN_ID when
                // tracked), which is the unit within which a whole set is stocked.
                var invGroup = mainInvs.GroupBy(p => CommonMethod.GenerateUniqueKey(p, this.trackFieldIds.ToArray())).ToDictionary(k => k.Key, v => v.ToList());
                var mainSkuCanStockQty = CalcCanStockQty(detail);
                if (mainSkuCanStockQty <= 0) continue;

                List<v_shipping_detail_list> childrenOrderDetails = bomChildOrderDetails.Where(p => bomPercent.Keys.Contains(p.SKU_ID)).ToList();
                childrenOrderDetails = childrenOrderDetails.Where(p => CalcCanStockQty(p) > 0).ToList();
                var skuGroup = childrenOrderDetails.GroupBy(p => p.SKU_ID);
                // Per component, the summed shortfall of its order lines. CalcCanStockQty reads
                // the live line values, which earlier sets may already have raised.
                Dictionary<string, decimal> needStockFromAllSkus = skuGroup.ToDictionary(k => k.Key, v => v.Sum(s => CalcCanStockQty(s)));

                // A set is stocked only when every component has an order line that is still
                // short. One missing component skips this main line.
                if (bomPercent.Keys.Count != needStockFromAllSkus.Keys.Count) continue;

                decimal needQty = mainSkuCanStockQty;
                foreach (var child_SkuId_SumQty in needStockFromAllSkus)
                {
                    decimal each = bomPercent[child_SkuId_SumQty.Key];

                    // Example: main shortfall 10; component A with BOM_QTY 2 short 15 gives
                    // floor(7.5) = 7; component B with BOM_QTY 1 short 9 gives 9. needQty is
                    // therefore 7 sets.
                    needQty = Math.Min(Math.Floor(child_SkuId_SumQty.Value / each), needQty);
                }

                if (needQty <= 0) continue;

                foreach (var childSkuId in needStockFromAllSkus.Keys.ToArray())
                {
                    needStockFromAllSkus[childSkuId] = needQty * bomPercent[childSkuId];
                }

                foreach (var invGrp in invGroup)
                {
                    // available starts as the sets that the main stock at this key can give,
                    // capped by needQty. Each component's stock at the same key then lowers it to
                    // whole sets.
                    decimal available = Math.Min(needQty, invGrp.Value.Sum(p => p.AVAILABLE_QTY.Value));
                    Dictionary<string, List<vinventory>> allSkuInvs = new Dictionary<string, List<vinventory>>();

                    var itemNoEnough = false;
                    foreach (var item in needStockFromAllSkus)
                    {
                        // Component stock must share the main group's key. A component with no
                        // stock here skips the whole key.
                        var itemInvs = this._invList.Where(p => p.OWNER_ID == ownerId && p.SKU_ID == item.Key).Where(p => CommonMethod.GenerateUniqueKey(p, trackFieldIds.ToArray()) == invGrp.Key).ToList();
                        if (!itemInvs.Any())
                        {
                            itemNoEnough = true;
                            break;
                        }

                        allSkuInvs.Add(item.Key, itemInvs);
                        decimal totalAvaliable = itemInvs.Sum(p => p.AVAILABLE_QTY.Value);
                        decimal each = bomPercent[item.Key];
                        // Example: with 7 sets wanted, 9 units of a BOM_QTY 2 component at this
                        // key give floor(4.5) = 4 sets.
                        available = Math.Min(Math.Floor(totalAvaliable / each), available);
                    }

                    if (itemNoEnough || available <= 0) continue;

                    Dictionary<string, decimal> eachSkuOut = new Dictionary<string, decimal>();
                    foreach (var item in needStockFromAllSkus)
                    {
                        decimal each = bomPercent[item.Key];
                        // Component quantities follow the set count, so 4 sets with BOM_QTY 2
                        // gives 8 units.
                        decimal skuCount = available * each;
                        eachSkuOut.Add(item.Key, skuCount);
                    }

                    // The main line is stocked for exactly the set count, from the main stock at
                    // this key.
                    var mainOutDetail = GenerateStockUpDetail(this._order, new Dictionary<v_shipping_detail_list, decimal>() { { detail, available } }, invGrp.Value);
                    allBomStockLog.AddRange(mainOutDetail);

                    foreach (var item in eachSkuOut)
                    {
                        var skuId = item.Key;
                        decimal qty = item.Value;

                        var itemInvs = allSkuInvs[item.Key];
                        var detailBys = childrenOrderDetails.Where(p => p.SKU_ID == skuId).ToList();
                        Dictionary<v_shipping_detail_list, decimal> allocated = new Dictionary<v_shipping_detail_list, decimal>();
                        // Component units go to the component's order lines in turn, each up to
                        // its current shortfall. For example, 8 units over lines short 5 and 6
                        // gives 5 and 3.
                        foreach (var child in detailBys)
                        {
                            decimal value = Math.Min(qty, CalcCanStockQty(child));
                            qty -= value;
                            allocated.Add(child, value);
                            if (qty <= 0)
                            {
                                break;
                            }
                        }
                        // Stocked from the component rows at this key that were gathered above for
                        // the check.
                        var itemStockUps = GenerateStockUpDetail(this._order, allocated, itemInvs);
                        allBomStockLog.AddRange(itemStockUps);
                    }
                    // The remaining sets carry over to the next key, so one main line can be split
                    // over several locations.
                    needQty -= available;
                    if (needQty <= 0) break;
                }

            }
            return allBomStockLog;
        }


        /// <summary>
        /// Shortfall of an order line: GetDecReduce of ORDER_QTY and the larger of the GetDecPlus
        /// total of allocated, picked and shipped, and STOCKUP_QTY. With a total of 5 and
        /// STOCKUP_QTY 4, the 5 is used. STOCKUP_QTY.Value throws when the line has no stockup
        /// quantity.
        /// </summary>
        private decimal CalcCanStockQty(v_shipping_detail_list detail)
        {
            var allocatedOrPickedOrShipped = CommonMethod.GetDecPlus(detail.ALLOCATED_QTY, detail.PICKED_QTY, detail.SHIPPED_QTY);
            var stockUpQty = detail.STOCKUP_QTY.Value;
            var canStockQty = CommonMethod.GetDecReduce(detail.ORDER_QTY, Math.Max(allocatedOrPickedOrShipped, stockUpQty));


            return canStockQty;
        }

        /// <summary>
        /// 缓存备货信息: per owner and SKU, the unfinished stockup lines (status 10/20 with an
        /// unpicked quantity) of the order's SKUs, as the wave order stockup strategy caches them.
        /// </summary>
        private void CacheStockupInfo(List<shipping_order_detail> details)
        {
            // Rebuilt on each call. The query covers unfinished lines of these SKUs from any order
            // of the owner, not just this one, so stock held by other orders' unfinished lines is
            // also deducted.
            this.stockupeds = new Dictionary<string, Dictionary<string, List<shipping_stockup_detail>>>();
            foreach (var propItem in details.GroupBy(n => n.OWNER_ID))
            {
                var ownerId = propItem.Key;
                var skuIds = propItem.Select(n => n.SKU_ID).Distinct().ToArray();
                this.stockupeds.Add(ownerId, this._repo.GetByQuery<shipping_stockup_detail>(n => n.OWNER_ID == ownerId
                && skuIds.Contains(n.SKU_ID) && new[] { 10, 20 }.Contains(n.STOCKUP_STATUS_SC)
                && (n.STOCKUP_QTY - n.PICKED_QTY) > (decimal?)0, true, true).GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList()));
            }
        }

        /// <summary>
        /// The available stock of the order's owner (main items, components and ordinary SKUs).
        /// </summary>
        private List<vinventory> GetAllInvs()
        {
            string ownerId = this._order.OWNER_ID;
            // Lists made with Where over _invList hold these same objects, so each in-memory
            // deduction is seen by every later step.
            return _repo.GetByQuery<vinventory>(p => p.OWNER_ID == ownerId && p.AVAILABLE_QTY > 0, true);
        }

        /// <summary>
        /// 生成备货明细: a New stockup line of the order line over the inventory row; the tracked
        /// fields take the row's values, and LINE_ID continues from _lineId.
        /// </summary>
        private shipping_stockup_detail Geneate(shipping_order order, v_shipping_detail_list detail, vinventory inv, decimal stockUpQty)
        {
            // LINE_ID uses post-increment, so with _lineId at 4 this line gets 4 and the next gets
            // 5.
            var stockup = new shipping_stockup_detail
            {
                OWNER_ID = detail.OWNER_ID,
                SKU_OWNER_ID = detail.SKU_OWNER_ID,
                SKU_ID = detail.SKU_ID,
                SKU_NAME = detail.SKU_NAME,
                WH_ID = detail.WH_ID,
                SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID,
                ORDER_LINE_ID = detail.LINE_ID,
                CUSTOMER_ID = detail.CUSTOMER_ID,
                WAVE_ID = detail.WAVE_ID,
                STOCKUP_STATUS_SC = OrderStockupStatus.New,
                STOCKUP_QTY = stockUpQty,
                PICKED_QTY = 0,
                LINE_ID = _lineId++
            };
            // Each tracked stockup property is filled from the vinventory property of the same
            // name, so SetValue needs the two property types to match.
            foreach (var trackField in this.trackFields)
            {
                var pi = this.trackInvFields?.FirstOrDefault(n => n.Name == trackField.Name);
                if (pi != null)
                {
                    trackField.SetValue(stockup, pi.GetValue(inv, null));
                }
            }
            return stockup;
        }

        /// <summary>
        /// Creates stockup lines for each pair of order line and quantity, walking invList in order
        /// and taking from each row with stock until the quantity is met. Rows are decremented in
        /// place, and any quantity still open when the rows run out is not stocked.
        /// </summary>
        private List<shipping_stockup_detail> GenerateStockUpDetail(shipping_order order, Dictionary<v_shipping_detail_list, decimal> details, List<vinventory> invList)
        {
            List<shipping_stockup_detail> result = new List<shipping_stockup_detail>();

            foreach (var item in details)
            {
                v_shipping_detail_list detail = item.Key;
                decimal canStockQty = item.Value;
                foreach (vinventory inv in invList)
                {
                    if (inv.AVAILABLE_QTY.Value > 0)
                    {
                        // Example: 7 wanted over rows with 4 and 5 available yields lines of 4 and
                        // 3, leaving the rows at 0 and 2.
                        decimal stockUpQty = Math.Min(inv.AVAILABLE_QTY.Value, canStockQty);
                        shipping_stockup_detail stockUpDetail = Geneate(order, detail, inv, stockUpQty);
                        result.Add(stockUpDetail);

                        inv.AVAILABLE_QTY = inv.AVAILABLE_QTY - stockUpQty;
                        // ALLOCATED_QTY and STOCKUP_QTY are raised on the view object so CalcCanStockQty on the
                        // same line afterwards sees the new shortfall.
                        detail.ALLOCATED_QTY = detail.ALLOCATED_QTY + stockUpQty;
                        detail.STOCKUP_QTY = detail.STOCKUP_QTY + stockUpQty;
                        canStockQty -= stockUpQty;
                        // The loop ends at exactly zero. Since stockUpQty never exceeds
                        // canStockQty, it cannot go below.
                        if (canStockQty == 0) break;
                    }
                }
            }
            return result;
        }
        #endregion
    }
}
