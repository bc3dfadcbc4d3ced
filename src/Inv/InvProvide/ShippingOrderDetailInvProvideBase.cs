/*
 * Supplies candidate inventory for one shipping order detail, one allocation rule at a time. The
 * caller gives the rule-to-query map, the rotation rule and the remaining quantity through
 * SetAllocateInfoList, then calls Init(detail). Init resets the per-detail flags, so FilterSameInv
 * and DisableCalculateAllocateInv must be called after it. Enumerating GetInvs then handles each
 * rule lazily. It loads inventory from the reuse cache or by running the rule's query, configures
 * the AllocateInvProcessor, recalculates quantities, and allocates against SurplusQty, which
 * shrinks from rule to rule. Subclass customization and cross-rule deduplication follow. When
 * allocation runs, the allocation rows for each inventory are kept for GetAllocateInvDatas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Const;
using SCM.WMS7.Service.Setting.AllocateRule;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.Service.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Configuration;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Inv.InvProvide.ReUse;
using System.Collections;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.Inv.InvProvide
{
    /// <summary>
    /// 出库单明细库存的实现类
    /// </summary>
    public abstract class ShippingOrderDetailInvProvideBase : IShippingOrderDetailInvProvide
    {
        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name = "unity" > 统一的工作环境</param>
        /// <param name = "unitofWork" > 会话状态</param>
        /// <param name = "relatedData" > 缓存订单相关数据</param>
        /// <param name = "allocateInvProcessor" > 获取和处理参与分配的可用库存</param>
        protected ShippingOrderDetailInvProvideBase(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitofWork,
            CacheShippingOrderRelatedData relatedData, AllocateInvProcessor allocateInvProcessor)
        {
            this.unity = unity;
            this.unitofWork = unitofWork;
            this.relatedData = relatedData;
            this.allocateInvProcessor = allocateInvProcessor;
            // Reset does not touch isAllocateInv, so a value from SetAllocateInv carries over
            // across later Init calls.
            this.isAllocateInv = true;
        }
        #endregion

        #region 公共属性
        /// <summary>
        /// 当前明细
        /// </summary>
        public shipping_order_detail Detail { get; private set; }

        /// <summary>
        /// 提示在分配明细的时候，需要过滤掉相同的库存
        /// </summary>
        public void FilterSameInv()
        {
            // The key set spans every rule in one GetInvs pass, so a duplicate is dropped even
            // when it comes from a different rule.
            isFilterSameInv = true;
            invKeys = new HashSet<string>();
        }

        /// <summary>
        /// 设置是否需要考虑分配规则
        /// </summary>
        /// <param name="isAllocateInv">是否需要考虑分配规则, 循环回刷库存的时候，不需要考虑分配规则</param>
        public void SetAllocateInv(bool isAllocateInv)
        {
            // With false, inventory is only filtered rather than allocated, no allocation rows are
            // recorded, and the duplicate filter is skipped.
            this.isAllocateInv = isAllocateInv;
        }

        /// <summary>
        /// Optional; while it is null, every rule's query runs against the database.
        /// </summary>
        public void SetShippingDetailAllocateReUseInv(IShippingDetailAllocateReUseInv shippingDetailAllocateReUseInv){
            this.shippingDetailAllocateReUseInv = shippingDetailAllocateReUseInv;
        }

        /// <summary>
        /// 不需要进行分配的逻辑
        /// </summary>
        public void DisableCalculateAllocateInv()
        {
            // Makes GetInvs yield the raw query results: no Recalc, allocation, customization or
            // deduplication, and SurplusQty stays unchanged.
            isNotCalculateAllocateInv = true;
        }

        /// <summary>
        /// 提示在分配明细的时候，需要过滤掉相同的库存
        /// </summary>
        /// <param name="invs">库存列表</param>
        private void FilterSameInv(List<vinventory> invs)
        {
            if (!isFilterSameInv)
            {
                return;
            }
            List<vinventory> dels = new List<vinventory>();
            foreach (var item in invs)
            {
                // The key is built from the inventory key fields, so two distinct objects for the
                // same stock count as the same.
                var key = CommonMethod.GenerateUniqueKey(item, ModelMutilKeyFields.InvKeyFields);
                // The first occurrence registers its key and stays; later ones are collected and
                // removed after the loop, because removing inside the foreach would break the
                // enumeration.
                if (invKeys.Contains(key))
                {
                    dels.Add(item);
                }
                else
                {
                    invKeys.Add(key);
                }
            }
            invs.RemoveAll(dels);
        }

        /// <summary>
        /// CalculateAllocateInv writes this back after each rule, so later rules see only the
        /// quantity still unallocated.
        /// </summary>
        public decimal SurplusQty { get => surplus; set => surplus = value; }

        /// <summary>
        /// 配货规则
        /// </summary>
        public allocate_rule_detail Rule { get; private set; }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="detail">订单明细信息</param>
        public void Init(shipping_order_detail detail)
        {
            Detail = detail;
            Reset();
        }

        /// <summary>
        /// 初始化
        /// </summary>
        protected virtual void Reset()
        {
            isFilterSameInv = false;
            isNotCalculateAllocateInv = false;
            invKeys = null;
            // Allocation rows are per detail; rows from a previous detail are discarded here.
            allocateInvDatas = new Dictionary<vinventory, List<AllocateInvData>>();
        }

        /// <summary>
        /// 设置出库单的业务操作类
        /// </summary>
        /// <param name="function"></param>
        public void SetOutboundFunctionService(OutboundFunction function)
        {
            this.function = function;
        }

        #endregion
        /// <summary>
        /// 配货库存分配列表
        /// </summary>
        private Dictionary<allocate_rule_detail, string> allocateInfoList;

        /// <summary>
        /// 旋转规则编号
        /// </summary>
        protected string rotationRuleId;

        /// <summary>
        /// 业务日志
        /// </summary>
        protected IBusinessListLog log;

        #region 需要在子类实现的方法

        /// <summary>
        /// 获取是否需要分配
        /// </summary>
        public abstract bool IsNeedAllocateInv { get; }

        /// <summary>
        /// 获取分配库存的参数
        /// </summary>
        /// <returns>分配库存的参数</returns>
        protected abstract AllocateInvOptions InitAllocateInvOptions();

        /// <summary>
        /// 为库存重新分配数值
        /// </summary>
        /// <param name="vinvenroryList">待分配的库存</param>
        /// <param name="rule">配货规则</param>
        /// <returns>返回已分配的库存</returns>
        protected abstract List<vinventory> Recalc(List<vinventory> vinvenroryList, allocate_rule_detail rule);

        #endregion
        /// <summary>
        /// 定制处理库存
        /// </summary>
        /// <param name="vinvenroryList">库存列表</param>
        /// <param name="rule">配货规则</param>
        /// <returns>处理后的库存列表</returns>
        protected abstract List<vinventory> CustomizedProcess(List<vinventory> vinvenroryList, allocate_rule_detail rule);

        /// <summary>
        /// 剩余未分配数量
        /// </summary>
        private decimal surplus;

        /// <summary>
        /// 提示在分配明细的时候，需要过滤掉相同的库存
        /// </summary>
        private bool isFilterSameInv;

        /// <summary>
        /// 是否需要考虑分配规则
        /// </summary>
        protected bool isAllocateInv;
        /// <summary>
        /// Set by DisableCalculateAllocateInv and cleared by Reset.
        /// </summary>
        protected bool isNotCalculateAllocateInv;

        /// <summary>
        /// 提示在分配明细的时候，需要过滤掉相同的库存Key
        /// </summary>
        private HashSet<string> invKeys;

        /// <summary>
        /// 历史会话
        /// </summary>
        protected UnitOfWork<scmwmsContext> unitofWork;

        /// <summary>
        /// 统一的工作环境
        /// </summary>

        protected IWmsWorkContext unity;

        /// <summary>
        /// 库存对应的分配数据
        /// </summary>
        private Dictionary<vinventory, List<AllocateInvData>> allocateInvDatas;

        /// <summary>
        /// 缓存出库单订单数据
        /// </summary>
        protected CacheShippingOrderRelatedData relatedData;

        /// <summary>
        /// 获取和处理参与分配的可用库存
        /// </summary>
        protected AllocateInvProcessor allocateInvProcessor;

        protected OutboundFunction function;

        /// <summary>
        /// When null, both ratios default to 1 and quantities pass through without conversion.
        /// </summary>
        private SkuReplaceRatioQty allocationInfo;

        private IShippingDetailAllocateReUseInv shippingDetailAllocateReUseInv;

        /// <summary>
        /// 获取库存对应的分配数据
        /// </summary>
        /// <param name="invs"></param>
        public List<AllocateInvData> GetAllocateInvDatas(List<vinventory> invs)
        {
            // Each inventory passed must have been recorded during allocation, otherwise the
            // indexer throws KeyNotFoundException; rows exist only when IsNeedAllocateInv and
            // isAllocateInv were both true.
            return invs.Select(n => allocateInvDatas[n]).SelectMany(n => n).ToList();
        }

        /// <summary>
        /// 获取库存列表
        /// </summary>
        /// <returns>库存列表</returns>
        public IEnumerable<List<vinventory>> GetInvs()
        {
            // This is an iterator, so each rule is processed only when the caller asks for the
            // next list, and SurplusQty changes between yields.
            foreach (var detailitem in allocateInfoList)
            {
                var rule = detailitem.Key;


                // Rule must be set before GetInvenroryList, because Rule is that method's cache
                // key.
                Rule = rule;
                var vinvenroryList = GetInvenroryList(detailitem);


                // Options are rebuilt for each rule, so they reflect the SurplusQty left after
                // earlier rules.
                InitAllocateInvProcessor();

                if (!isNotCalculateAllocateInv)
                {
                    if (IsValid(Rule))
                    {
                        vinvenroryList = vinvenroryList
                            //无论是否分配，都进行库存计算
                            .Pipe(n => Recalc(n, Rule));
                    }

                    // Allocation runs on the recalculated quantities, and customization runs on
                    // what was allocated.
                    vinvenroryList = vinvenroryList.Pipe(n => CalculateAllocateInv(detailitem, n))
                        .Pipe(n => CustomizedProcess(n, Rule));

                    if (isAllocateInv)
                    {
                        FilterSameInv(vinvenroryList);
                    }
                }

                // A rule that yields no inventory is skipped rather than returned as an empty
                // list.
                if (vinvenroryList != null && vinvenroryList.Count() > 0)
                {

                    yield return vinvenroryList;
                }
            }
        }

        private List<vinventory> GetInvenroryList(KeyValuePair<allocate_rule_detail, string> detailitem)
        {
            var invs = this.shippingDetailAllocateReUseInv?.GetInvs(Rule, Detail);

            // Only when the cache holds nothing for this rule and line is the rule's query text
            // run.
            if (StringHelper.IsEmpty(invs))
            {
                invs = CommonMethod.GetDataObjectList<vinventory>(this.unitofWork.DataContext, detailitem.Value);

                // The cache keeps the same vinventory objects that the later steps change, such as
                // their available quantity.
                this.shippingDetailAllocateReUseInv?.AddInvs(Rule, Detail, invs);
            }
            return invs;
        }

        private List<vinventory> CalculateAllocateInv(KeyValuePair<allocate_rule_detail, string> detailitem, List<vinventory> vinvenroryList)
        {

            // A property cannot be passed by ref, so the value goes through a local and is written
            // back.
            var surplusQty = SurplusQty;
            vinvenroryList = AllocateInv(detailitem.Key, vinvenroryList, ref surplusQty);

            SurplusQty = surplusQty;

            return vinvenroryList;
        }

        /// <summary>
        /// 当前规则以及库存是否符合处理规则
        /// </summary>
        /// <param name="rule">配货规则</param>
        /// <returns>是否符合</returns>
        protected virtual bool IsValid(allocate_rule_detail rule)
        {
            // The default accepts every rule, so Recalc always runs unless a subclass narrows it.
            return true;
        }

        /// <summary>
        /// 设置分配库存信息
        /// </summary>
        /// <param name="allocateInfoList">库存配置列表</param>
        /// <param name="rotationRuleId">旋转规则编号</param>
        /// <param name="surplus">剩余未分配数量</param>
        public void SetAllocateInfoList(Dictionary<allocate_rule_detail, string> allocateInfoList, string rotationRuleId, decimal surplus)
        {
            this.allocateInfoList = allocateInfoList;
            this.rotationRuleId = rotationRuleId;
            this.surplus = surplus;
        }

        /// <summary>
        /// 设置业务日志
        /// </summary>
        /// <param name="log">日志</param>
        public void SetLog(IBusinessListLog log)
        {
            this.log = log;
        }

        /// <summary>
        /// 初始化分配库存的参数
        /// </summary>
        private void InitAllocateInvProcessor()
        {
            allocateInvProcessor.SetSku(Detail.SKU_OWNER_ID ?? Detail.OWNER_ID, Detail.SKU_ID);
            allocateInvProcessor.SetOptions(this.InitAllocateInvOptions());
        }

        /// <summary>
        /// 分配库存
        /// </summary>
        /// <param name="rule">配货规则</param>
        /// <param name="vinvenroryList">库存列表</param>
        /// <param name="surplusQty">剩余未分配数量</param>
        /// <returns>分配后的库存列表</returns>
        public List<vinventory> AllocateInv(allocate_rule_detail rule, List<vinventory> vinvenroryList, ref decimal surplusQty)
        {
            allocateInvProcessor.SetAllocateStrategy(rule.ALLOCATE_STRATEGY_ID, surplusQty);

            //加载库位
            allocateInvProcessor.SetLocation(
                CacheMethod.GetLocations(vinvenroryList.Select(s => s.LOC).Distinct().ToList(),unity));

            //加载出库单
            allocateInvProcessor.SetShippingOrder(this.relatedData.GetVOrder(), this.relatedData.GetVDetail(Detail.LINE_ID));

            var allocateInvs = AllocateInv(vinvenroryList, rule, surplusQty);
            if (IsNeedAllocateInv && isAllocateInv)
            {
                foreach (var inv in allocateInvs)
                {
                    if (!allocateInvDatas.ContainsKey(inv.Inv))
                    {
                        allocateInvDatas.Add(inv.Inv, new List<AllocateInvData>());
                    }
                    allocateInvDatas[inv.Inv].Add(inv);
                }
            }

            // One inventory can back several allocation rows, so Distinct returns it once.
            vinvenroryList = allocateInvs.Select(n => n.Inv).Distinct().ToList();

            // Allocated quantity is converted back with ReplaceSkuRatio/SkuRatio; for example, 10
            // allocated with ReplaceSkuRatio 2 and SkuRatio 1 takes 20 off the surplus. The result
            // is rounded to 6 decimals, half away from zero.
            surplusQty = surplusQty - Math.Round(allocateInvs.Sum(n => n.AllocatedQty) * (allocationInfo?.ReplaceSkuRatio ?? 1m) / (allocationInfo?.SkuRatio ?? 1m), 6, MidpointRounding.AwayFromZero);

            return vinvenroryList;

        }
        /// <summary>
        /// 分配库存
        /// </summary>
        /// <param name="vinvenroryList">库存列表</param>
        /// <param name="rule">配货规则</param>
        /// <param name="surplusQty">剩余未分配数量</param>
        /// <returns>分配后的库存列表</returns>
        protected virtual List<AllocateInvData> AllocateInv(List<vinventory> vinvenroryList, allocate_rule_detail rule, decimal surplusQty)
        {
            var skuRatio = allocationInfo?.SkuRatio ?? 1m;
            var replaceSkuRatio = allocationInfo?.ReplaceSkuRatio ?? 1m;
            // The surplus is converted by SkuRatio/ReplaceSkuRatio before it reaches the
            // processor; for example, 20 with SkuRatio 1 and ReplaceSkuRatio 2 becomes 10.
            if (!isAllocateInv)
            {
                vinvenroryList = allocateInvProcessor.FilterInv(rule, vinvenroryList, Math.Round(surplusQty * skuRatio / replaceSkuRatio, 6, MidpointRounding.AwayFromZero));
                // Filtered inventory is wrapped without an allocated quantity, so no stock is
                // reserved.
                return vinvenroryList.Select(n => new AllocateInvData { Inv = n }).ToList();
            }
            return allocateInvProcessor.AllocateInv(rule, vinvenroryList, Math.Round(surplusQty * skuRatio / replaceSkuRatio, 6, MidpointRounding.AwayFromZero), true);
        }

        /// <summary>
        /// Protected, so only subclasses can set the replacement ratios.
        /// </summary>
        protected void SetSkuReplaceInfo(SkuReplaceRatioQty allocationInfo)
        {
            this.allocationInfo = allocationInfo;
        }
    }
}
