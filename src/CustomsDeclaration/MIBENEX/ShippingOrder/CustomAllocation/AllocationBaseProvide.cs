/*
 * Base for custom allocation of one outbound order's stock. Init registers the order id with the
 * related-data cache and checks the order. Order and Details are then read through that cache, and
 * Details can be replaced with SetDetails. Invs loads, once, the owner's available stock for the
 * order's SKUs. GetOrderDetailInvs narrows that list in memory to one detail's lot values and can
 * lower quantities already reserved by other open order lines. SetExpression,
 * ProhibitFilterInvByLoc and SetDetails only take effect if called before Invs is first read,
 * because the loaded list is kept.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration.MIBENEX.ShippingOrder.CustomAllocation
{

    /// <summary>
    /// 分配库存公共方法
    /// </summary>
    public partial class AllocationBaseProvide
    {
        /// <summary>
        /// 上下文
        /// </summary>
        protected IWmsWorkContext _unity;

        /// <summary>
        /// 出库单关联数据
        /// </summary>
        protected ShippingOrderRelatedData _relatedData;

        /// <summary>
        /// 数据基础操作
        /// </summary>
        protected CrudRepositoryBase _repo;

        public AllocationBaseProvide(IWmsWorkContext unity)
        {
            _unity = unity;
            // Repository and related-data cache come from the context, so every query and every
            // Order or Details read shares what that context resolves.
            _repo = unity.Resolve<CrudRepositoryBase>();
            _relatedData = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheShippingOrderRelatedData>();
        }

        /// <summary>
        /// 出库单
        /// </summary>
        protected shipping_order Order
        {
            get
            {
                // Not stored here: every read goes back to the related-data cache, which only
                // knows the order after Init has called Register.
                return _relatedData.GetOrder();
            }
        }

        /// <summary>
        /// 可用库存
        /// </summary>
        private List<vinventory> _invs;
        protected List<vinventory> Invs
        {
            get
            {
                // Loaded on first access and kept, so a later SetExpression, SetDetails or
                // ProhibitFilterInvByLoc does not change an already loaded list.
                if (_invs == null)
                {
                    _invs = GetInvs();
                }
                return _invs;
            }
        }

        /// <summary>
        /// 可用库存: the owner's stock of the order's SKUs, outside the DOCK zone unless
        /// ProhibitFilterInvByLoc was called, narrowed by SetExpression.
        /// </summary>
        protected virtual List<vinventory> GetInvs()
        {
            var ownerId = Order.OWNER_ID;
            // Distinct SKU ids of the current details, so each SKU appears once in the Contains
            // filter.
            var skuIds = Details.Select(x => x.SKU_ID).Distinct().ToList();
            // An empty list when location filtering is switched off, so the !Contains test below
            // then excludes nothing.
            var locIds = GetLocIdByZone();
            var query = _repo.GetQueryableByQuery<vinventory>(x => x.OWNER_ID == ownerId && skuIds.Contains(x.SKU_ID) && x.AVAILABLE_QTY > 0 && !locIds.Contains(x.LOC), true);
            if (_exp != null)
            {
                // Added before ToList, so the extra filter runs as part of the same query rather
                // than on loaded rows.
                query = query.Where(_exp);
            }
            return query.ToList();
        }

        /// <summary>
        /// 是否过滤库存库位
        /// </summary>
        private bool IsFilterInvByLoc = true;

        /// <summary>
        /// 出库单明细
        /// </summary>
        private List<shipping_order_detail> _details;
        /// <summary>
        /// Fetched from the cache on first read unless SetDetails already put a list here.
        /// </summary>
        protected List<shipping_order_detail> Details => _details ?? (_details = _relatedData.GetDetails());

        /// <summary>
        /// 匹配效批次
        /// </summary>
        private string[] _lotFields;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public void Init(string shippingOrderId)
        {
            // Register must run first because CheckOrder reads Order through the cache.
            _relatedData.Register(shippingOrderId);
            CheckOrder();
        }

        /// <summary>
        /// 检查出库单状态
        /// </summary>
        protected virtual void CheckOrder()
        {
            // A missing order and an order not in New status both stop Init with a
            // BusinessException.
            if (Order == null)
            {
                throw new BusinessException($"{C.R("出库单")}:[{_relatedData.OrderId}]{C.R("数据不存在或已删除")}!");
            }
            else if (Order.ORDER_STATUS_SC != OrderStatus.New)
            {
                throw new BusinessException(C.R("出库单非开放状态"));
            }
        }

        /// <summary>
        /// 表达式筛选
        /// </summary>
        private Expression<Func<vinventory, bool>> _exp;

        protected void SetExpression(Expression<Func<vinventory, bool>> exp)
        {
            _exp = exp;
        }

        protected void SetDetails(List<shipping_order_detail> details)
        {
            _details = details;
        }

        /// <summary>
        /// 不过滤库存库放id
        /// </summary>
        protected void ProhibitFilterInvByLoc()
        {
            IsFilterInvByLoc = false;
        }

        /// <summary>
        /// 检查批次属性
        /// </summary>
        /// <param name="detailLot"></param>
        protected void CheckDetailLot(shipping_detail_lot detailLot)
        {
            // Attributes 02, 03 and 04 are each required, and the first empty one found is the one
            // reported.
            if (detailLot.LOT_ATTR02.IsNullOrEmpty())
            {
                throw new BusinessException(C.R("出库单明细批次属性02不能为空"));
            }
            if (detailLot.LOT_ATTR03.IsNullOrEmpty())
            {
                throw new BusinessException(C.R("出库单明细批次属性03不能为空"));
            }
            if (detailLot.LOT_ATTR04.IsNullOrEmpty())
            {
                throw new BusinessException(C.R("出库单明细批次属性04不能为空"));
            }
        }

        /// <summary>
        /// 获取zone 是 DOCK的库存id
        /// </summary>
        /// <returns></returns>
        private List<string> GetLocIdByZone(string zoneId = "DOCK")
        {
            if (IsFilterInvByLoc == false)
            {
                return new List<string>();
            }
            // Returns location codes, not zone rows; by default those of the DOCK zone.
            return _repo.GetQueryableByQuery<location>(x => x.ZONE_ID == zoneId, false).Select(x => x.LOC).ToList();
        }

        /// <summary>
        /// 获取过滤后的库存
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="detail"></param>
        /// <param name="skuId"></param>
        /// <param name="IsFilterOrderDetailInv">是否过滤已分配的出库单</param>
        /// <returns></returns>
        protected List<vinventory> GetOrderDetailInvs<T>(T detail, string skuId, bool IsFilterOrderDetailInv = false) where T : class
        {
            // Reads LOT_ATTR03 and LOT_ATTR04 by reflection so any detail type with those
            // properties can be passed.
            var lotAttr03 = Quantum.FrameWorkCore.Reflection.ReflectionTool.GetPropertyInfoFromCache(typeof(T), "LOT_ATTR03");
            var lotAttr04 = Quantum.FrameWorkCore.Reflection.ReflectionTool.GetPropertyInfoFromCache(typeof(T), "LOT_ATTR04");
            // Rewrites the caller's object in place with two decimals, e.g. "5" becomes "5.00"; a
            // null value becomes "0.00" and a non-numeric string throws.
            lotAttr03.SetValue(detail, Convert.ToDecimal(lotAttr03.GetValue(detail)).ToString("0.00"));
            lotAttr04.SetValue(detail, Convert.ToDecimal(lotAttr04.GetValue(detail)).ToString("0.00"));
            // The conditions are taken from the detail's fields, limited to _lotFields.
            var queryModel = CommonMethod.BuildConditionItems(detail, null, false, _lotFields);
            // Filters the cached Invs in memory, oldest receipt first; the rows are the same
            // objects as in Invs, so reductions made later also stay in Invs for later calls.
            var invs = Invs.AsQueryable().Where(queryModel).OrderBy(x => x.RECEIPT_DATE).ToList();
            // Reservations are only looked up when requested and at least one stock row matched.
            if (IsFilterOrderDetailInv && !invs.IsEmpty())
            {
                // Adds the SKU to the lot conditions, so open order lines must match both before
                // they count against this stock.
                queryModel.Items.Add(new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.EqualTo, Value = skuId });
                FilterInvs(invs, queryModel);
            }
            // Rows that reservations reduced to zero are dropped.
            return invs.Where(x => x.AVAILABLE_QTY > 0).ToList();
        }

        /// <summary>
        /// 忽略已分配的出库单明细
        /// </summary>
        private shipping_order_detail _ignoreDetail;
        /// <summary>
        /// Lets one order line, normally the one being allocated, be left out of the reservations
        /// FilterInvs subtracts.
        /// </summary>
        protected void SetIgnoreDetail(shipping_order_detail detail)
        {
            _ignoreDetail = detail;
        }

        /// <summary>
        /// 筛选商品明细分配的库存
        /// </summary>
        /// <param name="invs"></param>
        /// <param name="queryModel"></param>
        private void FilterInvs(List<vinventory> invs, QueryModel queryModel)
        {
            // Reservations come from lines of the same owner flagged SOD_UDF1 "Y", not cancelled
            // or closed, with open quantity above zero and matching the lot and SKU conditions.
            var ownerId = Order.OWNER_ID;
            var noStatus = new List<int> { OrderStatus.Cancelled, OrderStatus.Closed };
            var sods = _repo.GetQueryableByQuery<v_shipping_detail_list>(x => x.OWNER_ID == ownerId
            &&
            x.SOD_UDF1 == "Y"
            &&
            !noStatus.Contains(x.ORDER_STATUS_SC)
            &&
            (x.ORDER_QTY - x.SHIPPED_QTY - x.ALLOCATED_QTY - x.PICKED_QTY > (decimal?)0), true)
                .Where(queryModel)
                .Select(x => new
                {
                    x.SHIPPING_ORDER_ID,
                    x.LINE_ID,
                    x.LOC,
                    x.ORDER_QTY,
                    OPEN_QTY = x.ORDER_QTY - x.SHIPPED_QTY - x.ALLOCATED_QTY - x.PICKED_QTY
                });
            var sodDatas = sods.ToList();
            if (sodDatas.IsEmpty())
            {
                return;
            }
            if (_ignoreDetail != null)
            {
                // Removes the ignored line by order id and line id together.
                sodDatas.RemoveAll(x => x.SHIPPING_ORDER_ID == _ignoreDetail.SHIPPING_ORDER_ID && x.LINE_ID == _ignoreDetail.LINE_ID);
            }
            LogEx.LogInfo("匹配到开放出库订单明细" + sodDatas.Select(x => $"{ x.SHIPPING_ORDER_ID }${ x.LINE_ID }").Plain("--"));
            // Per location, the open quantity of all matching lines is taken from that location's
            // stock, oldest receipt first: open 10 against rows of 4 and 8 leaves 0 and 2.
            foreach (var group in sodDatas.GroupBy(x => x.LOC))
            {
                // Only the outstanding part of each line is reserved.
                var qty = group.Sum(x => x.OPEN_QTY);
                //按收货日期排序
                foreach (var inv in invs.Where(x => x.LOC == group.Key).OrderBy(x => x.RECEIPT_DATE).ToList())
                {
                    // Stops once the location's reservation is fully taken.
                    if (qty <= 0)
                        break;
                    // Strictly greater: a row exactly equal to the remainder goes to the else
                    // branch and ends at zero.
                    if (inv.AVAILABLE_QTY > qty)
                    {
                        inv.AVAILABLE_QTY -= qty;
                        qty = 0;
                    }
                    else
                    {
                        qty = qty - inv.AVAILABLE_QTY;
                        inv.AVAILABLE_QTY = 0;
                    }
                }
            }
        }
    }
}
