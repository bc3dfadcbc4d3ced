/*
 * Matches the stock received on inbound receipt lines against open shipping order lines and turns
 * the match into pick records. A caller first registers the receipt line or lines, and optionally
 * a SKU, an LPN history and query flags, through an Init overload and RegisterRule. GetDetail then
 * fills the SQL templates from inboundSql to list the candidate order lines, and the rule service
 * sets their distribute quantities. ConfirmOnly and ConfirmOnlyToFCL take the received history
 * rows, subtract what earlier distribution picks already hold, pair order rows with history rows
 * through a strategy, and create allocations and optionally picks. They then update the receipt
 * line's distribution status and commit. All of this runs on mutable instance fields, so each
 * instance holds the state of one distribution, and Init must come before GetDetail or a confirm.
 */
using Dapper;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Enums;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using SCM.WMS7.Service.Common.DistributeOnlyStrategy;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 分货单Service类
    /// </summary>
    public partial class DistributeService : BaseService
    {
        /// <summary>
        /// 工作上下文
        /// </summary>
        private IWmsWorkContext _unity;

        /// <summary>
        /// 收货明细表
        /// </summary>
        private receipt_detail _receiptDetail;

        /// <summary>
        /// 收货明细列表
        /// </summary>
        private List<receipt_detail> _receiptDetails;

        /// <summary>
        /// 是否查询模式
        /// </summary>
        private bool _isSearchMode;

        /// <summary>
        /// 通过SKUID分货
        /// </summary>
        private string _distributeSkuId;

        /// <summary>
        /// 通过收货ID列表分货
        /// </summary>
        private List<string> _mutltReceiptIds;

        /// <summary>
        /// 分货规则service
        /// </summary>
        private DistributeRuleService _ruleService;

        /// <summary>
        /// _unity and _ruleService were read but set nowhere: taken from the work context.
        /// </summary>
        public DistributeService(IWmsWorkContext unity)
        {
            _unity = unity;
            // The rule service reads through the repository resolved from this same context.
            // HasRule, CanUpdateLot, GetDetail and the SQL builders all dereference it, so it has
            // to exist before any Init or RegisterRule call.
            _ruleService = new DistributeRuleService(unity.Resolve<CrudRepositoryBase>());
            // The distribution queries of the warehouse's database type and the pack lookup (nothing set them).
            inboundSql = ExecuteSql.SqlFactory.CreateInstance<IInboundSql>(unity);
            // Only ConfirmOnlyToFCL reads this service. It registers the pack ids of the histories
            // there and splits each allocated quantity into package-sized picks.
            _skuPackService = unity.Resolve<ISkuPackService>();
        }

        /// <summary>
        /// 指定出库单一起分货
        /// </summary>
        private List<shipping_order_detail> _shippingOrders;

        /// <summary>
        /// 代分货总数
        /// </summary>
        private decimal _totalDistributedQty;

        /// <summary>
        /// 是否查询已分货完成的数据
        /// </summary>
        private bool _includeDistributed;

        /// <summary>
        /// 是否查询全部数据
        /// </summary>
        private bool _includeAll;

        /// <summary>
        /// 供应商ID
        /// </summary>
        private string _customerId;

        /// <summary>
        /// 是否查询全部出库单
        /// </summary>
        private bool _includeAllData;

        /// <summary>
        /// 分页
        /// </summary>
        private PageInfo _page;

        /// <summary>
        /// 出库流程步骤(默认计划)
        /// </summary>
        private int _toShippingStep;

        /// <summary>
        /// 是否需要更新出库数据以及相关DEV、Soft中心库存信息
        /// </summary>
        private bool _isUpdateShipping;

        /// <summary>
        /// 批次属性是否手动模式
        /// </summary>
        private bool _isManual;

        /// <summary>
        /// 所有者相关数据缓存
        /// </summary>
        private CacheOwnerInfo cacheOwnerInfo;

        /// <summary>
        /// 订单相关数据
        /// </summary>
        private List<ShippingOrderRelatedData> relatedDatas;

        /// <summary>
        /// 收货相关数据缓存
        /// </summary>
        private CacheReceiptInfo cacheReceiptInfo;

        /// <summary>
        /// 收货操作属性
        /// </summary>
        private ReceiptOptions rOptions;

        /// <summary>
        /// 订单操作属性
        /// </summary>
        private ShippingOrderOptions sOptions;

        /// <summary>
        /// 是否分完关联receipt_line_id的
        /// </summary>
        private bool _includeReceiptLineId;

        /// <summary>
        /// 入库出库sql接口
        /// </summary>
        private IInboundSql inboundSql;

        /// <summary>
        /// 收货单历史记录
        /// </summary>
        private List<receipt_detail_history> _receiptHistorydata;

        /// <summary>
        /// 台车号
        /// </summary>
        private string _cartonNo;

        /// <summary>
        /// 分货LPN
        /// </summary>
        private string _distributeLpnId;

        /// <summary>
        /// SKU包装
        /// </summary>
        private ISkuPackService _skuPackService;

        /// <summary>
        /// 出库订单分配流程
        /// </summary>
        private Common.Processor.OrderProcessor.AllocationProcessor orderAllocationProc;

        /// <summary>
        /// 设置缓存数据
        /// </summary>
        /// <param name="cacheOwnerInfo">所有者相关数据缓存</param>
        /// <param name="relatedDatas">订单相关数据</param>
        /// <param name="cacheReceiptInfo">收货相关数据缓存</param>
        public void SetCacheData(CacheOwnerInfo cacheOwnerInfo = null, List<ShippingOrderRelatedData> relatedDatas = null, CacheReceiptInfo cacheReceiptInfo = null)
        {
            // Each cache is stored as given, null included. ConfirmOnlyToFCL calls
            // cacheOwnerInfo.AddSkuRules without a null check, so this must be called with an
            // owner cache before that confirm.
            this.cacheOwnerInfo = cacheOwnerInfo;
            this.relatedDatas = relatedDatas;
            this.cacheReceiptInfo = cacheReceiptInfo;
        }

        /// <summary>
        /// 设置单据操作属性
        /// </summary>
        /// <param name="rOptions">收货操作属性</param>
        /// <param name="sOptions">订单操作属性</param>
        public void SetOptions(ReceiptOptions rOptions, ShippingOrderOptions sOptions)
        {
            // Both confirm paths pass sOptions to the AllocationProcessor and the PickProcessor
            // before each manual execution.
            this.rOptions = rOptions;
            this.sOptions = sOptions;
        }

        /// <summary>
        /// 设置台车号
        /// </summary>
        /// <param name="cartonNo">台车号</param>
        public void SetCartonNo(string cartonNo)
        {
            _cartonNo = cartonNo;
        }

        /// <summary>
        /// 自动填充数据
        /// </summary>
        /// <typeparam name="T">数据结构类型</typeparam>
        /// <param name="oraModel">数据模型</param>
        public void AutoFillModelData<T>(T oraModel)
        {
            // The common fill runs first, with the work context, and the base class fill runs
            // after it. UpdateReceiptStatus relies on this to stamp a receipt line whose
            // distribution status it has just changed.
            CommonMethod.AutoFillModelData<T>(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 收货明细表
        /// </summary>
        public receipt_detail ReceiptDetail { get { return _receiptDetail; } private set { _receiptDetail = value; } }

        /// <summary>
        /// 已分货
        /// </summary>
        public bool IsDistributeComplete { get { return _receiptDetail.DISTRIBUTE_STATUS_SC == ProcessStatus.Complete; } }

        /// <summary>
        /// 是否通过SKU分货
        /// </summary>
        private bool DistributebySku
        {
            get
            {
                // This is true only when a non-empty line list and a SKU id are both registered.
                // Init(list, null) and the single-line Init overloads leave it false, so most
                // methods then take the single _receiptDetail path.
                return _receiptDetails != null && _receiptDetails.Count > 0 && !string.IsNullOrEmpty(_distributeSkuId);
            }
        }

        /// <summary>
        /// 重置
        /// </summary>
        public void Reset()
        {
            // Only these two values are cleared. The rule, the lines, the SKU, _isManual and the
            // other query flags keep their values across a Reset.
            _includeDistributed = false;
            // Nulling the cached id list makes MutltReceiptIds rebuild it from _receiptDetails on
            // its next read.
            _mutltReceiptIds = null;
        }

        /// <summary>
        /// 是否通过LPN分货
        /// </summary>
        private bool DistributebyLpn { get { return !string.IsNullOrEmpty(_distributeLpnId) && ReceiptHistoryData != null && ReceiptHistoryData.Any(a => a.LPN_ID == _distributeLpnId); } }

        /// <summary>
        /// 是否可以更新批次
        /// </summary>
        public bool CanUpdateLot
        {
            get
            {
                // The lot may be updated unless a registered rule with a detail says to hide it.
                // For example, IS_HIDE_LOT "Y" gives false, while "N", null, or no registered rule
                // gives true.
                if (_ruleService != null)
                {
                    if (!_ruleService.IsRegisterSucceed || _ruleService.Detail == null)
                        return true;

                    return _ruleService.Detail.IS_HIDE_LOT != "Y";
                }
                return true;
            }
        }

        /// <summary>
        /// 是否绑定容器
        /// </summary>
        public string IS_BINDING_CONTAINER
        {
            get
            {
                // Without a registered rule or a rule detail the container-binding flag falls back
                // to "N".
                if(HasRule && _ruleService.Detail != null)
                {
                    return _ruleService.Detail.IS_BINDING_CONTAINER;
                }

                return "N";
            }
        }

        /// <summary>
        /// 有没有分货规则
        /// </summary>
        public bool HasRule { get { return _ruleService.IsRegisterSucceed; } }

        /// <summary>
        /// 拣货明细
        /// </summary>
        public List<shipping_pick_detail> PickDetails { get; private set; }

        /// <summary>
        /// 分货初始化
        /// </summary>
        /// <param name="detail">收货明细表</param>
        /// <param name="skuId">SkuId</param>
        public void Init(List<receipt_detail> detail, string skuId)
        {
            // The SKU is stored before the check because DistributebySku reads _distributeSkuId.
            this._distributeSkuId = skuId;
            // Clearing the single line sends GetReceiptHistory, GetDistributePickInfos and the SQL
            // builders down their list paths. These take the receipt id and owner from the first
            // line.
            _receiptDetail = null;
            _receiptDetails = detail;

            if (DistributebySku)
            {
                // In SKU mode every registered line must carry the same SKU. Lines with SKUs A and
                // B throw, while an empty or null list skips the check because DistributebySku is
                // then false.
                if (detail.Select(n => n.SKU_ID).Distinct().Count() > 1)
                {
                    throw new BusinessException(C.R("DistributeService_000006"));
                }
            }
        }

        /// <summary>
        /// 分货初始化 without a SKU: showOnlyDistributable keeps GetDetail to the rows still to
        /// distribute; otherwise it gives the rows already distributed.
        /// </summary>
        public void Init(List<receipt_detail> details, bool showOnlyDistributable)
        {
            // The SKU id is null, so the list is registered without SKU mode.
            Init(details, (string)null);
            // showOnlyDistributable true leaves _includeDistributed false, so GetDetail runs the
            // not-distributed query. false switches it to the distributed query.
            _includeDistributed = !showOnlyDistributable;
        }

        /// <summary>
        /// 分货初始化(单个收货明细)
        /// </summary>
        /// <param name="detail">收货明细</param>
        /// <param name="totalDistributeQty">本次分货总量</param>
        public void Init(receipt_detail detail, decimal totalDistributeQty)
        {
            // The line is kept both as the single line and as a one-element list, so code that
            // reads _receiptDetails.First() sees the same row.
            _receiptDetail = detail;
            // _distributeSkuId is not touched here. A SKU left from an earlier list Init keeps
            // DistributebySku true with this one-line list.
            _receiptDetails = new List<receipt_detail> { detail };
            // Both confirms overwrite this total with the remaining received quantity. GetDetail's
            // automatic calculation uses whatever value is current.
            _totalDistributedQty = totalDistributeQty;
        }

        /// <summary>
        /// 分货初始化 with the query flags: includeDistributed picks the rows already distributed
        /// (true) or those still to distribute (false; null keeps the default), includeAllData also
        /// lists orders that are closed, cancelled or shipped, includeReceiptLineId gives each row its
        /// receipt line.
        /// </summary>
        public void Init(receipt_detail detail, decimal totalDistributeQty, bool? includeDistributed, bool includeAllData = false, bool includeReceiptLineId = false)
        {
            Init(detail, totalDistributeQty);
            // The flags are set after the line is registered, so they survive the base Init, which
            // does not touch them.
            SetQueryFlags(includeDistributed, includeAllData, includeReceiptLineId);
        }

        /// <summary>
        /// 分货初始化 with the query flags (see the single-line form) and the distribution rule.
        /// </summary>
        public void Init(receipt_detail detail, decimal totalDistributeQty, bool? includeDistributed, bool includeAllData, string distributeRuleId)
        {
            Init(detail, totalDistributeQty, includeDistributed, includeAllData);
            // The rule is registered last. GetDetail returns an empty list until IsRegisterSucceed
            // holds.
            RegisterRule(distributeRuleId);
        }

        /// <summary>
        /// 分货初始化 of several lines with the query flags (see the single-line form).
        /// </summary>
        public void Init(List<receipt_detail> details, bool? includeDistributed, bool includeAllData = false, bool includeReceiptLineId = false)
        {
            Init(details, (string)null);
            // Passing a null SKU keeps the list out of SKU mode, as with the bool overload.
            SetQueryFlags(includeDistributed, includeAllData, includeReceiptLineId);
        }

        /// <summary>
        /// 分货初始化 of one receipt line read by its key, for its received quantity.
        /// </summary>
        public void Init(string receiptId, decimal lineId)
        {
            // The line is read by its composite key of receipt id and line id.
            var detail = _unity.Resolve<CrudRepositoryBase>().GetByID<receipt_detail>(receiptId, lineId);
            if (detail == null)
            {
                throw new BusinessException(string.Format(C.R("Inbound_000179"), receiptId + "_" + lineId));
            }
            // A null received quantity becomes a distribution total of 0.
            Init(detail, detail.RECEIVED_QTY ?? 0);
        }

        private void SetQueryFlags(bool? includeDistributed, bool includeAllData, bool includeReceiptLineId)
        {
            // A null flag keeps the current value. That is false by default, or whatever
            // Init(list, bool) or an earlier call set.
            if (includeDistributed.HasValue)
            {
                _includeDistributed = includeDistributed.Value;
            }
            // The other two flags are overwritten on every call, so a later Init without them
            // turns them off again.
            _includeAllData = includeAllData;
            _includeReceiptLineId = includeReceiptLineId;
        }

        /// <summary>
        /// 注册分货规则
        /// </summary>
        /// <param name="distributeRuleId">分货规则ID</param>
        public void RegisterRule(string distributeRuleId)
        {
            // The rule service holds the registration result. HasRule and CheckRuleExist read
            // IsRegisterSucceed afterwards.
            _ruleService.RegisterRule(distributeRuleId);
        }

        /// <summary>
        /// 收货历史记录
        /// </summary>
        public List<receipt_detail_history> ReceiptHistoryData
        {
            get
            {
                return _receiptHistorydata;
            }
            set
            {
                _receiptHistorydata = value;
            }
        }

        /// <summary>
        /// 收货ID列表
        /// </summary>
        private List<string> MutltReceiptIds
        {
            get
            {
                // The id list is built once, on the first read in SKU mode, with one entry per
                // line and duplicates kept. Outside SKU mode it stays null unless it is set
                // directly.
                if (_mutltReceiptIds == null && DistributebySku)
                {
                    _mutltReceiptIds = _receiptDetails.Select(n => n.RECEIPT_ID).ToList();
                }
                return _mutltReceiptIds;
            }
            set
            {
                _mutltReceiptIds = value;
            }
        }

        /// <summary>
        /// 手动分货
        /// </summary>
        public void ManualDistribute()
        {
            // With this flag GetDetail only loads the pack for each row and does not compute
            // quantities. Reset does not clear it.
            _isManual = true;
        }

        /// <summary>
        /// 设置是否需要刷新出库数据以及相当DEV、Soft中心库存数据
        /// </summary>
        /// <param name="needUpdate"></param>
        public void SetUpdateShipping(bool needUpdate)
        {
            _isUpdateShipping = needUpdate;
        }

        /// <summary>
        /// 设置出库订单流程
        /// </summary>
        /// <param name="step">流程步骤</param>
        public void SetShippingStep(int step)
        {
            // A step outside the Allocated to Shipped range is ignored and the previous step
            // stays. Both confirms compare this step with OrderStatus.Allocated and
            // OrderStatus.Picked.
            if(step >= OrderStatus.Allocated &&  step <= OrderStatus.Shipped)
            {
                _toShippingStep = step;
            }
        }

        /// <summary>
        /// 设置明细查询条件
        /// </summary>
        /// <param name="customerId">供应商ID</param>
        /// <param name="page">分页对象</param>
        public void SetDetailCondition(string customerId, PageInfo page = null)
        {
            // Both SQL builders read the customer id as an extra filter. GetDetail reads the page
            // for its ORDER BY and for in-memory sorting.
            _customerId = customerId;
            _page = page;
        }

        /// <summary>
        /// 得到分货数据
        /// </summary>
        /// <param name="isNeedTotaldistributedQty">是否需要出库已领取量</param>
        /// <returns>分货数据</returns>
        public List<DistributeDetailQueryDTO> GetDetail(bool isNeedTotaldistributedQty = false)
        {
            // Without a registered rule no query runs, and the result is an empty list.
            if (_ruleService.IsRegisterSucceed)
            {
                // Each query is built only when it is needed. With _includeAll both are built, and
                // otherwise only the one that _includeDistributed selects.
                var distributedSql = (_includeAll || _includeDistributed) ? BuildDistributedSql() : null;
                var notDistributedSql = (_includeAll || !_includeDistributed) ? BuildNoDistributedSql() : null;

                string sql = null;
                if (_includeAll)
                {
                    // The base query has slots {0} and {1}, which take the distributed and the
                    // not-distributed subqueries.
                    sql = inboundSql.BuildGetDistributeDetailQueryBaseSql();
                    sql = string.Format(sql, distributedSql, notDistributedSql);

                    var orderBy = string.Empty;
                    // The sort field goes into the SQL text as written, so only identifier-like
                    // values pass. "SOD.LINE_ID" is accepted, while "LINE_ID DESC" fails on the
                    // space and leaves no ORDER BY.
                    if (_isSearchMode && _page != null && !string.IsNullOrEmpty(_page.SortField)
                        && Regex.IsMatch(_page.SortField, @"^[A-Za-z_][A-Za-z0-9_.]*$"))
                    {
                        orderBy = $"ORDER BY {_page.SortField}";
                    }

                    // The placeholder is replaced even when no order is set, so it does not stay
                    // in the SQL.
                    sql = sql.Replace("@ORDERBY@", orderBy);
                }
                else
                {
                    // Without _includeAll the single query built above is run on its own.
                    sql = _includeDistributed ? distributedSql : notDistributedSql;
                }

                var crud = _unity.Resolve<CrudRepository<DistributeDetailQueryDTO>>();

                sql = CommonMethod.SpecStrMethod(sql);

                // Each result row becomes a DistributeDetailQueryDTO. The rest of this method
                // works on this list in memory.
                List<DistributeDetailQueryDTO> list = crud.SqlQuery(sql);

                if (!_isSearchMode)
                {
                    // In SKU mode the first registered line supplies the pack and owners. All
                    // lines share one SKU there, which Init checks.
                    receipt_detail receiptDetail = DistributebySku ? _receiptDetails.First() : _receiptDetail;

                    //整理数据
                    foreach (var n in list)
                    {
                        //计量单位
                        n.PACK_ID = receiptDetail.PACK_ID;

                        //货主
                        n.OWNER_ID = receiptDetail.OWNER_ID;
                        n.SKU_OWNER_ID = receiptDetail.SKU_OWNER_ID;
                    }

                    // In automatic mode the rule service fills the distribute quantities within
                    // _totalDistributedQty, using pack level "3". In manual mode it only resolves
                    // the pack, so quantities stay as queried.
                    if (!_isManual)
                    {
                        list = _ruleService.CalcDistributeQty(_totalDistributedQty, list, "3");
                    }
                    else
                    {
                        _ruleService.GetPack(list, "3");
                    }

                    // The rows are sorted in memory only when the DTO has a property of that exact
                    // name. A missing direction counts as ascending.
                    if (list.Count > 0 && _page != null && !string.IsNullOrEmpty(_page.SortField)
                        && list.First().GetType().GetProperty(_page.SortField) != null)
                    {
                        var isAsc = string.IsNullOrEmpty(_page.SortDirection) || "asc".Equals(_page.SortDirection, StringComparison.OrdinalIgnoreCase);
                        var lambda = new DefaultLambdaExpression<DistributeDetailQueryDTO>();
                        lambda.Append(_page.SortField);
                        // The key is built from the field name through the expression helper and
                        // compiled once for the whole sort.
                        var temp = lambda.GetExpression<string>().Compile();
                        if (isAsc)
                        {
                            list = list.OrderBy(temp).ToList();
                        }
                        else
                        {
                            list = list.OrderByDescending(temp).ToList();
                        }
                    }

                    // These values overwrite the pack set from the receipt line above with the
                    // pack the rule service used. A null PACK_QTY becomes 0.
                    foreach (var n in list)
                    {
                        n.PACK_QTY = _ruleService.UsedPackDetail.PACK_QTY ?? default(decimal);
                        n.PACK_ID = _ruleService.UsedPackDetail.PACK_ID;
                        n.UOM_ID = _ruleService.UsedPackDetail.UOM_ID;
                    }
                }
                else
                {
                    // In search mode each SKU group takes its pack from the registered line with
                    // that SKU. A group with no matching line keeps its queried values.
                    foreach (var g in list.GroupBy(n => n.SKU_ID))
                    {
                        pack_detail pack = null;
                        receipt_detail r = _receiptDetails.FirstOrDefault(n => n.SKU_ID == g.Key);
                        if (r != null)
                        {
                            pack = GetPackDetail(r);

                            foreach (var p in g)
                            {
                                // Without a pack the rows get PACK_QTY 1 and keep their queried
                                // PACK_ID and UOM_ID.
                                if (pack == null)
                                {
                                    p.PACK_QTY = 1;
                                }
                                else
                                {
                                    p.PACK_QTY = pack.PACK_QTY ?? default(decimal);
                                    p.PACK_ID = pack.PACK_ID;
                                    p.UOM_ID = pack.UOM_ID;
                                }
                            }
                        }
                    }
                }

                if (isNeedTotaldistributedQty)
                {
                    // One query loads the order lines for all rows, filtering order ids and line
                    // ids separately. It can return extra pairs, so the loop below matches on both
                    // keys.
                    var orderIds = list.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                    var lineIds = list.Select(n => n.LINE_ID).Distinct().ToList();
                    var orders = _unity.Resolve<CrudRepositoryBase>().GetByQuery<shipping_order_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)
                        && lineIds.Contains(n.LINE_ID));

                    foreach (var item in list)
                    {
                        var order = orders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && n.LINE_ID == item.LINE_ID);
                        if (order != null)
                        {
                            // The total is the allocated, picked and shipped quantities added
                            // together. If any of them is null, the nullable sum is null and the
                            // total becomes 0, so 5 + 3 + null gives 0.
                            item.TOTAL_DISTRIBUTED_QTY = (order.ALLOCATED_QTY + order.PICKED_QTY + order.SHIPPED_QTY) ?? 0;
                        }
                    }
                }

                return list;
            }
            return new List<DistributeDetailQueryDTO>();
        }

        /// <summary>
        /// 得到出库单明细
        /// </summary>
        /// <param name="lotOrderDetails">出库订单明细</param>
        /// <param name="customers">供应商</param>
        /// <param name="lot">批次属性</param>
        /// <returns>出库单明细</returns>
        public List<DistributeDetailQueryDTO> BuildDistributeDetails(List<v_shipping_detail_list> lotOrderDetails,
            List<customer> customers = null, LotAttributeDTO lot = null)
        {
            // Each view row becomes one DTO in the same order. An empty input gives an empty list.
            var list = new List<DistributeDetailQueryDTO>();

            foreach (var item in lotOrderDetails)
            {
                var d = WmsAutoMapper.Mapper.Map<v_shipping_detail_list, DistributeDetailQueryDTO>(item);
                // As in GetDetail, a null in any of the three quantities makes the whole sum null
                // and the result 0.
                d.DISTRIBUTED_QTY = (item.ALLOCATED_QTY + item.PICKED_QTY + item.SHIPPED_QTY) ?? 0;
                if (lot != null)
                {
                    // The same lot object is set on every row.
                    d.LOT = lot;
                }

                if (customers != null)
                {
                    // Rows without a customer id, or whose customer is not in the list, keep the
                    // ORDER_PRIOR that the mapper set.
                    if (!string.IsNullOrEmpty(d.CUSTOMER_ID))
                    {
                        var customer = customers.FirstOrDefault(n => n.CUSTOMER_ID == d.CUSTOMER_ID);
                        if (customer != null)
                        {
                            d.ORDER_PRIOR = customer.ORDER_PRIOR;
                        }
                    }
                }

                list.Add(d);
            }

            return list;
        }

        /// <summary>
        /// 得到入库单历史信息: the registered histories (only the distributed LPN's when
        /// distributing by LPN), else the received rows of the registered receipt line(s).
        /// </summary>
        private List<receipt_detail_history> GetReceiptHistory()
        {
            // Histories registered through ReceiptHistoryData take precedence over the database.
            // In LPN mode only the rows of that LPN are kept.
            if (ReceiptHistoryData != null)
            {
                return DistributebyLpn ? ReceiptHistoryData.Where(n => n.LPN_ID == _distributeLpnId).ToList() : ReceiptHistoryData;
            }
            var historyCrud = _unity.Resolve<CrudRepository<receipt_detail_history>>();
            if (_receiptDetail == null)
            {
                // The list path takes the receipt id from the first line, so all registered lines
                // are expected to belong to one receipt. Only rows with a positive received
                // quantity are read.
                var receiptId = _receiptDetails.First().RECEIPT_ID;
                var lineIds = _receiptDetails.Select(n => n.LINE_ID).ToList();
                return historyCrud.GetByQuery(n => n.RECEIPT_ID == receiptId && lineIds.Contains(n.RECEIPT_LINE_ID) && n.RECEIVED_QTY > 0);
            }
            // The single-line path reads the positive received rows of that one line.
            return historyCrud.GetByQuery(n => n.RECEIPT_ID == _receiptDetail.RECEIPT_ID && n.RECEIPT_LINE_ID == _receiptDetail.LINE_ID && n.RECEIVED_QTY > 0);
        }

        /// <summary>
        /// 把已分货的库存去掉
        /// </summary>
        /// <param name="histories">入库单历史记录</param>
        /// <param name="picks">拣货信息</param>
        /// <returns></returns>
        private List<receipt_detail_history> RemoveDistributed(List<receipt_detail_history> histories, List<shipping_pick_detail> picks)
        {
            // With no picks the histories come back unchanged, and the mapper is not called.
            if (picks.Count > 0)
            {
                histories = WmsAutoMapper.Mapper.Map<List<receipt_detail_history>, List<receipt_detail_history>>(histories);

                // Picks are grouped by PICK_UDF1, which the confirm methods set to the GUID of the
                // history row the pick came from.
                foreach (var pick in picks.GroupBy(n => n.PICK_UDF1))
                {
                    // A pick whose GUID matches no history is skipped here. ConfirmOnly throws in
                    // the same case.
                    var h = histories.FirstOrDefault(n => n.GUID == pick.Key);
                    if (h != null)
                    {
                        var pickQty = pick.Sum(n => n.ALLOCATED_QTY + n.PICKED_QTY + n.SHIPPED_QTY);
                        // A history whose quantity is fully taken is removed, and a partly taken
                        // one is reduced. With received 10, picks of 4 leave 6, while picks of 10
                        // or more remove the row.
                        if ((h.RECEIVED_QTY ?? 0) <= pickQty)
                        {
                            histories.Remove(h);
                        }
                        else
                        {
                            h.RECEIVED_QTY -= pickQty;
                        }
                    }
                }
            }

            return histories;
        }

        /// <summary>
        /// 计算分货数量
        /// </summary>
        /// <param name="list">需要分货的数据</param>
        /// <returns>剩余数量</returns>
        public decimal CalcDistributeQty(List<DistributeDetailQueryDTO> list)
        {
            // The rule service fills the rows it is given. Only the remaining quantity comes back
            // to the caller, because the reassigned list is local.
            list = _ruleService.CalcDistributeQty(_totalDistributedQty, list, "3");
            return _ruleService.SuplusQty;
        }

        /// <summary>
        /// 计量单位
        /// </summary>
        /// <param name="detail">收货明细</param>
        /// <returns>计量单位</returns>
        public pack_detail GetPackDetail(receipt_detail detail)
        {
            if (detail == null)
                return null;

            // Pack level "3" is used when it exists with a positive quantity. Otherwise level "1"
            // is returned, which may be null.
            var pack = CacheMethod.GetPackDetail(detail.PACK_ID, "3", _unity);
            if (pack != null && pack.PACK_QTY > 0)
                return pack;

            return CacheMethod.GetPackDetail(detail.PACK_ID, "1", _unity);
        }

        /// <summary>
        /// 计量单位数量
        /// </summary>
        /// <param name="detail">收货明细</param>
        /// <returns>计量单位转换率</returns>
        public decimal GetPackQty(receipt_detail detail)
        {
            // A missing line or a level "3" pack without a positive quantity gives 1. Unlike
            // GetPackDetail, level "1" is not consulted.
            if (detail == null)
                return 1;
            var pack = CacheMethod.GetPackDetail(detail.PACK_ID, "3", _unity);
            if (pack != null && pack.PACK_QTY > 0)
                return pack.PACK_QTY.Value;
            return 1;
        }

        /// <summary>
        /// 转义SQL字符串值
        /// </summary>
        /// <param name="value">字符串值</param>
        /// <returns>转义后的值</returns>
        private static string EscapeSqlValue(string value)
        {
            // Backslashes are doubled and single quotes are doubled, so O'Neil becomes O''Neil and
            // a\b becomes a\\b. A null result makes the following Replace call delete its
            // placeholder.
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// 得到租户已分货数量SQL
        /// </summary>
        /// <param name="param">Sql参数</param>
        /// <returns>租户已分货数量</returns>
        private string BuildDistributedQtySql(List<object> param)
        {
            // The placeholder numbers continue from the parameters already in the list, so with 2
            // existing parameters the first line uses @p2.
            int index = param.Count;
            string sql = @"SELECT LA.RECEIPT_ID,LA.RECEIPT_LINE_ID AS LINE_ID,SUM(PD.ALLOCATED_QTY+PD.PICKED_QTY+PD.SHIPPED_QTY) AS DISTRIBUTED_QTY
                        FROM LOT_ATTRIBUTE LA 
                        INNER JOIN SHIPPING_PICK_DETAIL PD ON LA.LOT = PD.LOT
                        WHERE LA.RECEIPT_ID = '@RECEIPT_ID@' AND @LINECONDITION@
                        GROUP BY LA.RECEIPT_ID,LA.RECEIPT_LINE_ID";

            if (_isSearchMode)
            {
                List<string> spstr = new List<string>();
                foreach (receipt_detail detail in _receiptDetails)
                {
                    // Each line adds one @p placeholder and pushes its line id in the same order.
                    // The receipt id is pushed after all of them.
                    spstr.Add(string.Format("@p{0}", index++));
                    param.Add(detail.LINE_ID);
                }

                param.Add(_receiptDetails.First().RECEIPT_ID);

                sql = sql.Replace("@LINECONDITION@", string.Format("LA.RECEIPT_LINE_ID IN ({0})", string.Join(",", spstr)));
            }
            else
            {
                // The single-line path puts the line id into the SQL text and also pushes it and
                // the receipt id as parameters.
                sql = sql.Replace("@LINECONDITION@", string.Format("LA.RECEIPT_LINE_ID = {0}", _receiptDetail.LINE_ID));
                param.Add(_receiptDetail.LINE_ID);
                param.Add(_receiptDetail.RECEIPT_ID);
            }

            // The receipt id is escaped and quoted in the SQL text.
            sql = sql.Replace("@RECEIPT_ID@", EscapeSqlValue(_receiptDetails.First().RECEIPT_ID));
            return string.Format(sql, index++, index++);
        }

        /// <summary>
        /// 已分货查询条件
        /// </summary>
        /// <returns>Sql语句</returns>
        private string BuildDistributedSql()
        {
            StringBuilder sb = new StringBuilder();
            var sql = inboundSql.BuildDistributedBaseSql();

            string rid = string.Empty;
            string owner = string.Empty;

            // In search or SKU mode the condition covers every registered line, while the receipt
            // id and owner come from the first line.
            if (_isSearchMode || DistributebySku)
            {
                var spstr = new List<string>();
                foreach (receipt_detail detail in _receiptDetails)
                {
                    // Line ids are decimal numbers written straight into the IN list, so they need
                    // no quoting.
                    spstr.Add(string.Format("{0}", detail.LINE_ID));
                }

                rid = _receiptDetails.First().RECEIPT_ID;
                owner = _receiptDetails.First().OWNER_ID;
                sql = sql.Replace("@LINECONDITION@", string.Format("LA.RECEIPT_LINE_ID IN ({0})", string.Join(",", spstr)));
            }
            else
            {

                // Otherwise only the single registered line is matched.
                sql = sql.Replace("@LINECONDITION@", string.Format("LA.RECEIPT_LINE_ID = {0}", _receiptDetail.LINE_ID));
                rid = _receiptDetail.RECEIPT_ID;
                owner = _receiptDetail.OWNER_ID;
            }

            if (!_includeAllData)
            {
                // Unless all data is requested, orders that are closed, cancelled, or at or past
                // the Shipped status are left out.
                sb.AppendFormat(" AND SOD.ORDER_STATUS_SC NOT IN ({0}) AND SOD.ORDER_STATUS_SC < {1}", string.Join(",", new[] { CommonStatus.Closed, CommonStatus.Cancelled }), OrderStatus.Shipped);
            }

            if (!string.IsNullOrEmpty(_customerId))
            {
                // Text values are quoted and escaped with EscapeSqlValue before they are appended.
                sb.AppendFormat(" AND STP.CUSTOMER_ID = '{0}'", EscapeSqlValue(_customerId));
            }

            if (DistributebySku)
            {
                // The SKU filter applies only in SKU mode.
                sb.AppendFormat(" AND SOD.SKU_ID = '{0}'", EscapeSqlValue(_distributeSkuId));
            }

            // The LPN filter applies only when the registered histories contain the distributed
            // LPN.
            if (DistributebyLpn)
            {
                sb.AppendFormat(" AND PD.LPN_ID = '{0}'", EscapeSqlValue(_distributeLpnId));
            }
           
            // @CONDITION@ is replaced first and the receipt id and owner after it. All filters are
            // appended as text, so the template only needs these placeholders.
            return sql.Replace("@CONDITION@", sb.ToString()).Replace("@RECEIPT_ID@", EscapeSqlValue(rid)).Replace("@OWNER_ID@", EscapeSqlValue(owner));
        }

        /// <summary>
        /// 未分货查询条件
        /// </summary>
        /// <returns>Sql语句</returns>
        private string BuildNoDistributedSql()
        {
            StringBuilder relationSb = new StringBuilder();
            StringBuilder sb = new StringBuilder();

            string receiptLineIdField = null;
            string receiptLineIdGroup = null;
            string receiptId = string.Empty;
            string owner = string.Empty;

            // With line ids requested, each row carries its receipt line and the query groups by
            // it. Otherwise every row gets RECEIPT_LINE_ID 0 and no extra group column.
            if (_includeReceiptLineId)
            {
                receiptLineIdField = ",RD.LINE_ID AS RECEIPT_LINE_ID";
                receiptLineIdGroup = ",RD.LINE_ID";
            }
            else
            {
                receiptLineIdField = ",0 AS RECEIPT_LINE_ID";
                receiptLineIdGroup = "";
            }

            var sql = inboundSql.BuildNoDistributedBaseSql().Replace("@RECEIPTLINEIDFIELD@", receiptLineIdField).Replace("@RECEIPTLINEIDGROUP@", receiptLineIdGroup);

            // The list and single-line choice works as in BuildDistributedSql, but the condition
            // uses RD.LINE_ID.
            if (_isSearchMode || DistributebySku)
            {
                var spstr = new List<string>();
                foreach (receipt_detail detail in _receiptDetails)
                {
                    spstr.Add(string.Format("{0}", detail.LINE_ID));
                }

                receiptId = _receiptDetails.First().RECEIPT_ID;
                owner = _receiptDetails.First().OWNER_ID;
                sql = sql.Replace("@LINECONDITION@", string.Format("RD.LINE_ID IN ({0})", string.Join(",", spstr)));
            }
            else
            {
                sql = sql.Replace("@LINECONDITION@", string.Format("RD.LINE_ID = {0}", _receiptDetail.LINE_ID));
                receiptId = _receiptDetail.RECEIPT_ID;
                owner = _receiptDetail.OWNER_ID;
            }

            // In LPN mode the receipt rows are joined to their history rows and restricted to that
            // LPN. Otherwise both placeholders are removed.
            if (DistributebyLpn)
            {
                sql = sql.Replace("@RECEIVING@", " JOIN RECEIPT_DETAIL_HISTORY RDH ON RD.RECEIPT_ID = RDH.RECEIPT_ID AND RD.LINE_ID = RDH.RECEIPT_LINE_ID ");
                sql = sql.Replace("@RECEIVINGWHERE@", string.Format(" AND RDH.LPN_ID = '{0}' ", EscapeSqlValue(_distributeLpnId)));
            }
            else
            {
                sql = sql.Replace("@RECEIVING@",string.Empty);
                sql = sql.Replace("@RECEIVINGWHERE@", string.Empty);
            }


            //分货规则中的关系
            if (_ruleService.HasRelation<receipt_detail>())
            {
                // The relations are taken from the first registered line, or from the single line.
                receipt_detail detail = _isSearchMode || DistributebySku ? _receiptDetails.First() : _receiptDetail;
                foreach (var item in _ruleService.MapRelations(detail, "SHIPPING_ORDER_DETAIL"))
                {
                    relationSb.AppendFormat(" AND SOD.{0} = RD.{1}", item.Key, item.Value);
                }
            }

            // The status filter is the same one the distributed query uses.
            if (!_includeAllData)
            {
                sb.AppendFormat(" AND SOD.ORDER_STATUS_SC NOT IN ({0}) AND SOD.ORDER_STATUS_SC < {1}", string.Join(",", new[] { CommonStatus.Closed, CommonStatus.Cancelled }), OrderStatus.Shipped);
            }

            if (!string.IsNullOrEmpty(_customerId))
            {
                sb.AppendFormat(" AND STP.CUSTOMER_ID = '{0}'", EscapeSqlValue(_customerId));
            }

            if (DistributebySku)
            {
                sb.AppendFormat(" AND SOD.SKU_ID = '{0}'", EscapeSqlValue(_distributeSkuId));
            }

            // Here @RULERELATION@ is filled as well as the placeholders that BuildDistributedSql
            // fills.
            return sql.Replace("@RULERELATION@", relationSb.ToString()).Replace("@CONDITION@", sb.ToString()).Replace("@RECEIPT_ID@", EscapeSqlValue(receiptId)).Replace("@OWNER_ID@", EscapeSqlValue(owner));
        }

        /// <summary>
        /// 设置订单分配
        /// </summary>
        /// <param name="allocationProc">分配流程</param>
        public void SetAllocationProc(Common.Processor.OrderProcessor.AllocationProcessor allocationProc)
        {
            // ConfirmOnly uses this processor only when the shipping step equals
            // OrderStatus.Allocated.
            orderAllocationProc = allocationProc;
        }

        /// <summary>
        /// 丢掉无用数据
        /// </summary>
        /// <param name="details">明细</param>
        /// <returns>数据</returns>
        public List<DistributeDetailQueryDTO> DropUselessData(List<DistributeDetailQueryDTO> details)
        {
            // Rows with a zero or negative distribute quantity are dropped, and a new list is
            // returned.
            return details.Where(n => n.DISTRIBUTE_QTY > 0).ToList();
        }

        /// <summary>
        /// 客户确认
        /// </summary>
        /// <param name="details">预分配的出库单</param>
        /// <param name="isComplated">标识为已分货完成</param>
        /// <param name="appointedStrategy">指定的分货策略</param>
        /// <param name="distributedReceived">衍生收货</param>
        /// <param name="relatedData">订单相关数据</param>
        public void ConfirmOnly(List<DistributeDetailQueryDTO> details = null, bool? isComplated = null, 
            IDistributeOnlyStrategy appointedStrategy = null, DistributedReceivedHistory distributedReceived = null, 
            ShippingOrderRelatedData relatedData = null)
        {
            // The rule check runs only when GetDetail will be used to build the rows. Rows passed
            // in are taken without a registered rule.
            if(details == null)
            {
                CheckRuleExist();
            }

            CheckReceived(isComplated);

            var h = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            var wrap = _unity.Resolve<Common.EFEx.UnitOfWorkWrap<scmwmsContext>>();
            var order = _unity.Resolve<AllocationProcessor>();
            var pick = _unity.Resolve<PickProcessor>();
            var pickCrud = _unity.Resolve<CrudRepository<shipping_pick_detail>>();
            IDistributeOnlyStrategy distributeOnlyStrategy = null;

            //得到没分货数量
            List<receipt_detail_history> histories = null;
            // Without derived data the histories come from the registration or the database,
            // through GetReceiptHistory.
            if (distributedReceived == null)
            {
                //得到入库单历史信息
                histories = GetReceiptHistory();
            }
            else
            {
                histories = distributedReceived.Histories;

                if (histories == null)
                {
                    // Derived data must carry histories. A null list throws with the name
                    // "distributedReceived.Histories".
                    throw new ArgumentNullException($"{nameof(distributedReceived)}.{nameof(distributedReceived.Histories)}");
                }
            }

            // With IgnoneDistributed set, earlier distribution picks are not subtracted and an
            // empty history list is not rejected.
            if (distributedReceived == null || !distributedReceived.IgnoneDistributed)
            {
                //得到需要加回来的数量、获取收货中已经分配的数量
                var pickDetails = GetDistributePickInfos(pickCrud);

                if (pickDetails.Count > 0)
                {
                    // The subtraction below works on the list the mapper returns, not on the list
                    // read above.
                    histories = WmsAutoMapper.Mapper.Map<List<receipt_detail_history>, List<receipt_detail_history>>(histories);

                    foreach (var pick1 in pickDetails.GroupBy(n => n.PICK_UDF1))
                    {
                        var h1 = histories.FirstOrDefault(n => n.GUID == pick1.Key);
                        // Every earlier pick must point to a history row through its GUID. A pick
                        // whose PICK_UDF1 matches no row stops the confirm.
                        if (h1 == null)
                        {
                            throw new BusinessException(C.R("DistributeService_000007"));
                        }
                        var pickQty = pick1.Sum(n => n.ALLOCATED_QTY + n.PICKED_QTY + n.SHIPPED_QTY);
                        // This is the same rule as RemoveDistributed: with received 10, picks of 4
                        // leave 6, and picks of 10 remove the row.
                        if ((h1.RECEIVED_QTY ?? 0) <= pickQty)
                        {
                            histories.Remove(h1);
                        }
                        else
                        {
                            h1.RECEIVED_QTY -= pickQty;
                        }
                    }
                }

                if (histories.Count == 0)
                {
                    // If nothing received is left to distribute, the confirm is refused.
                    throw new BusinessException(C.R("DistributeService_000008"));
                }
            }

            //总量
            _totalDistributedQty = histories.Sum(n => n.RECEIVED_QTY ?? 0);

            //得到出库单明细,
            if (details == null)
            {
                // Rows built here are limited by the rule service to the total just computed.
                details = GetDetail();
            }
            else
            {
                CheckHasBeenDistribute();
            }

            // Zero rows are removed from the caller's list itself, and they stay removed after the
            // confirm.
            details.RemoveAll(n => n.DISTRIBUTE_QTY == 0);
            CheckCanDistribute(details);

            // The walk below consumes DISTRIBUTE_QTY. The values saved here by row reference are
            // written back at the end.
            var clone = details.ToDictionary(n => n, n => n.DISTRIBUTE_QTY);

            // LPN mode needs every history to carry a real LPN, meaning neither empty nor "N/A".
            // An empty history list, possible with IgnoneDistributed, also gives true.
            bool hasLpnId = !histories.Any(n => string.IsNullOrEmpty(n.LPN_ID) || "N/A".Equals(n.LPN_ID));

            // The flag is true only when every row has a customer, and it is passed to the LPN
            // strategy.
            bool hasCustomer = !details.Any(n => string.IsNullOrEmpty(n.CUSTOMER_ID));

            // An appointed strategy is chosen first, then the LPN strategy, then the factory
            // default.
            if (appointedStrategy != null)
            {
                distributeOnlyStrategy = appointedStrategy;
            }
            else if (hasLpnId)
            {
                distributeOnlyStrategy = new DistributeOnlyStrategyByLpn(hasCustomer);
            }
            else
            {
                distributeOnlyStrategy = DistributeOnlyStrategyFactory.CreateInstance();
            }

            // Picks are collected fresh on each confirm. Callers read them through PickDetails
            // afterwards.
            PickDetails = new List<shipping_pick_detail>();

            // Each entry pairs a group of order rows with the history rows that may fill them.
            var map = distributeOnlyStrategy.BuildDistributeGroup(details, histories);

            //防止从头更新
            var histotiesClone = histories.ToDictionary(n => n, n => n.RECEIVED_QTY ?? 0);

            var shippingOrderDetailPicks = new Dictionary<shipping_order_detail, List<ShippingPickDetailQueryDTO>>();
            foreach (var g in map)
            {
                var details1 = g.Key;

                //防止少分
                var idx = 0;
                foreach (var h1 in g.Value)
                {
                    //单条收货备份（为了防止少分,因为可能从其他地方分配）
                    decimal h1Clone;
                    
                    // A history the strategy created itself is not in the saved remainders, so it
                    // uses its own received quantity.
                    if (!histotiesClone.ContainsKey(h1))
                    {
                        h1Clone = h1.RECEIVED_QTY ?? 0;
                    }
                    else
                    {
                        h1Clone = histotiesClone[h1];
                    }
                    
                    decimal tempHqty = h1Clone;
                    // This fills order rows in turn from one history. With history 8 and rows of 5
                    // and 6, the first row gets 5 and the index moves on, then the second row gets
                    // 3 and keeps 3 open. A following history of 4 gives the second row 3 and ends
                    // the group with 1 left.
                    while (tempHqty > 0 && idx < details1.Count)
                    {
                        decimal allocatedQty = decimal.Zero;
                        var detail2 = details1[idx];
                        if (detail2.DISTRIBUTE_QTY > tempHqty)
                        {
                            detail2.DISTRIBUTE_QTY -= tempHqty;

                            allocatedQty = tempHqty;
                            tempHqty = 0;
                        }
                        else
                        {
                            tempHqty -= detail2.DISTRIBUTE_QTY;
                            allocatedQty = detail2.DISTRIBUTE_QTY;
                            detail2.DISTRIBUTE_QTY = decimal.Zero;
                            idx++;
                        }

                        shipping_order_detail detail = null;
                        // With related data the order line comes from that cache. Otherwise the
                        // allocation processor loads it.
                        if (relatedData != null)
                        {
                            relatedData.Register(detail2.SHIPPING_ORDER_ID, null);
                            detail = relatedData.GetDetail(detail2.LINE_ID);
                        }
                        else
                        {
                            order.SetProcessData(detail2.SHIPPING_ORDER_ID, detail2.LINE_ID);
                            detail = order.Detail;
                        }

                        // An order row whose line cannot be found stops the confirm.
                        if(detail == null)
                        {
                            throw new BusinessException(C.R("VAS_000007"));
                        }

                        // The picks are collected per order line object, so each line is allocated
                        // once with all its picks.
                        if (!shippingOrderDetailPicks.ContainsKey(detail))
                            shippingOrderDetailPicks.Add(detail, new List<ShippingPickDetailQueryDTO>());

                        // The pick records the history GUID, the receipt id and the receipt line
                        // as text in PICK_UDF1, PICK_UDF3 and PICK_UDF4. GetDistributePickInfos,
                        // RemoveDistributed and SearchDistributedQty read them back.
                        shippingOrderDetailPicks[detail].Add(new ShippingPickDetailQueryDTO()
                        {
                            WH_ID = detail.WH_ID,
                            SHIPPING_ORDER_ID = detail.SHIPPING_ORDER_ID,
                            ORDER_LINE_ID = detail.LINE_ID,
                            ORDER_STATUS_SC = OrderStatus.New.ToString(),
                            OWNER_ID = detail.OWNER_ID,
                            SKU_ID = detail.SKU_ID,
                            SKU_NAME = detail.SKU_NAME,
                            ALLOCATED_QTY = allocatedQty,
                            PACK_ID = detail.PACK_ID,
                            PACK_QTY = detail.PACK_QTY ?? 0,
                            UOM_ID = detail.UOM_ID,
                            EA_UOM_ID = detail.EA_UOM_ID,
                            LOC = h1.LOC,
                            LOT = h1.LOT,
                            KEY_LOT = h1.KEY_LOT,
                            LPN_ID = h1.LPN_ID,
                            CASE_ID = h1.CASE_ID,
                            PICK_UDF1 = h1.GUID,
                            PICK_UDF2 = "分货",
                            PICK_UDF3 = h1.RECEIPT_ID,
                            PICK_UDF4 = h1.RECEIPT_LINE_ID.ToString()
                        });
                    }

                    // The remainder of a history is saved, so later groups do not use its quantity
                    // again.
                    if (histotiesClone.ContainsKey(h1))
                    {
                        histotiesClone[h1] = tempHqty;
                    }
                }
            }

            // With an allocation processor and the Allocated step, each order line's picks go
            // through that processor. This path does no picking and does not fill PickDetails.
            if (orderAllocationProc != null && _toShippingStep == OrderStatus.Allocated)
            {
                foreach (var item in shippingOrderDetailPicks)
                {
                    orderAllocationProc.SetProcessData(item.Value);
                    orderAllocationProc.Exceute(item.Key.SHIPPING_ORDER_ID);
                }
            }
            else
            {
                foreach (var item in shippingOrderDetailPicks)
                {
                    var detail = item.Key;
                    var picks1 = item.Value;

                    // Otherwise each order line is allocated by hand with its picks.
                    order.SetProcessData(detail, false, true, null, true);
                    order.SetOptions(sOptions);
                    order.ManualExceute(picks1);

                    // At the Picked step or later, the allocated picks are picked at once.
                    if (_toShippingStep >= OrderStatus.Picked)
                    {
                        pick.SetProcessData(order.Detail, true, true, null, true);
                        pick.SetOptions(sOptions);
                        pick.ManualExceute(order.PickDetails);
                    }

                    // PickDetails gathers what the processor holds after each line.
                    PickDetails.AddRange(order.PickDetails);
                }
            }

            // In SKU mode the status is set per map group, on the receipt line of the group's
            // first history.
            if (DistributebySku)
            {
                //递归算法目前把入库单状态改成分货中，所以这里得加回来
                UpdateReceiptStatus(map, _receiptDetails, false, isComplated);
            }
            else
            {
                // Outside SKU mode only the single registered line is updated.
                UpdateReceiptStatus(false, isComplated);
            }

            // A single commit comes after all allocations, picks and status changes.
            wrap.Commit();

            //放回去
            foreach (var item in details)
            {
                // Every remaining row gets back the quantity it had before the walk.
                item.DISTRIBUTE_QTY = clone[item];
            }
        }

        /// <summary>
        /// 自动分货
        /// </summary>
        /// <param name="details">预分配的出库单</param>
        /// <param name="isComplated">标识为已分货完成</param>
        /// <param name="appointedStrategy">指定的分货策略</param>
        public void ConfirmOnlyToFCL(List<DistributeDetailQueryDTO> details = null, bool? isComplated = null, 
            IDistributeOnlyStrategy appointedStrategy = null)
        {
            // This path always requires a registered rule, even when rows are passed in.
            CheckRuleExist();

            CheckReceived(isComplated);

            var h = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            var order = _unity.Resolve<AllocationProcessor>();
            var pick = _unity.Resolve<PickProcessor>();
            var pickCrud = _unity.Resolve<CrudRepository<shipping_pick_detail>>();
            IDistributeOnlyStrategy distributeOnlyStrategy = null;

            //得到入库单历史信息
            var histories = GetReceiptHistory();

            //得到需要加回来的数量
            var pickDetails = GetDistributePickInfos(pickCrud);

            // This is the same subtraction of earlier distribution picks as in ConfirmOnly. A pick
            // without a matching history throws.
            if (pickDetails.Count > 0)
            {
                histories = WmsAutoMapper.Mapper.Map<List<receipt_detail_history>, List<receipt_detail_history>>(histories);

                foreach (var pick1 in pickDetails.GroupBy(n => n.PICK_UDF1))
                {
                    var h1 = histories.FirstOrDefault(n => n.GUID == pick1.Key);
                    if (h1 == null)
                    {
                        throw new BusinessException(C.R("DistributeService_000007"));
                    }
                    var pickQty = pick1.Sum(n => n.ALLOCATED_QTY + n.PICKED_QTY + n.SHIPPED_QTY);
                    if ((h1.RECEIVED_QTY ?? 0) <= pickQty)
                    {
                        histories.Remove(h1);
                    }
                    else
                    {
                        h1.RECEIVED_QTY -= pickQty;
                    }
                }
            }

            if (histories.Count == 0)
            {
                // The refusal carries the code "NOT_DISTRIBUTE_QTY" along with the message.
                throw new BusinessException(C.R("DistributeService_000009"), "NOT_DISTRIBUTE_QTY");
            }

            //总量
            _totalDistributedQty = histories.Sum(n => n.RECEIVED_QTY ?? 0);
            // The total is set before GetDetail, as in ConfirmOnly, so automatic quantities stay
            // within what remains.
            if (details == null)
            {
                details = GetDetail();
            }
            else
            {
                CheckHasBeenDistribute();
            }

            details.RemoveAll(n => n.DISTRIBUTE_QTY == 0);
            CheckCanDistribute(details);

            var clone = details.ToDictionary(n => n, n => n.DISTRIBUTE_QTY);

            bool hasLpnId = !histories.Any(n => string.IsNullOrEmpty(n.LPN_ID) || "N/A".Equals(n.LPN_ID));

            bool hasCustomer = !details.Any(n => string.IsNullOrEmpty(n.CUSTOMER_ID));

            if (appointedStrategy != null)
            {
                distributeOnlyStrategy = appointedStrategy;
            }
            else if (hasLpnId)
            {
                distributeOnlyStrategy = new DistributeOnlyStrategyByLpn(hasCustomer);
            }
            else
            {
                distributeOnlyStrategy = DistributeOnlyStrategyFactory.CreateInstance();
            }

            PickDetails = new List<shipping_pick_detail>();

            var map = distributeOnlyStrategy.BuildDistributeGroup(details, histories);

            //防止从头更新
            var histotiesClone = histories.ToDictionary(n => n, n => n.RECEIVED_QTY ?? 0);

            // Histories are grouped by their SKU owner, falling back to the owner, and each
            // group's SKU ids are added to the owner cache. This needs SetCacheData with an owner
            // cache first.
            foreach (var historiesByOwner in histories.GroupBy(g => string.IsNullOrEmpty(g.SKU_OWNER_ID) ? g.OWNER_ID : g.SKU_OWNER_ID))
            {
                cacheOwnerInfo.AddSkuRules(historiesByOwner.Key, historiesByOwner.Select(s => s.SKU_ID).Distinct().ToArray());
            }

            // The pack ids of all histories are registered once, before Init and GetPack are
            // called for each pick below.
            _skuPackService.Register(histories.Select(s => s.PACK_ID).Distinct().ToList());

            foreach (var g in map)
            {
                var details1 = g.Key;
                var histories1 = g.Value;
                //防止少分
                var idx = 0;
                // The fill walk works as in ConfirmOnly, with each group keeping its own order row
                // index.
                foreach (var h1 in histories1)
                {
                    //单条收货备份（为了防止少分,因为可能从其他地方分配）
                    decimal h1Clone;

                    if (!histotiesClone.ContainsKey(h1))
                    {
                        h1Clone = h1.RECEIVED_QTY ?? 0;
                    }
                    else
                    {
                        h1Clone = histotiesClone[h1];
                    }

                    decimal tempHqty = h1Clone;
                    while (tempHqty > 0 && idx < details1.Count)
                    {
                        decimal allocatedQty = decimal.Zero;
                        var detail2 = details1[idx];
                        if (detail2.DISTRIBUTE_QTY > tempHqty)
                        {
                            detail2.DISTRIBUTE_QTY -= tempHqty;

                            allocatedQty = tempHqty;
                            tempHqty = 0;
                        }
                        else
                        {
                            tempHqty -= detail2.DISTRIBUTE_QTY;
                            allocatedQty = detail2.DISTRIBUTE_QTY;
                            detail2.DISTRIBUTE_QTY = decimal.Zero;
                            idx++;
                        }

                        // Here the order line is loaded for each quantity taken, and related data
                        // is not used.
                        order.SetProcessData(detail2.SHIPPING_ORDER_ID, detail2.LINE_ID);
                        if (order.Detail == null)
                        {
                            throw new BusinessException(C.R("VAS_000007"));
                        }


                        // The pack comes from the history row, not the order line, at level "3".
                        _skuPackService.Init(h1.PACK_ID);
                        var skuPackQty = _skuPackService.GetPack("3", true).PACK_QTY ?? default(decimal);
                        var skuEaUomId = _skuPackService.GetPack("3", true).UOM_ID;

                        var details2 = new List<ShippingPickDetailQueryDTO>();
                        // Splits into one pick per package, plus a last pick with the remainder.
                        // Example: allocated 25 with pack 10 gives picks of 10, 10 and 5. The full
                        // picks use PACK_QTY 10 and the package UOM; the last uses PACK_QTY 1 and
                        // the EA UOM. If the pack quantity is 0 or less, one EA pick takes it all.
                        while (allocatedQty > 0)
                        {

                            details2.Add(new ShippingPickDetailQueryDTO()
                            {
                                WH_ID = order.Detail.WH_ID,
                                SHIPPING_ORDER_ID = order.Detail.SHIPPING_ORDER_ID,
                                ORDER_LINE_ID = order.Detail.LINE_ID,
                                ORDER_STATUS_SC = OrderStatus.New.ToString(),
                                OWNER_ID = order.Detail.OWNER_ID,
                                SKU_ID = order.Detail.SKU_ID,
                                SKU_NAME = order.Detail.SKU_NAME,
                                ALLOCATED_QTY = skuPackQty > 0 && allocatedQty >= skuPackQty ? skuPackQty : allocatedQty,
                                PACK_ID = order.Detail.PACK_ID,
                                PACK_QTY = skuPackQty > 0 && allocatedQty >= skuPackQty ? skuPackQty : 1,
                                UOM_ID = skuPackQty > 0 && allocatedQty >= skuPackQty ? skuEaUomId: order.Detail.EA_UOM_ID,
                                EA_UOM_ID = order.Detail.EA_UOM_ID,
                                LOC = h1.LOC,
                                LOT = h1.LOT,
                                KEY_LOT = h1.KEY_LOT,
                                LPN_ID = h1.LPN_ID,
                                CASE_ID = h1.CASE_ID,
                                PICK_UDF1 = h1.GUID,
                                PICK_UDF2 = "分货",
                                PICK_UDF3 = h1.RECEIPT_ID,
                                PICK_UDF4 = h1.RECEIPT_LINE_ID.ToString()
                            });
                            // On the last pass the remainder is below the pack, so 5 - 10 = -5
                            // here and that only ends the loop.
                            allocatedQty -= skuPackQty > 0 ? skuPackQty : allocatedQty;
                        }

                        // Each quantity taken is allocated at once with its package picks, instead
                        // of being gathered per order line.
                        order.SetOptions(sOptions);
                        order.ManualExceute(details2);

                        if (_toShippingStep >= OrderStatus.Picked)
                        {
                            pick.SetProcessData(order.Detail, true, true, null, true);
                            pick.SetOptions(sOptions);
                            pick.ManualExceute(order.PickDetails);
                        }

                        PickDetails.AddRange(order.PickDetails);
                    }

                    if (histotiesClone.ContainsKey(h1))
                    {
                        histotiesClone[h1] = tempHqty;
                    }
                }
            }

            // In SKU mode every registered line is updated, not only those the map groups touched.
            if (DistributebySku)
            {
                //递归算法目前把入库单状态改成分货中，所以这里得加回来
                UpdateReceiptStatus(_receiptDetails, false, isComplated);
            }
            else
            {
                UpdateReceiptStatus(false, isComplated);
            }

            // One commit, called with true, comes after all lines are processed.
            h.Commit(true);

            //放回去
            foreach (var item in details)
            {
                item.DISTRIBUTE_QTY = clone[item];
            }
        }

        /// <summary>
        /// 查询已经分货数据
        /// </summary>
        private void CheckHasBeenDistribute()
        {
        }

        /// <summary>
        /// 取消出库容器
        /// </summary>
        /// <param name="shippingPicks">拣货信息集合</param>
        private void CancelShippingContainer(List<shipping_pick_detail> shippingPicks)
        {
            // Container details are looked up by the pick ids, up to 9999 rows, with one StringIn
            // condition.
            var ids = shippingPicks.Select(n => n.PICK_ID).ToArray();
            var shpService = new ShippingContainerService(_unity);
            var list = shpService.SearchDetail(CommonMethod.BuildSearchParameters(9999, new ConditionItem()
            {
                Field = "PICK_ID",
                Method = QueryMethod.StringIn,
                Value = ids
            }));

            if (list.Count > 0)
            {
                // The details are removed per container, and each container is set before its
                // details are deleted.
                foreach (var gc in list.GroupBy(n => n.SHIPPING_CONTAINER_ID))
                {
                    shpService.SetData(gc.Key);
                    shpService.DeleteDetails(gc.ToList());
                }
            }
        }

        /// <summary>
        /// 检查分货规则
        /// </summary>
        private void CheckRuleExist()
        {
            // It is called before distributing when no rows are supplied. Without a registered
            // rule the rows could not be built.
            if (!HasRule)
            {
                throw new BusinessException(C.R("DistributeService_000010"));
            }
        }

        /// <summary>
        /// 获取拣货信息
        /// </summary>
        /// <param name="pickCrud">拣货crud</param>
        /// <returns>拣货信息集合</returns>
        private List<shipping_pick_detail> GetDistributePickInfos(CrudRepository<shipping_pick_detail> pickCrud)
        {
            //通过LPN分货
            if (DistributebyLpn)
            {
                // In LPN mode the picks of the registered lines are restricted to the distributed
                // LPN.
                var receiptIds = _receiptDetails.First().RECEIPT_ID;
                // PICK_UDF4 holds the line id as text, so line ids are compared through ToString,
                // in the same format the confirm methods wrote.
                var receiptLineIds = _receiptDetails.Select(n => n.LINE_ID.ToString()).ToArray();

                return pickCrud.GetByQuery(n => n.PICK_UDF3 == receiptIds
                && receiptLineIds.Contains(n.PICK_UDF4) && n.LPN_ID == _distributeLpnId);
            }
            else if (DistributebySku)
            {
                var receiptIds = _receiptDetails.First().RECEIPT_ID;
                var receiptLineIds = _receiptDetails.Select(n => n.LINE_ID.ToString()).ToArray();

                return pickCrud.GetByQuery(n => n.PICK_UDF3 == receiptIds
                && receiptLineIds.Contains(n.PICK_UDF4));
            }
            else
            {
                // The single-line path matches the one registered line.
                var receiptLineId = _receiptDetail.LINE_ID.ToString();
                return pickCrud.GetByQuery(n => n.PICK_UDF3 == _receiptDetail.RECEIPT_ID
                && n.PICK_UDF4 == receiptLineId);
            }
        }

        /// <summary>
        /// 获取拣货信息
        /// </summary>
        /// <param name="details">出库分货单数据集合</param>
        /// <param name="pickCrud">拣货crud</param>
        /// <param name="shippingOrderIds">出库单ID</param>
        /// <returns>拣货信息集合</returns>
        private List<shipping_pick_detail> GetDistributePickInfos(List<DistributeDetailQueryDTO> details, CrudRepository<shipping_pick_detail> pickCrud, string[] shippingOrderIds)
        {
            var receiptDetailLineID = _receiptDetail.LINE_ID.ToString();
            // Picks are filtered by the given orders and the single registered line first.
            var l = pickCrud.GetByQuery(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && n.PICK_UDF3 == _receiptDetail.RECEIPT_ID
                && n.PICK_UDF4 == receiptDetailLineID);
            // A pick is kept only when its order and order line appear among the given rows.
            l.RemoveAll(n => !details.Any(m => m.SHIPPING_ORDER_ID == n.SHIPPING_ORDER_ID && m.LINE_ID == n.ORDER_LINE_ID));
            return l;
        }

        /// <summary>
        /// 合并入库单历史记录
        /// </summary>
        /// <param name="histories">入库单历史记录</param>
        /// <returns>合并后的入库单历史记录</returns>
        private List<receipt_detail_history> MergeReceiptHistory(List<receipt_detail_history> histories)
        {
            var list = new List<receipt_detail_history>();
            // Rows with the same location, lot, key lot, LPN and case become one row with their
            // quantities summed. Rows of 3 and 4 give 7, and a null counts as 0.
            foreach (var g in histories.GroupBy(n => new { n.LOC, n.LOT, n.KEY_LOT, n.LPN_ID, n.CASE_ID }))
            {
                var g1 = g.First();

                // The merged row takes its ids from the first row of the group. Its GUID is not
                // set from the group.
                list.Add(new receipt_detail_history()
                {
                    WH_ID = g1.WH_ID,
                    RECEIPT_ID = g1.RECEIPT_ID,
                    RECEIPT_LINE_ID = g1.RECEIPT_LINE_ID,
                    RDL_LINE_ID = g1.RDL_LINE_ID,
                    LOC = g1.LOC,
                    LOT = g1.LOT,
                    KEY_LOT = g1.KEY_LOT,
                    LPN_ID = g1.LPN_ID,
                    CASE_ID = g1.CASE_ID,
                    RECEIVED_QTY = g.Sum(n => n.RECEIVED_QTY ?? 0)
                });
            }

            return list;
        }

        /// <summary>
        /// 检查是否分货完成
        /// </summary>
        /// <param name="isCancel">是否取消</param>
        private void CheckDistributeStatus(bool isCancel)
        {
            // Unless cancelling, a line already at Complete may not be distributed again.
            if (!isCancel && ReceiptDetail.DISTRIBUTE_STATUS_SC == ProcessStatus.Complete)
            {
                throw new BusinessException(C.R("DistributeService_000011"));
            }
        }

        /// <summary>
        /// 检查能否分货
        /// </summary>
        /// <param name="details">出库单集合</param>
        private void CheckCanDistribute(List<DistributeDetailQueryDTO> details)
        {
            // After the zero rows are removed, at least one row must remain.
            if (details.Count == 0)
            {
                throw new BusinessException(C.R("DistributeService_000012"));
            }
        }

        /// <summary>
        /// 检查是否已经分货
        /// </summary>
        /// <param name="shippingPicks">拣货信息集合</param>
        private void CheckDistributedQty(List<shipping_pick_detail> shippingPicks)
        {
            // If there are no distribution picks, the request is refused.
            if (shippingPicks.Count() == 0)
            {
                throw new BusinessException(C.R("DistributeService_000013"));
            }
        }

        /// <summary>
        /// 更新出库单信息
        /// </summary>
        /// <param name="details">出库单集合</param>
        private void UpdateShippingOrderInfo(IEnumerable<DistributeDetailQueryDTO> details)
        {
            foreach (var n in details)
            {
                // Each row's pallet number is copied to the matching order line in
                // _shippingOrders, and rows without a match are skipped.
                var detail = _shippingOrders.FirstOrDefault(o => o.SHIPPING_ORDER_ID == n.SHIPPING_ORDER_ID && o.LINE_ID == n.LINE_ID);
                if (detail != null)
                {
                    detail.PALLET_NO = n.PALLET_NO;
                }
            }
        }

        /// <summary>
        /// 更新入库单（递归）
        /// </summary>
        /// <param name="map">入库单信息</param>
        /// <param name="receiptDetails">入库单明细</param>
        /// <param name="isCancel">是否取消</param>
        /// <param name="isComplated">标识为已分货完成</param>
        private void UpdateReceiptStatus(List<KeyValuePair<List<DistributeDetailQueryDTO>, List<receipt_detail_history>>> map,
            List<receipt_detail> receiptDetails, bool isCancel, bool? isComplated = null)
        {
            foreach (var done in map)
            {
                // Groups with no order rows or no histories leave the receipt status untouched.
                if (done.Key.Count == 0 || done.Value.Count == 0)
                {
                    continue;
                }

                // The group's first history decides which receipt line is updated, so each group
                // is treated as belonging to one line.
                var receiptId = done.Value.First().RECEIPT_ID;
                var lineId = done.Value.First().RECEIPT_LINE_ID;

                var detail = receiptDetails.FirstOrDefault(n => n.RECEIPT_ID == receiptId && n.LINE_ID == lineId);
                if (detail != null)
                {
                    UpdateReceiptStatus(detail, isCancel, isComplated, done.Key);
                }
            }
        }

        /// <summary>
        /// 更新入库单（递归）
        /// </summary>
        /// <param name="receiptDetails">入库单明细</param>
        /// <param name="isCancel">是否取消</param>
        /// <param name="isComplated">标识为已分货完成</param>
        private void UpdateReceiptStatus(List<receipt_detail> receiptDetails, bool isCancel, bool? isComplated = null)
        {
            // Every line in the list is updated with the same cancel and completion flags.
            foreach (var n in receiptDetails)
            {
                UpdateReceiptStatus(n, isCancel, isComplated, null);
            }
        }

        /// <summary>
        /// 更新入库单明细分货状态: a locked line keeps its status; otherwise a cancel sets New, and a
        /// distribution sets Complete when completion is asserted or the line is fully received,
        /// else Processing. The distributed order lines do not change the status.
        /// </summary>
        private void UpdateReceiptStatus(receipt_detail detail, bool isCancel, bool? isComplated, List<DistributeDetailQueryDTO> distributedDetails)
        {
            // A null line or a line in Lock status is left as it is.
            if (detail == null || detail.DISTRIBUTE_STATUS_SC == ProcessStatus.Lock)
            {
                return;
            }
            // A cancel sets New. A distribution sets Complete when completion is asserted or the
            // receipt status is Received, and Processing otherwise. For example, isComplated null
            // on a line still receiving gives Processing.
            var status = isCancel ? ProcessStatus.New
                : (isComplated.GetValueOrDefault() || detail.RECEIPT_STATUS_SC == ReceiptStatus.Received ? ProcessStatus.Complete : ProcessStatus.Processing);
            // The line is written and filled only when its status changes.
            if (detail.DISTRIBUTE_STATUS_SC != status)
            {
                detail.DISTRIBUTE_STATUS_SC = status;
                AutoFillModelData(detail);
            }
        }

        /// <summary>
        /// 更新入库单
        /// </summary>
        private void UpdateReceiptDetailDistributeStatus()
        {
            // The single registered line is marked without a cancel or completion flag.
            UpdateReceiptStatus(_receiptDetail, false, null, null);
        }

        /// <summary>
        /// 更新入库单
        /// </summary>
        /// <param name="isCancel">是否取消</param>
        /// <param name="isComplated">标识为已分货完成</param>
        private void UpdateReceiptStatus(bool isCancel, bool? isComplated = null)
        {
            // The change is applied to the single registered line.
            UpdateReceiptStatus(_receiptDetail, isCancel, isComplated, null);
        }

        /// <summary>
        /// 检查分货数量
        /// </summary>
        /// <param name="detailReceives">收货明细列表</param>
        private void CheckDistributeQty(IEnumerable<DistributeDetailQueryDTO> detailReceives)
        {
            // Throws when no rows are given.
            if (detailReceives.Count() == 0)
            {
                throw new BusinessException("DistributeService_000014");
            }
        }

        /// <summary>
        /// 检查已分货数量
        /// </summary>
        /// <param name="detailReceives">收货明细列表</param>
        private void CheckDistributedQty(IEnumerable<DistributeDetailQueryDTO> detailReceives)
        {
            // Throws when no rows are given.
            if (detailReceives.Count() == 0)
            {
                throw new BusinessException("DistributeService_000015");
            }
        }

        /// <summary>
        /// 校验收货完成
        /// </summary>
        /// <param name="isComplated">标识为已分货完成</param>
        private void CheckReceived(bool? isComplated = null)
        {

        }

        /// <summary>
        /// 分货中已分出库订单明细
        /// </summary>
        /// <param name="allocateInfos">分货数量</param>
        /// <returns>出库订单明细list</returns>
        public List<ShippingPickDetailQueryDTO> BuildAllocatedDetails(Dictionary<List<shipping_order_detail>, List<receipt_detail_history>> allocateInfos)
        {
            // Each entry pairs order lines with the history rows that may fill them.
            var list = new List<ShippingPickDetailQueryDTO>();
            foreach (var item in allocateInfos)
            {
                var receiptDetailHistories = item.Value;
                var outDetails = item.Key;
                int outDetailIndex = 0;

                //记录原始分配数量
                var originalValues = outDetails.Select(n => new KeepOrgValDTO<shipping_order_detail>() { Obj = n, OrgVal = n.ALLOCATED_QTY ?? 0 }).ToList();
                foreach (var history in receiptDetailHistories)
                {
                    var historyQty = history.RECEIVED_QTY ?? 0;
                    // This fills order lines in turn from one history, moving the index on past
                    // lines that have no open quantity.
                    while (historyQty > 0 && outDetailIndex < outDetails.Count)
                    {
                        var outDetail = outDetails[outDetailIndex];

                        //计算未被分配的数值
                        var currentQty = (outDetail.ORDER_QTY - outDetail.ALLOCATED_QTY - outDetail.PICKED_QTY - outDetail.SHIPPED_QTY) ?? 0;
                        //看此明细还能分配多少
                        if (currentQty == 0)
                        {
                            outDetailIndex++;
                            continue;
                        }

                        //分完历史量中的值
                        var modQty = Math.Min(historyQty, currentQty);
                        historyQty -= modQty;

                        // The increase is temporary. It only keeps later histories from taking the
                        // same open quantity.
                        outDetail.ALLOCATED_QTY += modQty;

                        list.Add(new ShippingPickDetailQueryDTO()
                        {
                            WH_ID = outDetail.WH_ID,
                            SHIPPING_ORDER_ID = outDetail.SHIPPING_ORDER_ID,
                            ORDER_LINE_ID = outDetail.LINE_ID,
                            ORDER_STATUS_SC = OrderStatus.New.ToString(),
                            OWNER_ID = outDetail.OWNER_ID,
                            SKU_ID = outDetail.SKU_ID,
                            SKU_NAME = outDetail.SKU_NAME,
                            ALLOCATED_QTY = modQty,
                            PACK_ID = outDetail.PACK_ID,
                            PACK_QTY = outDetail.PACK_QTY ?? 0,
                            UOM_ID = outDetail.EA_UOM_ID,
                            EA_UOM_ID = outDetail.EA_UOM_ID,
                            LOC = history.LOC,
                            LOT = history.LOT,
                            KEY_LOT = history.KEY_LOT,
                            LPN_ID = history.LPN_ID,
                            CASE_ID = history.CASE_ID
                        });
                    }
                }

                //恢复数据
                foreach (var item1 in originalValues)
                {
                    // Each order line gets its saved allocated quantity back, so the method only
                    // returns picks.
                    item1.Obj.ALLOCATED_QTY = item1.OrgVal;
                }
            }

            // The picks are unit-level, with UOM_ID set to the EA unit, and each carries the
            // location, lot, LPN and case of its history.
            return list;
        }

        /// <summary>
        /// 构建历史记录
        /// </summary>
        /// <param name="n">分货单数据</param>
        /// <returns>历史记录</returns>
        private ReceiptDetailHistoryEditDTO BuildHistoryEditDTO(DistributeDetailQueryDTO n)
        {
            // The edit row copies the registered line. Its received quantity is the row's
            // DISTRIBUTE_QTY.
            ReceiptDetailHistoryEditDTO history = new ReceiptDetailHistoryEditDTO()
            {
                RECEIPT_ID = _receiptDetail.RECEIPT_ID,
                RECEIPT_LINE_ID = _receiptDetail.LINE_ID,
                OWNER_ID = _receiptDetail.OWNER_ID,
                SKU_ID = _receiptDetail.SKU_ID,
                SKU_NAME = _receiptDetail.SKU_NAME,
                RECEIVED_QTY = n.DISTRIBUTE_QTY,
                EXPECTED_QTY = _receiptDetail.EXPECTED_QTY ?? 0,
                PACK_ID = _receiptDetail.PACK_ID,
                PACK_QTY = _receiptDetail.PACK_QTY,
                UOM_ID = _receiptDetail.UOM_ID,
                EA_UOM_ID = _receiptDetail.EA_UOM_ID,
                LENGTH = _receiptDetail.LENGTH,
                WIDTH = _receiptDetail.WIDTH,
                HEIGHT = _receiptDetail.HEIGHT,
                VOLUME = _receiptDetail.VOLUME * (_receiptDetail.EXPECTED_QTY ?? 0),
                GROSS_WGT = _receiptDetail.GROSS_WGT * (_receiptDetail.EXPECTED_QTY ?? 0),
                NET_WGT = _receiptDetail.NET_WGT * (_receiptDetail.EXPECTED_QTY ?? 0),
                CASE_ID = _receiptDetail.CASE_ID,
                LPN_ID = _receiptDetail.LPN_ID
            };
            return history;
        }

        /// <summary>
        /// 分货数量
        /// </summary>
        public class DistributedQty
        {
            /// <summary>
            /// 收货单
            /// </summary>
            public string RECEIPT_ID { get; set; }

            /// <summary>
            /// 明细行
            /// </summary>
            public decimal LINE_ID { get; set; }

            /// <summary>
            /// 已分货数量
            /// </summary>
            public decimal DISTRIBUTED_QTY { get; set; }
        }

        /// <summary>
        /// 分货初始化衍生收货数据
        /// </summary>
        public class DistributedReceivedHistory
        {
            /// <summary>
            /// 衍生收货数据
            /// </summary>
            public List<receipt_detail_history> Histories { get; set; }

            /// <summary>
            /// 忽略之前的收货
            /// </summary>
            public bool IgnoneDistributed { get; set; }
        }

        /// <summary>
        /// 分货初始化 by receipts: the lines of the given receipts for the SKU, registered as Init(details, skuId) does.
        /// </summary>
        public void Init(List<string> receiptIds, string skuId)
        {
            // Every line of the given receipts with that SKU is read, so the lines can span
            // several receipts.
            var details = _unity.Resolve<CrudRepository<receipt_detail>>().GetByQuery(n => receiptIds.Contains(n.RECEIPT_ID) && n.SKU_ID == skuId);
            // An empty result leaves SKU mode off, because DistributebySku needs lines.
            Init(details, skuId);
        }

        /// <summary>
        /// The received history rows of the registered receipt lines that are not distributed yet: per receipt,
        /// its received rows less what the distribution picks of those lines (PICK_UDF3/PICK_UDF4) already took,
        /// as GetReceiptHistory and RemoveDistributed do for one receipt.
        /// </summary>
        public List<receipt_detail_history> BuildUndistributedHistorys()
        {
            var historyCrud = _unity.Resolve<CrudRepository<receipt_detail_history>>();
            var pickCrud = _unity.Resolve<CrudRepository<shipping_pick_detail>>();
            var result = new List<receipt_detail_history>();
            // Receipts are handled one by one, so lines from several receipts each get their own
            // history and pick queries.
            foreach (var g in _receiptDetails.GroupBy(n => n.RECEIPT_ID))
            {
                var lineIds = g.Select(n => n.LINE_ID).ToList();
                // Line ids are turned into text because PICK_UDF4 stores them as text.
                var lineIdTexts = lineIds.Select(n => n.ToString()).ToArray();
                var histories = historyCrud.GetByQuery(n => n.RECEIPT_ID == g.Key && lineIds.Contains(n.RECEIPT_LINE_ID) && n.RECEIVED_QTY > 0);
                var picks = pickCrud.GetByQuery(n => n.PICK_UDF3 == g.Key && lineIdTexts.Contains(n.PICK_UDF4));
                // Picks that point to no history are ignored here, unlike in the confirm methods.
                result.AddRange(RemoveDistributed(histories, picks));
            }
            return result;
        }

        /// <summary>
        /// The quantity already distributed per receipt line: what the distribution picks of the line
        /// (PICK_UDF3 = receipt, PICK_UDF4 = line) hold allocated, picked and shipped, as RemoveDistributed
        /// subtracts it; lines without such picks are left out.
        /// </summary>
        public Dictionary<receipt_detail, decimal> SearchDistributedQty(List<receipt_detail> details)
        {
            var result = new Dictionary<receipt_detail, decimal>();
            // A null or empty list gives an empty result without a query.
            if (details == null || details.Count == 0)
            {
                return result;
            }
            var receiptIds = details.Select(n => n.RECEIPT_ID).Distinct().ToList();
            // One query loads the picks of all the receipts, and each line then filters them in
            // memory.
            var picks = _unity.Resolve<CrudRepository<shipping_pick_detail>>().GetByQuery(n => receiptIds.Contains(n.PICK_UDF3));
            foreach (var detail in details)
            {
                var lineId = detail.LINE_ID.ToString();
                var linePicks = picks.Where(n => n.PICK_UDF3 == detail.RECEIPT_ID && n.PICK_UDF4 == lineId).ToList();
                // A line that appears twice in the input is counted once.
                if (linePicks.Count > 0 && !result.ContainsKey(detail))
                {
                    // Each null quantity counts as 0 here. Picks of 4, null and 2 sum to 6.
                    result.Add(detail, linePicks.Sum(n => (n.ALLOCATED_QTY ?? 0) + (n.PICKED_QTY ?? 0) + (n.SHIPPED_QTY ?? 0)));
                }
            }
            return result;
        }

        /// <summary>
        /// 确认分货: confirms the distribution of the given rows (ConfirmOnly). The lot change asked at shipping
        /// (lotAttr / partLotInfo, "出货时要变更的LOT信息") is shown nowhere in the tree, so a confirm that asks for
        /// one is refused rather than confirmed without it.
        /// </summary>
        public void Confirm(LotAttributeEditDTO lotAttr, List<DistributeDetailQueryDTO> details, LotAttributeDTO partLotInfo = null)
        {
            // A lot change in either form is refused with NotSupportedException before anything is
            // read or written.
            if (lotAttr != null || partLotInfo != null)
            {
                throw new NotSupportedException("DistributeService.Confirm with a lot change is not in this tree.");
            }
            // When the rows are null, ConfirmOnly checks the rule and builds them with GetDetail.
            ConfirmOnly(details);
        }
    }
}
