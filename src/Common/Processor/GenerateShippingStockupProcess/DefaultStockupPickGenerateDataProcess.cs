/*
 * Turns one pick of a SKU into stock-up quantities. After Init (and optionally SetStockupFilter,
 * SetInvFilter and SetFromInvKey), the first read of Data or GetProcessData runs BuildProcessData.
 * That step finds the open stock-up lines of the given shipping orders for the SKU, spreads the
 * picked quantity over them order by order, and loads the matching inventory rows into the
 * AssignInv helper. The result is cached per shipping order id. The Extra methods supply per-line
 * inventory conditions, the UDF setting, and the pack detail for the requested unit of measure.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using ConditionItem = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingStockupProcess
{
    /// <summary>
    /// 简单的备货生成
    /// </summary>
    /// <remarks>拣货之后生成</remarks>
    public partial class DefaultStockupPickGenerateDataProcess : ShippingWaveStockupModeStrategy.Store.IGenerateShippingStockupDetailByOrder,
        ShippingWaveStockupModeStrategy.Extra.IShippingStockupDetailExtra
    {
        /// <summary>
        /// 仓储
        /// </summary>
        protected CrudRepositoryBase repo;

        /// <summary>
        /// 所有的发货订单
        /// </summary>
        /// <remarks>订单id用于指定需要处理的备货</remarks>
        protected List<string> shippingOrderIds;

        /// <summary>
        /// SKU名称
        /// </summary>
        protected string skuId;

        /// <summary>
        /// lot
        /// </summary>
        protected LotAttributeEditDTO lot;

        /// <summary>
        /// 库位
        /// </summary>
        protected string loc;

        /// <summary>
        /// 拣货数量
        /// </summary>
        protected decimal pickQty;

        /// <summary>
        /// 分配的库存
        /// </summary>
        private AssignInvDefault assignInv;

        /// <summary>
        /// 包装详情
        /// </summary>
        private PackDetailDTO packDetail;

        /// <summary>
        /// 计量单位
        /// </summary>
        private string uomId;

        /// <summary>
        /// udf
        /// </summary>
        protected UDFSettingDTO udfSetting;

        /// <summary>
        /// 包装
        /// </summary>
        private string packId;

        /// <summary>
        /// 查询该条备货的库存条件
        /// </summary>
        private InvKeyDTO _fromInvKeyDto;

        /// <summary>
        /// 备货的过滤
        /// </summary>
        private QueryModel filter;

        /// <summary>
        /// 库存的过滤条件
        /// </summary>
        private QueryModel invFilter;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="repo">上下文</param>
        public DefaultStockupPickGenerateDataProcess(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        /// <summary>
        /// 要处理的数据
        /// </summary>
#pragma warning disable 649
        protected Dictionary<string, List<RepeatKeyValuePair<shipping_stockup_detail, decimal>>> Data // 备货数据
#pragma warning restore 649
        {
            get
            {
                // Lazy build: the first read runs the queries and the split, and later reads
                // return the cached dictionary even if Init or the filters have changed since.
                if (_data == null)
                {
                    BuildProcessData();
                }

                return _data;
            }
        }

        /// <summary>
        /// 全部需要处理的发货订单id
        /// </summary>
        public List<string> ProcerssOrderIds => Data.Keys.ToList();

        Dictionary<string, List<RepeatKeyValuePair<shipping_stockup_detail, decimal>>> _data;
        /// <summary>
        /// 生成备货的方法
        /// </summary>
        public virtual void BuildProcessData()
        {
            var lotQuery = BuildConditions();
            var stockups = SearchStockups(lotQuery);

            // With no open stock-up line the result is an empty dictionary and no inventory is
            // loaded, so AssignInv keeps whatever it held before (null on a fresh instance).
            if (stockups.Count == 0)
            {
                _data = new Dictionary<string, List<RepeatKeyValuePair<shipping_stockup_detail, decimal>>>();
                return;
            }

            // CalcStockupQty consumes the pickQty field and throws when the lines cannot absorb
            // all of it, so inventory is read only once the whole pick is placed; GetVinventories
            // reads owner ids from _data, so it must run after this assignment.
            _data = CalcStockupQty(stockups);

            // 分配库存用
            var invs = GetVinventories(lotQuery);

            SetAssignInv(invs);
        }
        /// <summary>
        /// 构建条件
        /// </summary>
        /// <returns></returns>
        private QueryModel BuildConditions()
        {
            return CommonMethod.BuildConditionItems(lot);
        }
        /// <summary>
        ///  获取要出库处理的备货
        /// </summary>
        /// <returns></returns>
        protected virtual List<shipping_stockup_detail> SearchStockups(QueryModel lotQuery)
        {
            // Only lines still New or PartStockup take part; fully stocked-up lines are left out.
            var uncompletedStockupStatus = new List<int> { OrderStockupStatus.New, OrderStockupStatus.PartStockup }; // 未处理完或者部分备货
            var lambda = new DefaultLambdaExpression<shipping_stockup_detail>(n =>
                shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && uncompletedStockupStatus.Contains(n.STOCKUP_STATUS_SC) && n.SKU_ID == skuId);

            // loc
            if (!string.IsNullOrEmpty(loc))
            {
                // The location restriction applies only when a non-empty loc was given; otherwise
                // lines at every location match.
                lambda.Append("LOC", loc);
            }

            // The lot conditions, then the optional filter from SetStockupFilter, narrow the query
            // before it runs once in ToList.
            var stockups = repo.GetQueryableByQuery(lambda.GetExpression()).Where(lotQuery);

            if (filter != null)
            {
                stockups = stockups.Where(filter);
            }


            return stockups.ToList();
        }

        /// <summary>
        /// 计算备货量
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, List<RepeatKeyValuePair<shipping_stockup_detail, decimal>>> CalcStockupQty(List<shipping_stockup_detail> stockups)
        {
            var list = new Dictionary<string, List<RepeatKeyValuePair<shipping_stockup_detail, decimal>>>();
            decimal can, pick;
            can = pick = default;

            foreach (var g in stockups.GroupBy(n => n.SHIPPING_ORDER_ID))
            {

                var stockupList = new List<RepeatKeyValuePair<shipping_stockup_detail, decimal>>();
                // The order is added before its lines are checked, so an order whose lines have
                // nothing open still appears with an empty list and counts in ProcerssOrderIds.
                list.Add(g.Key, stockupList);

                foreach (var stockup in g)
                {
                    can = CommonMethod.GetDecReduce(stockup.STOCKUP_QTY, stockup.PICKED_QTY);
                    pick = pickQty > can ? can : pickQty;

                    if (pick == 0)
                    {
                        continue;
                    }

                    stockupList.Add(new RepeatKeyValuePair<shipping_stockup_detail, decimal>(stockup, pick));

                    // 减去
                    pickQty = CommonMethod.GetDecReduce(pickQty, pick);
                    // The field itself is reduced, so after this method pickQty holds only what
                    // could not be placed.
                    if (pickQty <= 0)
                    {
                        break;
                    }
                }


                // The inner break only leaves the current order; this check also stops the outer
                // loop, so orders after the last one touched are absent from the result.
                if (pickQty <= 0)
                {
                    break;
                }
            }

            // Left-over quantity means the open stock-up lines of these orders hold less than the
            // pick; the whole build fails with a BusinessException naming the SKU and the unplaced
            // amount.
            if (pickQty > 0)
            {
                throw new BusinessException($"{skuId},拣货量超过备货量{pickQty}");
            }

            return list;
        }



        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="shippingOrderIds">所有的发货订单</param>
        /// <param name="skuId">sku</param>
        /// <param name="lot">lot</param>
        /// <param name="loc">库位</param>
        /// <param name="pickQty">拣货数</param>
        /// <remarks>订单id用于指定需要处理的备货</remarks>
        public void Init(List<string> shippingOrderIds, string skuId, LotAttributeEditDTO lot, string loc, decimal pickQty, string uomId, UDFSettingDTO udfSetting)
        {
            // Init only stores values, and nothing is queried until Data is first read; the task
            // subclass passes null order ids here and fills them itself during its build.
            this.shippingOrderIds = shippingOrderIds;
            this.skuId = skuId;
            this.lot = lot;
            this.loc = loc;
            this.pickQty = pickQty;
            this.uomId = uomId;
            this.udfSetting = udfSetting;
        }

        /// <summary>
        /// 设置该备货的库存条件
        /// </summary>
        /// <param name="fromInvKey"></param>
        public void SetFromInvKey(InvKeyDTO fromInvKey)
        {
            // Only the non-empty LOC, LPN_ID and CASE_ID of this key are used, and only in the
            // inventory query, not in the stock-up search.
            _fromInvKeyDto = fromInvKey;
        }

        /// <summary>
        /// 过滤备货的过滤条件
        /// </summary>
        /// <param name="filter"></param>
        public void SetStockupFilter(QueryModel filter)
        {
            // Applied to the stock-up query after the order, status, SKU, location and lot
            // conditions; it takes effect only if set before Data is first read.
            this.filter = filter;
        }

        /// <summary>
        /// 库存的过滤条件
        /// </summary>
        /// <param name="invFilter"></param>
        public void SetInvFilter(QueryModel invFilter)
        {
            // Applied last to the inventory query in GetVinventories, and likewise only if set
            // before the build.
            this.invFilter = invFilter;
        }

        /// <summary>
        /// The stock the stock-up picks are allocated from: rows of the stock-ups' owners and the SKU
        /// (at loc when given) matching the lot conditions, the from-inventory key (SetFromInvKey) and
        /// the inventory filter (SetInvFilter).
        /// </summary>
        private List<vinventory> GetVinventories(QueryModel lotQuery)
        {
            // Owners come from the stock-up lines that received quantity, so inventory of any
            // other owner is not loaded; only rows with positive INV_QTY are kept.
            var ownerIds = _data.Values.SelectMany(v => v).Select(v => v.Key.OWNER_ID).Distinct().ToList();
            var lambda = new DefaultLambdaExpression<vinventory>(n => ownerIds.Contains(n.OWNER_ID) && n.SKU_ID == skuId && n.INV_QTY > 0);
            if (!string.IsNullOrEmpty(loc))
            {
                lambda.Append("LOC", loc);
            }
            if (_fromInvKeyDto != null)
            {
                if (!string.IsNullOrEmpty(_fromInvKeyDto.LOC)) lambda.Append("LOC", _fromInvKeyDto.LOC);
                if (!string.IsNullOrEmpty(_fromInvKeyDto.LPN_ID)) lambda.Append("LPN_ID", _fromInvKeyDto.LPN_ID);
                if (!string.IsNullOrEmpty(_fromInvKeyDto.CASE_ID)) lambda.Append("CASE_ID", _fromInvKeyDto.CASE_ID);
            }
            var invs = repo.GetQueryableByQuery(lambda.GetExpression()).Where(lotQuery);
            if (invFilter != null)
            {
                invs = invs.Where(invFilter);
            }
            return invs.ToList();
        }

        /// <summary>
        /// 设置库存
        /// </summary>
        /// <param name="invs"></param>
        private void SetAssignInv(List<vinventory> invs)
        {
            assignInv = new AssignInvDefault();
            assignInv.SetVinventories(invs);
        }

        /// <summary>
        /// 库存分配帮助器
        /// </summary>
        public IAssignInv AssignInv => assignInv;

        /// <summary>
        /// 额外方法
        /// </summary>
        /// <param name="pickDetails"></param>
        public void GetExtraMethod(List<shipping_pick_detail> pickDetails)
        {

        }

        /// <summary>
        /// 额外的备货条件
        /// </summary>
        /// <param name="stockup"></param>
        /// <returns></returns>
        public virtual InvKeyDTO GetExtraCondition(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            // The base adds no per-line inventory condition; the task subclass overrides this to
            // pin an LPN.
            return null;
        }

        public UDFSettingDTO GetExtraUdf(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            // Every line gets the same UDF setting, the one passed to Init or, in the task
            // subclass, to SetPickUdf.
            return udfSetting;
        }

        /// <summary>
        /// 获取计量单位详情
        /// </summary>
        /// <returns></returns>
        private PackDetailDTO PackDetailKey
        {
            get
            {
                if (packDetail == null)
                {
                    BuildPackDetail();
                }

                return packDetail;
            }
        }

        /// <summary>
        /// 构建packdetail
        /// </summary>
        private void BuildPackDetail()
        {
            // Looks up the pack_detail row for the current pack and the unit of measure from Init;
            // when several match the first is used, and when none match a BusinessException is
            // thrown.
            var packDetailAll = repo.GetByQuery<pack_detail>(n => n.PACK_ID == packId && n.UOM_ID == uomId, true, false);

            var packDetailEntity = packDetailAll.FirstOrDefault();

            if (packDetailEntity == null)
            {
                throw new BusinessException($"{C.R("PACK_ID")}[{packId}],{C.R("UOM_ID")}[{uomId}]不存在");
            }

            packDetail = new PackDetailDTO();
            packDetail.Extend(packDetailEntity);
        }

        /// <summary>
        /// 计量单位
        /// </summary>
        /// <param name="stockup"></param>
        /// <returns></returns>
        public PackDetailDTO GetExtraPackDetail(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            // Without a unit of measure from Init, or without a stock-up line, no pack detail is
            // returned.
            if (string.IsNullOrEmpty(uomId) || stockup.Key == null)
            {
                return null;
            }

            // packId is taken from the line, and the cached packDetail is rebuilt whenever the
            // line's PACK_ID differs from the one it was built for.
            if (packId != stockup.Key.PACK_ID)
            {
                packDetail = null;
                packId = stockup.Key.PACK_ID;
            }

            return PackDetailKey;
        }
        public List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> GetProcessData(string shippingOrderId)
        {
            // An order with no entry (no open line, or not reached by the split) yields a new
            // empty list; reading Data here triggers the build if it has not run yet.
            if (!Data.ContainsKey(shippingOrderId))
            {
                return new List<RepeatKeyValuePair<shipping_stockup_detail, decimal>>();
            }

            return Data[shippingOrderId];
        }
    }
}
