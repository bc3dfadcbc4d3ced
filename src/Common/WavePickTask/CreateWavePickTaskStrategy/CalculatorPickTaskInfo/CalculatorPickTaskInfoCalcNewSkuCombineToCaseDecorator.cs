/*
 * Merges piece-mode pick assignments that sit in new-SKU zones into case-sized groups, but only
 * when the template's IS_NEW_SKU flag is "Y". Decorator first packs each SKU/location/pack group
 * into lists whose TaskQty fills one case pack, cloning any assignment that straddles two cases.
 * It then leaves only one entry per case in the order assignment lists, so each case yields one
 * task. The two fields carry that state to CalcMulitAssignInfoInOneCase, which the after-calc
 * decorator calls later: it spreads one TaskId over each case and puts the held-out entries back.
 * If Decorator has not run on a "Y" template, both fields are still null when that method is
 * called.
 */
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo
{
    /// <summary>
    /// 计算新品倍数拣货融合整件任务装饰者
    /// </summary>
    public class CalculatorPickTaskInfoCalcNewSkuCombineToCaseDecorator : CalculatorPickTaskInfoDecorator
    {
        /// <summary>
        /// Only NewSku's Ordinal() text is used, as the AREA_TYPE value that selects new-SKU areas.
        /// </summary>
        private enum AreaType
        {
            [Description("新品区")]
            NewSku = 10
        }

        // 融合后的任务List
        private List<List<WavePickTaskInfo>> combineCaseAssignInfos;

        // 同一整件多个N位任务需要移除的N位任务Map Key:包含同一任务的其他N位任务 - 需要移除的N位任务
        private Dictionary<List<WavePickTaskInfo>, List<WavePickTaskInfo>> removeMulitAssignInfoInOneCaseMap;

        public CalculatorPickTaskInfoCalcNewSkuCombineToCaseDecorator(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override void Decorator()
        {
            // When the flag is not "Y", neither field is created.
            if (!IsValid())
            {
                return;
            }
            // 拆分Map
            var splitAssignInfoMap = CombinePieceToCase();
            // 重新计算同一任务的多个N位
            ReCalcMulitAssignInfoInOneCase(splitAssignInfoMap);
        }

        /// <summary>
        /// 计算同一整件多个N位任务
        /// </summary>
        public void CalcMulitAssignInfoInOneCase()
        {
            // Within each case, the first entry with a non-empty TaskId gives that id to every
            // other entry, so all parts of one physical case land on the same task. First throws
            // InvalidOperationException if no entry in a case has a TaskId.
            if (combineCaseAssignInfos.Count > 0)
            {
                foreach (var assignInfos in combineCaseAssignInfos)
                {
                    WavePickTaskInfo assignInfo = assignInfos.First(n => !string.IsNullOrEmpty(n.TaskId));
                    for (int i = 0; i < assignInfos.Count; i++)
                    {
                        if (assignInfo != assignInfos[i])
                        {
                            assignInfos[i].TaskId = assignInfo.TaskId;
                        }
                    }
                }
            }
            // Adds each entry that ReCalcMulitAssignInfoInOneCase took out or kept out back to the
            // order assignment list it was recorded under. The keys are the list objects
            // themselves, compared by reference.
            if (removeMulitAssignInfoInOneCaseMap.Count > 0)
            {
                foreach (var remover in removeMulitAssignInfoInOneCaseMap.ToList())
                {
                    foreach (var removeAssign in remover.Value)
                    {
                        remover.Key.Add(removeAssign);
                    }
                }
            }
        }

        /// <summary>
        /// This is the same check as the after-calc decorator, so the two phases run or skip
        /// together.
        /// </summary>
        private bool IsValid()
        {
            return Template.IS_NEW_SKU == YesOrNo.Y.ToString();
        }

        /// <summary>
        /// 是否满足整件融合条件
        /// </summary>
        /// <returns></returns>
        private List<string> GetCombineZoneIds()
        {
            // 新品区
            var areaType = AreaType.NewSku.Ordinal().ToString();
            // new area
            string[] areaIds = Repo.GetQueryableByQuery<area>(x => x.AREA_TYPE == areaType).Select(x => x.AREA_ID).ToArray();
            // With no new-SKU areas there are no zones, and CombinePieceToCase then merges
            // nothing.
            if (areaIds.Length == 0)
            {
                return new List<string>();
            }
            // new area detail
            return Repo.GetQueryableByQuery<area_detail>(x => areaIds.Contains(x.AREA_ID)).Select(x => x.ZONE_ID).Distinct().ToList();
        }

        /// <summary>
        /// 整件 融合
        /// </summary>
        /// <returns></returns>
        private Dictionary<WavePickTaskInfo, WavePickTaskInfo> CombinePieceToCase()
        {
            // combineMap records each clone against the assignment it was cut from.
            // combineCaseAssignInfos is rebuilt on every call, and each list in it is one case.
            Dictionary<WavePickTaskInfo, WavePickTaskInfo> combineMap = new Dictionary<WavePickTaskInfo, WavePickTaskInfo>();
            combineCaseAssignInfos = new List<List<WavePickTaskInfo>>();
            // 获取可以溶入整件的区域
            var combineZoneIds = GetCombineZoneIds();
            // With no zones the case list stays empty, so ReCalcMulitAssignInfoInOneCase returns
            // early and CalcMulitAssignInfoInOneCase finds nothing to do.
            if (combineZoneIds.Count == 0)
            {
                return combineMap;
            }
            // 溶入 整件 所有任务
            var combineInfos = skuOrderDetails.SelectMany(x => x.Value)
                    .SelectMany(x => x.ASSIGN_INFO_LIST)
                    .Where(x => x.Mode == WavePickTaskMode.Piece)
                    .Where(x => combineZoneIds.Contains(x.Loc.ZONE_ID))
                .GroupBy(n => new { n.Inv.SKU_ID, n.Loc, n.PackId });
            // 客户排序
            var customerSorts = skuOrderDetails.SelectMany(x => x.Value)
                    .SelectMany(x => x.ASSIGN_INFO_LIST)
                    .Where(x => x.Mode == WavePickTaskMode.Piece)
                    .Where(x => combineZoneIds.Contains(x.Loc.ZONE_ID))
                .GroupBy(p => p.CustomerId)
                .Select(s => new WavePickTaskWaitingList
                {
                    CUSTOMER_ID = s.Key,
                    CustomerId = s.Key,
                    SKU_ID_LIST = s.ToList().Select(e => e.Inv.SKU_ID).Distinct().ToList(),
                    SAME_SKU_RATE = 0
                }).OrderByDescending(o => o.SKU_ID_LIST.Count).ToList();
            // CalcCustomerSkuSimilar receives the customers ordered by descending distinct-SKU
            // count. The ranks below follow whatever order the list has after that call.
            CalcCustomerSkuSimilar(customerSorts);
            int sort = 1;
            // Ranks start at 1 and follow list order, because GroupBy keeps first-seen order.
            // sorts stays null when no piece assignments were found.
            Dictionary<string, int> sorts = null;
            // 是否开启客户相同产品算法
            if (customerSorts != null && customerSorts.Any())
            {
                // 将客户进行排序
                sorts = customerSorts.GroupBy(p => p.CustomerId).ToDictionary(k => k.Key, v => sort++);
            }
            // infos is the case currently being filled. It is reset at the end of each group, so
            // one case never mixes SKUs, locations or packs.
            List<WavePickTaskInfo> infos = new List<WavePickTaskInfo>();
            foreach (var group in combineInfos)
            {
                // 设置 packId
                skuPackService.Init(group.Key.PackId);
                var groupInfos = group.ToList();
                // 过滤并给实体的集合排序
                if (sorts != null && sorts.Any())
                {
                    // Orders the group by each entry's customer rank, so cases fill customer by
                    // customer, starting with the top-ranked customer.
                    groupInfos = groupInfos.Sort("CustomerId", sorts).ToList();
                }
                // 无包装设置（无整件融合）
                if (skuPackService.CasePack == null)
                {
                    // Example: an entry with TaskQty 3 becomes itself with TaskQty 1 plus two
                    // clones with TaskQty 1. Each of the three sits in its own single-entry case
                    // with its own flag, and each clone maps back to the entry.
                    for (int i = 0; i < groupInfos.Count; i++)
                    {
                        var varinfo = groupInfos[i];
                        varinfo.Mode = WavePickTaskMode.CombineCase;
                        infos = new List<WavePickTaskInfo>() { varinfo };
                        SetWholeCaseFlag(infos);
                        combineCaseAssignInfos.Add(infos);
                        // 表示 实体变了 需要通知出库单任务进行合并重新计算 
                        for (int j = 1; j < (int)varinfo.TaskQty; j++)
                        {
                            var splitDetail = varinfo.Clone();
                            splitDetail.TaskQty = 1;
                            infos = new List<WavePickTaskInfo>() { splitDetail };
                            SetWholeCaseFlag(infos);
                            combineCaseAssignInfos.Add(infos);
                            combineMap.Add(splitDetail, varinfo);
                        }
                        varinfo.TaskQty = 1;
                    }
                    // A group with no case pack keeps one piece per task; the remaining groups
                    // are still merged.
                    infos = new List<WavePickTaskInfo>();
                    continue;
                }
                // 整件包装数量
                var packQty = skuPackService.CasePack.PACK_QTY.GetValueOrDefault();
                // 大于 0 表示 可分配 
                var splitQty = packQty;
                // splitQty is the room left in the current case. Example with packQty 6 and
                // entries of 4 then 5: the 4 leaves room for 2. The 5 is cut to 2, closing the
                // case [4, 2], and a clone of 3 is inserted after it. That 3 ends the group as a
                // short case.
                for (int i = 0; i < groupInfos.Count; i++)
                {
                    var varinfo = groupInfos[i];
                    varinfo.Mode = WavePickTaskMode.CombineCase;
                    decimal qty;
                    do
                    {
                        qty = 0m;
                        // qty is the smaller of the entry's quantity and the room left.
                        if (varinfo.TaskQty > splitQty)
                        {
                            // 数量 大于 可分配数量，就会形成 两个实体
                            qty = splitQty;
                        }
                        else
                        {
                            qty = varinfo.TaskQty;
                        }
                        // 做出拆分
                        if (varinfo.TaskQty > qty)
                        {
                            // The clone carries the remainder and is inserted right after the
                            // entry, so the next i handles it. After the cut, TaskQty equals qty,
                            // so the do-while ends. A clone that is cut again maps to the previous
                            // clone, not to the group's first entry, which forms a chain.
                            var splitDetail = varinfo.Clone();
                            splitDetail.TaskQty -= qty;
                            groupInfos.Insert(i + 1, splitDetail);
                            varinfo.TaskQty = qty;
                            combineMap.Add(splitDetail, varinfo);
                        }
                        infos.Add(varinfo);
                        // When the room reaches zero, the case is closed with one shared GUID flag
                        // and a new case starts with the full pack quantity.
                        splitQty -= qty;
                        // 配置为默认值
                        if (splitQty == 0)
                        {
                            splitQty = packQty;
                            SetWholeCaseFlag(infos);
                            combineCaseAssignInfos.Add(infos);
                            infos = new List<WavePickTaskInfo>();
                        }
                        // 上层自循环分配
                    } while (varinfo.TaskQty > qty);
                }
                // Leftovers that did not fill a case form a final list whose flag has the Short-
                // prefix.
                if (infos.Any())
                {
                    combineCaseAssignInfos.Add(infos);
                    SetShortCaseFlag(infos);
                    infos = new List<WavePickTaskInfo>();
                }
            }
            return combineMap;
        }

        /// <summary>
        /// 重新计算同一任务的多个N位
        /// </summary>
        /// <param name="splitAssignInfoMap">分配信息（拆分）Map Key:Value - 被拆分原本</param>
        private void ReCalcMulitAssignInfoInOneCase(Dictionary<WavePickTaskInfo, WavePickTaskInfo> splitAssignInfoMap)
        {
            // Created before the early return so that CalcMulitAssignInfoInOneCase can read it
            // even when nothing was merged.
            removeMulitAssignInfoInOneCaseMap = new Dictionary<List<WavePickTaskInfo>, List<WavePickTaskInfo>>();
            if (combineCaseAssignInfos.Count == 0)
            {
                return;
            }
            // Collects every order detail's assignment list. These list objects are edited in
            // place and also serve as keys in the remove map.
            List<List<WavePickTaskInfo>> waitAssignInfoLists = skuOrderDetails.SelectMany(x => x.Value).Select(n => n.ASSIGN_INFO_LIST).ToList();
            // 逆序
            for (int j = combineCaseAssignInfos.Count - 1; j >= 0; j--)
            {
                var assignInfos = combineCaseAssignInfos[j];
                // defaultIndex is the first entry already held by an order list. It is -1 when no
                // entry is in any list, as in a case made only of clones.
                int defaultIndex = -1;
                for (int i = 0; i < assignInfos.Count; i++)
                {
                    var assignInfo = assignInfos[i];
                    if (waitAssignInfoLists.Any(n => n.Contains(assignInfo)))
                    {
                        // 找到正常的那一个（第一个）分配信息（记录位置下标）
                        defaultIndex = i;
                        break;
                    }
                }

                for (int i = 0; i < assignInfos.Count; i++)
                {
                    // 除了找到正常的那一个（第一个）分配信息，其他的都是数据异常信息（需要剔除）
                    if (i == defaultIndex)
                    {
                        continue;
                    }
                    // 移除分配信息
                    var confuseAssignInfo = assignInfos[i];

                    WavePickTaskInfo searchAssignInfo = confuseAssignInfo;
                    // 表明 要拆分的新增数据
                    bool isSplit = true;
                    bool isNew = false;
                    // For a clone, the lookup uses the entry it was cut from, and the clone is not
                    // removed from any list because it was never in one.
                    if (splitAssignInfoMap.ContainsKey(confuseAssignInfo))
                    {
                        searchAssignInfo = splitAssignInfoMap[confuseAssignInfo];
                        isSplit = false;
                    }
                    // When no entry of the case is in any list, its first entry is added to its
                    // source's order list and becomes the case's single representative.
                    if (i == 0 && defaultIndex < 0)
                    {
                        isNew = true;
                    }

                    // If the source is not in an order list, it may already have been taken out
                    // for another case; the remove map then gives the list it came from.
                    var originalAssignInfos = waitAssignInfoLists.FirstOrDefault(n => n.Contains(searchAssignInfo));
                    if (originalAssignInfos == null)
                    {
                        // 查询已被移除的LIST
                        foreach (var removeAssignInfos in removeMulitAssignInfoInOneCaseMap)
                        {
                            if (removeAssignInfos.Value.Contains(searchAssignInfo))
                            {
                                originalAssignInfos = removeAssignInfos.Key;
                                break;
                            }
                        }
                        isSplit = false;
                    }

                    // A non-clone that shares a case with the representative is taken out of its
                    // order list, so the case produces one task.
                    if (isSplit)
                    {
                        originalAssignInfos.Remove(confuseAssignInfo);
                    }
                    else if (isNew)
                    {
                        // 新增（拆分）的数据已经在外层被添加到整件任务所属Order中
                        originalAssignInfos.Add(confuseAssignInfo);
                        continue;
                    }

                    // Each entry taken out or kept out is recorded under its order list, keyed by
                    // reference, so CalcMulitAssignInfoInOneCase can add it back.
                    if (!removeMulitAssignInfoInOneCaseMap.ContainsKey(originalAssignInfos))
                    {
                        removeMulitAssignInfoInOneCaseMap.Add(originalAssignInfos, new List<WavePickTaskInfo>());
                    }
                    removeMulitAssignInfoInOneCaseMap[originalAssignInfos].Add(confuseAssignInfo);
                }
            }
        }

        /// <summary>
        /// 设置整件标记
        /// </summary>
        /// <param name="oneCaseAssignInfo"></param>
        private void SetWholeCaseFlag(List<WavePickTaskInfo> oneCaseAssignInfo)
        {
            // One new GUID per call gives every entry of the case the same WholeCaseFlag.
            var wholeCaseFlag = CommonMethod.GenerateGUID();
            oneCaseAssignInfo.ForEach(x =>
            {
                x.WholeCaseFlag = wholeCaseFlag;
            });
        }

        /// <summary>
        /// 设置剩余标记
        /// </summary>
        /// <param name="oneCaseAssignInfo"></param>
        private void SetShortCaseFlag(List<WavePickTaskInfo> oneCaseAssignInfo)
        {
            var wholeCaseFlag = "Short-" + CommonMethod.GenerateGUID();
            oneCaseAssignInfo.ForEach(x =>
            {
                x.WholeCaseFlag = wholeCaseFlag;
            });
        }
    }
}
