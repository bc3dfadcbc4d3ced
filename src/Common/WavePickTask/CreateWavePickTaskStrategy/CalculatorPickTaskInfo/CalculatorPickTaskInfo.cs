/*
 * Turns each SKU's order details and candidate stock into replenishment choices by running
 * configured calculation modes, and keeps the results for later lookup. Calculator builds the mode
 * groups once. For each SKU it then splits the details by group key and narrows the stock to that
 * key. It passes details, stock and one replenishment map through each mode group in order until
 * no details remain. The map of stock not to be used that each mode returns is handed on to the
 * next mode, group key and SKU. GetAllRepInvs reads the maps stored per SKU and group key, so it
 * needs Calculator to have run first.
 */
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorPickTaskInfoMode;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo
{
    /// <summary>
    /// 波次拣货任务相关计算（波次标签+组别，波次计算和打印通用/功能入口）
    /// </summary>
    public class CalculatorPickTaskInfo : CalculatorPickTaskInfoAbstrator
    {
        #region 成员定义
        #region 分组相关临时属性
        private List<WavePickTaskWaitingList> waitList;
        /// <summary>
        /// 分组对应可选择存储商品UID列表
        /// </summary>
        private Dictionary<string, List<GroupRepInv>> repInvs;
        /// <summary>
        /// 库存所属分组
        /// piece类型：当前库存所属分组
        /// 按件分拣&整件分拣：当前库存作为补货时满足的订单明细分组（N:N）
        /// </summary>
        private Dictionary<vinventory, Tuple<List<vinventory>, decimal>> invGroups = null;
        /// <summary>
        /// 补货规则所属补货规则分组
        /// </summary>
        private Dictionary<sku_replenishment, string> skuRepRotationRuleIdGroup = null;

        /// <summary>
        /// 补货分组
        /// </summary>
        private class GroupRepInv
        {
            /// <summary>
            /// 是否分组
            /// </summary>
            public bool IsGroup => string.IsNullOrEmpty(GroupKey);

            /// <summary>
            /// 分组KEY
            /// </summary>
            public string GroupKey { get; set; }

            /// <summary>
            /// 补货KEY
            /// </summary>
            public Dictionary<string, List<vinventory>> RepInvs { get; set; }
        }
        #endregion

        /// <summary>
        /// 分组库存KEY MAP
        /// </summary>
        public Dictionary<string, List<vinventory>> GroupKeyInvMap { get; set; }


        #endregion

        /// <summary>
        /// 强制制定计算模式类型
        /// </summary>
        public Dictionary<CalculatorPickTaskInfoModeType, Type> OverridePickTaskModeTypes { get; set; }

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="unity">WMS上下文</param>
        public CalculatorPickTaskInfo(IWmsWorkContext unity) : base(unity) { }

        #region 属性/索引

        /// <summary>
        /// 所有纵列汇点
        /// </summary>
        public override List<wave_pick_task_customer_loc_cg> CustomerLocConverges => null;

        /// <summary>
        /// 所有货品拣货端口
        /// </summary>
        public override List<wave_pick_task_customer_split> CustomerSplitPickedPorts => null;

        /// <summary>
        /// 所有货品占用订单分布端口
        /// </summary>
        public override List<wave_pick_task_customer_split> CustomerDistributionPorts => null;
        #endregion

        #region 计算
        /// <summary>
        /// 获取全部补货
        /// </summary>
        /// <param name="skuId">货品</param>
        public override Dictionary<string, List<vinventory>> GetAllRepInvs(string skuId, string groupKey)
        {
            // Falls back to an empty map when the SKU has no entry or no entry matches the group
            // key, so callers never receive null. A SKU has no entry when it had no order details.
            // repInvs is only created by Calculator, so calling this before Calculator fails.
            Dictionary<string, List<vinventory>> result = null;
            if (repInvs.ContainsKey(skuId))
            {
                List<GroupRepInv> skuRepInvs = repInvs[skuId];
                GroupRepInv repInv = null;
                // With no group key the ungrouped entry (empty key) is taken.
                if (string.IsNullOrEmpty(groupKey))
                    repInv = skuRepInvs.FirstOrDefault(n => string.IsNullOrEmpty(n.GroupKey));
                else
                    repInv = skuRepInvs.FirstOrDefault(n => n.GroupKey == groupKey);
                result = repInv?.RepInvs;
            }
            if (result == null)
                result = new Dictionary<string, List<vinventory>>();
            return result;
        }

        /// <summary>
        /// 库存组
        /// </summary>
        public override Dictionary<vinventory, Tuple<List<vinventory>, decimal>> InvGroups => invGroups;

        /// <summary>
        /// 补货规则组
        /// </summary>
        public override Dictionary<sku_replenishment, string> SkuRepRotationRuleIdGroup => skuRepRotationRuleIdGroup;

        /// <summary>
        /// 计算
        /// </summary>
        /// <param name="skuOrderDetails">SKU对应的订单明细</param>
        /// <param name="skuInvs">SKU对应的全部计算备选库存</param>
        public override void Calculator(Dictionary<string, List<WavePickTaskWaitingList>> skuOrderDetails, Dictionary<string, List<vinventory>> skuInvs)
        {
            var unity = this.unity;
            // Mode groups are built once from all SKU ids and the owner of the first order, which
            // is null when Orders is null or empty. The same groups are reused for every SKU and
            // group key, each re-initialised with Init before use.
            List<CalculatorPickTaskInfoGroup> groups = CalculatorPickTaskInfoModeBuilder.GetAllPickTaskModes(unity, skuOrderDetails.Keys.ToList(), Orders?.FirstOrDefault()?.OWNER_ID, OverridePickTaskModeTypes);

            // Declared outside the loops so the map returned by each mode run carries over to
            // every later mode group, group key and SKU.
            Dictionary<vinventory, string> invNotAllowUsedMap = null;
            // All three result stores are replaced on each call, so results from an earlier call
            // are discarded. invGroups and the rule-group map reach the modes through the
            // InvGroups and SkuRepRotationRuleIdGroup properties, which return these same
            // instances.
            repInvs = new Dictionary<string, List<GroupRepInv>>();
            invGroups = new Dictionary<vinventory, Tuple<List<vinventory>, decimal>>();
            skuRepRotationRuleIdGroup = new Dictionary<sku_replenishment, string>();
            foreach (var order in skuOrderDetails)
            {
                // A SKU with no details gets no entry in repInvs, so GetAllRepInvs returns an
                // empty map for it.
                if (order.Value.Count == 0) continue;

                //将订单明细按分组拆分
                IEnumerable<IGrouping<string, WavePickTaskWaitingList>> skuOrder = order.Value.GroupBy(n => n.IS_GROUP ? n.GROUP_KEY : string.Empty);
                List<GroupRepInv> skuRepInv = new List<GroupRepInv>();
                foreach (IGrouping<string, WavePickTaskWaitingList> items in skuOrder)
                {
                    string groupKey = items.Key;
                    // A fresh list per group key; the data.Count checks below decide when this key
                    // is finished.
                    List<WavePickTaskWaitingList> data = new List<WavePickTaskWaitingList>(items.ToArray());
                    List<vinventory> invs = new List<vinventory>();
                    if (skuInvs.ContainsKey(order.Key))
                    {
                        var currentInvs = skuInvs[order.Key];
                        // Grouped details only see the SKU's stock that is also listed in
                        // GroupKeyInvMap for their key, and a key missing from that map leaves
                        // invs empty. GroupKeyInvMap must therefore be assigned before Calculator
                        // whenever grouped details have stock. Ungrouped details see all stock of
                        // the SKU.
                        if (!string.IsNullOrEmpty(groupKey))
                        {
                            if (GroupKeyInvMap.ContainsKey(groupKey))
                            {
                                var groupInvs = GroupKeyInvMap[groupKey];
                                invs.AddRange(currentInvs.Where(n => groupInvs.Contains(n)));
                            }
                        }
                        else
                            invs.AddRange(currentInvs);
                    }
                    // One replenishment map per SKU and group key, filled by every mode group and
                    // stored under the key at the end.
                    Dictionary<string, List<vinventory>> repInv = new Dictionary<string, List<vinventory>>();
                    //遍历模式计算
                    foreach (CalculatorPickTaskInfoGroup group in groups)
                    {
                        group.Init();
                        List<CalculatorPickTaskInfoModeAbstrator> process = group.Process;
                        //需要组内循环
                        if (group.IsLoopGroup)
                        {
                            // The do-while runs the group at least once and repeats until the
                            // group reports its loop end or all details are consumed.
                            do
                            {
                                //计算核心
                                invNotAllowUsedMap = Calculator(invNotAllowUsedMap, invs, data, process, group.IsGroupFollowInvSortRule, repInv, groupKey);
                                if (data.Count == 0) break;
                            } while (!group.IsLoopEnd);
                        }
                        else
                        {
                            invNotAllowUsedMap = Calculator(invNotAllowUsedMap, invs, data, process, group.IsGroupFollowInvSortRule, repInv, groupKey);
                        }
                        // Once the details for this key are all handled, the remaining mode groups
                        // are skipped.
                        if (data.Count == 0) break;
                    }
                    // Stored even when no mode added anything, so a lookup by this key finds an
                    // empty map rather than falling through.
                    skuRepInv.Add(new GroupRepInv() { GroupKey = groupKey, RepInvs = repInv });
                }
                repInvs.Add(order.Key, skuRepInv);
            }
        }

        /// <summary>
        /// 计算拣货任务
        /// </summary>
        private Dictionary<vinventory, string> Calculator(Dictionary<vinventory, string> invNotAllowUsedMap, List<vinventory> invs, List<WavePickTaskWaitingList> data, List<CalculatorPickTaskInfoModeAbstrator> process, bool isGroupFollowInvSortRule, Dictionary<string, List<vinventory>> skuRepInvs, string groupKey)
        {
            // When the group follows the stock sort rule, the modes are interleaved stock by stock
            // in the order chosen by GetFollowInv. Otherwise each mode runs over all the stock in
            // turn.
            if (isGroupFollowInvSortRule)
            {
                //初始化组别内模式业务
                Dictionary<CalculatorPickTaskInfoModeAbstrator, int> modeInvIndex = new Dictionary<CalculatorPickTaskInfoModeAbstrator, int>();
                // Every mode gets the same stock, details and replenishment map, plus the
                // not-allowed map as it stands on entry. Each starts reading its own stock list at
                // index 0.
                foreach (CalculatorPickTaskInfoModeAbstrator mode in process)
                {
                    //参数设置
                    mode.Orders = Orders;
                    mode.InvNotAllowUsedMap = invNotAllowUsedMap;
                    mode.SetInvs(invs);
                    mode.SetRelatedData(Template, Wave);
                    mode.SetProcessData(data);
                    mode.RepInvs = skuRepInvs;
                    mode.InvGroups = InvGroups;
                    mode.SkuRepRotationRuleIdGroup = SkuRepRotationRuleIdGroup;
                    mode.GroupKey = groupKey;
                    mode.Init();

                    modeInvIndex.Add(mode, 0);
                }

                //业务循环
                List<vinventory> allInvs = invs;//原始数组（不可改变）
                bool first = true;//第一次遍历循环
                Dictionary<vinventory, bool> loopInvs = new Dictionary<vinventory, bool>();//遍历库存是否被使用过（任一模式处理过）
                Dictionary<vinventory, CalculatorPickTaskInfoModeAbstrator> loopInvModes = new Dictionary<vinventory, CalculatorPickTaskInfoModeAbstrator>();//遍历库存对应遍历模式
                // loopInvs holds at most one pending stock per mode; once one is processed and
                // marked true, the next pass replaces it with that mode's following stock. Example
                // with mode A on a1,a2 and mode B on b1: start {a1,b1}; if b1 is chosen, B has
                // none left and {a1} remains. Then a1 is replaced by a2, and after a2 the set is
                // empty and the loop ends.
                while (true)
                {
                    if (first)
                    {
                        //抽取每个模式中的第一条库存
                        foreach (CalculatorPickTaskInfoModeAbstrator mode in process)
                        {
                            int modeIndex = modeInvIndex[mode];
                            if (modeIndex < mode.Invs.Count)
                            {
                                vinventory modeInv = mode.Invs[modeIndex++];
                                modeInvIndex[mode] = modeIndex;
                                loopInvs.Add(modeInv, false);
                                loopInvModes.Add(modeInv, mode);
                            }
                        }
                        first = false;
                    }
                    else
                    {
                        //抽取Index位置超前的模式再进行计算(1个)
                        var firstInv = loopInvs.First(m => m.Value == true);

                        // Exactly one entry is true here, the stock processed on the previous
                        // pass, so First finds it.
                        var modeInv = loopInvModes[firstInv.Key];
                        //移除超前的模式（去掉库存）
                        loopInvs.Remove(firstInv.Key);
                        loopInvModes.Remove(firstInv.Key);
                        //抽取模式的下一个库存
                        int modeIndex = modeInvIndex[modeInv];
                        // A mode whose stock list is exhausted drops out; its slot is not
                        // refilled.
                        if (modeIndex < modeInv.Invs.Count)
                        {
                            vinventory modeInvCurrent = modeInv.Invs[modeIndex++];
                            modeInvIndex[modeInv] = modeIndex;
                            loopInvs.Add(modeInvCurrent, false);
                            loopInvModes.Add(modeInvCurrent, modeInv);
                        }
                    }

                    //将订单明细计算完成，则跳出遍历
                    if (loopInvs.Count == 0) break;
                    {
                        //遍历显示，按具体业务定制展示逻辑
                        var follow = GetFollowInv(loopInvs.Keys.ToArray(), allInvs);
                        //使用过的库存关闭遍历
                        loopInvs[follow] = true;
                        // The chosen stock is handed to the mode that supplied it, which works on
                        // it alone.
                        loopInvModes[follow].Calculator(follow);
                        // Stops the whole round-robin as soon as any one mode reports completion,
                        // after its blocked-stock map is taken over.
                        invNotAllowUsedMap = loopInvModes[follow].InvNotAllowUsedMap;
                        if (loopInvModes[follow].IsCalculatorCompleted) break;
                    }
                }
            }
            else
            {
                // Modes run one after another, each receiving the not-allowed map returned by the
                // one before it.
                foreach (CalculatorPickTaskInfoModeAbstrator mode in process)
                {
                    //参数设置
                    mode.Orders = Orders;
                    mode.InvNotAllowUsedMap = invNotAllowUsedMap;
                    mode.SetInvs(invs);
                    mode.SetRelatedData(Template, Wave);
                    mode.SetProcessData(data);
                    mode.RepInvs = skuRepInvs;
                    mode.InvGroups = InvGroups;
                    mode.SkuRepRotationRuleIdGroup = SkuRepRotationRuleIdGroup;
                    mode.GroupKey = groupKey;
                    mode.Calculator();
                    invNotAllowUsedMap = mode.InvNotAllowUsedMap;
                }
            }
            // Returns the map from the last mode that ran, which the caller threads into its next
            // run.
            return invNotAllowUsedMap;
        }

        /// <summary>
        /// 获取跟随库存
        /// </summary>
        private vinventory GetFollowInv(vinventory[] invs, List<vinventory> allInvs)
        {
            // With one candidate no lot lookup or ranking is needed.
            if (invs.Length == 1) return invs.First();
            var lots = invs.Select(n => n.LOT).Distinct().ToList();
            // Candidate lots are grouped by receipt and expiry date together. If every lot falls
            // into one group, the first candidate is taken without consulting the sort order.
            var lotGroups = this.GetLots(lots).GroupBy(n => new { RECEIPT_DATE = n.RECEIPT_DATE, EXPIRE_DATE = n.EXPIRE_DATE }).Select(n => n.ToList()).ToList();
            if (lotGroups.Count == 1) return invs.First();
            //排序优先级越靠前越优先选择
            int firstInvPerformance = allInvs.Count + 1;
            vinventory firstInv = null;
            foreach (var inv in invs)
            {
                // A lower index in allInvs means a higher priority; a candidate absent from
                // allInvs throws.
                int index = allInvs.IndexOf(inv);
                if (index == -1) throw new ArgumentException(C.R("WavePickTask_CreateWavePickTaskStrategy_000062"), nameof(invs));
                if (firstInvPerformance > index)
                {
                    firstInvPerformance = index;
                    firstInv = inv;
                }
            }
            // Only reached with an empty candidate array: a single candidate returns early, and
            // any missing candidate has already thrown.
            if ((object)firstInv == null) throw new ArgumentException(C.R("WavePickTask_CreateWavePickTaskStrategy_000063"), nameof(invs));
            //计算当前POST库存批属性信息
            lot_attribute lot = GetLot(firstInv.LOT);
            //计算库存匹配项
            string[] currentlots = lotGroups.First(n => n.Contains(lot)).Select(n => n.LOT).ToArray();
            // Returns the first candidate whose lot shares the dates of the best-ranked one, which
            // need not be that candidate itself. Example: candidates [z,y,x] sit at allInvs
            // indexes 7,2,5, and z and y have lots with equal dates. y ranks best, its date group
            // holds both lots, and z is returned.
            return invs.First(n => currentlots.Contains(n.LOT));
        }

        /// <summary>
        /// 获取批属性
        /// </summary>
        private lot_attribute GetLot(string lotId)
        {
            // GetLot takes no id and is read right after Register with this id, so the two calls
            // are kept together in this order.
            this.lotData.Register(lotId);
            return lotData.GetLot();
        }

        /// <summary>
        /// 获取批属性
        /// </summary>
        private List<lot_attribute> GetLots(List<string> lotIds)
        {
            // One cache lookup per id, with results in the same order as lotIds.
            List<lot_attribute> result = new List<lot_attribute>();
            foreach (string id in lotIds)
                result.Add(GetLot(id));
            return result;
        }
        #endregion
    }
}
