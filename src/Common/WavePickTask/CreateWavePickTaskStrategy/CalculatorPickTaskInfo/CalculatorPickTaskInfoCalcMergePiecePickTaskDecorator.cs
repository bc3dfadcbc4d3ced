/*
 * Merges one customer's pick tasks from partly filled totes in neighbouring areas into a single
 * tote, when the template distributes by customer and turns on relay picking. Decorator narrows
 * the containers given to SetContainerArrangeList to those below their fill rate. It loads the
 * active relay selection rules for their areas and, for each rule with more than one area, walks
 * the customer's areas in SORT_ID order. Each source tote's tasks are fed through an
 * OneContainerArrangeManager sized to the larger of the two totes. Tasks that fit move whole, a
 * partial fit is split, and the first overflow marks the target full and makes the source area the
 * next target.
 */
using Quantum.FrameWorkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskGroup;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo
{
    public class CalculatorPickTaskInfoCalcMergePiecePickTaskDecorator : CalculatorPickTaskInfoDecorator
    {
        /// <summary>
        /// 分播容器集合
        /// </summary>
        private List<OneContainerArrange> pieceContainerArrangeList;

        /// <summary>
        /// 任务明细列表
        /// </summary>
        private List<WavePickTaskInfo> taskList;

        /// <summary>
        /// 无法放在一个周转箱
        /// </summary>
        private bool isCanNotInOne;

        /// <summary>
        /// 保存logical下的detail信息
        /// </summary>
        private Dictionary<WavePickTaskWaitingList, List<WavePickTaskInfo>> dic;

        // 每个分播位允许分播的区域
        private Dictionary<string, List<string>> gridPortDic;


        public CalculatorPickTaskInfoCalcMergePiecePickTaskDecorator(IWmsWorkContext unity) : base(unity)
        {

        }

        #region 类中方法      

        /// <summary>
        /// Must be called before Decorator runs; with no list set, IsNoNeedProcess returns true and
        /// nothing is merged.
        /// </summary>
        public void SetContainerArrangeList(List<OneContainerArrange> oneContainerArrangesList)
        {
            pieceContainerArrangeList = oneContainerArrangesList;
        }

        protected override void Decorator()
        {
            if (IsNoNeedProcess())
            {
                return;
            }
            // Only containers that are neither full nor empty and are below their area's fill rate
            // take part; the same filter is applied again for each rule below.
            List<OneContainerArrange> targetContainer = pieceContainerArrangeList.Where(p => FilterNotFullCase(p)).ToList();
            if (targetContainer == null || !targetContainer.Any())
            {
                return;
            }
            List<string> areaIds = targetContainer.Select(p => p.Area.AREA_ID).Distinct().ToList();
            List<v_relay_selection_rule_detail> rules = Repo.GetByQuery<v_relay_selection_rule_detail>(p => areaIds.Contains(p.AREA_ID)
                && "Y" == p.IS_ACTIVE);

            if (rules == null || !rules.Any())
            {
                return;
            }
            // A rule group with a single area has no neighbour to merge with, so only groups with
            // two or more details are kept.
            var dic = rules.OrderBy(o => o.RELAY_SELECTION_ID).GroupBy(p => p.RELAY_SELECTION_ID)
                .ToDictionary(k => k.Key, v => v.ToList()).Where(w => w.Value.Count > 1);
            if (dic == null || !dic.Any())
            {
                return;
            }

            // Maps each waiting-list entry to its own ASSIGN_INFO_LIST, so split tasks can later
            // be inserted into the list that owns the original; ToDictionary throws if one entry
            // appears under two keys.
            this.dic = skuOrderDetails.SelectMany(n => n.Value).ToDictionary(n => n, n => n.ASSIGN_INFO_LIST);
            // Flat view of all assigned tasks; source and target tasks are then found by matching
            // TaskId against a container Id.
            this.taskList = skuOrderDetails.SelectMany(n => n.Value).SelectMany(p => p.ASSIGN_INFO_LIST).ToList();

            // 获得本次波次涉及到的播来位允许分播的区域

            List<string> consideredZones = this.taskList.Where(p => p.Mode == WavePickTaskMode.播来位).Select(p => p.Loc.ZONE_ID).Distinct().ToList();
            // Each port's GRID_PORT_ZONE_ID is a comma-separated zone list, kept per port id for
            // AssignReplayGridPort; a duplicate port id would make ToDictionary throw.
            List<grid_port> gridPorts = GetReplayPorts(consideredZones);
            this.gridPortDic = gridPorts.ToDictionary(
                k => k.GRID_PORT_ID,
                v => v.GRID_PORT_ZONE_ID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList());

            foreach (var j in dic)
            {
                // Tasks switched to 播到位 under an earlier rule drop out here and are not moved
                // again; an empty list ends the whole method, not just this rule.
                this.taskList = this.taskList.Where(p => p.Mode == WavePickTaskMode.播来位).ToList();
                if (this.taskList == null)
                {
                    break;
                }
                if (!this.taskList.Any())
                {
                    return;
                }
                List<string> ruleAreaIds = j.Value.Select(s => s.AREA_ID).ToList();
                // Containers in this rule's areas are grouped by customer; a customer with only
                // one such container has nothing to merge and is skipped.
                var customerGrp = targetContainer.Where(p => ruleAreaIds.Contains(p.Area.AREA_ID) && FilterNotFullCase(p)).GroupBy(p => p.CustomerId)
                    .ToDictionary(k => k.Key, v => v.ToList()).Where(w => w.Value.Count > 1);
                foreach (var con in customerGrp)
                {
                    var customerAreaIds = con.Value.Select(s => s.Area.AREA_ID).ToList();
                    // The customer's areas in the rule's SORT_ID order, with areaId[0] as the
                    // first target. For areas A, B, C, B merges into A, and C also merges into A
                    // unless A filled up, in which case B becomes the target for C.
                    List<string> areaId = j.Value.Where(p => customerAreaIds.Contains(p.AREA_ID)).OrderBy(o => o.SORT_ID).Select(l => l.AREA_ID).Distinct().ToList();
                    string fromAreaId = string.Empty;
                    var areaGrpLst = con.Value.ToList();
                    OneContainerArrange fromContainer = null;
                    OneContainerArrange zz = null;
                    OneContainerArrange toContainer = null;
                    var toAreaId = areaId[0];
                    var max = 0M;
                    var cusDetailList = taskList.Where(p => p.CustomerId == con.Key).ToList();
                    if (cusDetailList == null || !cusDetailList.Any())
                        continue;
                    // Starts at 1 because index 0 is the first target; only the first container
                    // found in each area is used, so two containers in one area give a single
                    // entry and no merge.
                    for (int i = 1; i < areaId.Count; i++)
                    {
                        if (i == areaId.Count)
                        {
                            break;
                        }
                        fromAreaId = areaId[i];
                        toContainer = areaGrpLst.First(p => p.Area.AREA_ID == toAreaId);
                        fromContainer = areaGrpLst.First(p => p.Area.AREA_ID == fromAreaId);

                        zz = CalcMaxContainer(toContainer, fromContainer);
                        // max keeps the target's own total volume, which is swapped for the larger
                        // tote's total while the manager fills it and is put back after the source
                        // has been processed.
                        max = toContainer.TotalCapacity.Volume.Value;
                        // Both lists are sorted by location group, logical location and location,
                        // so source tasks are moved in that order.
                        var fromTaskDetailList = GetPkLogicalDetails(this.taskList.Where(p => p.TaskId == fromContainer.Id).ToList());
                        var toTaskDetailList = GetPkLogicalDetails(this.taskList.Where(p => p.TaskId == toContainer.Id).ToList());
                        // A target with no tasks of its own gets nothing merged, and toAreaId
                        // stays the same for the next area.
                        if (toTaskDetailList != null && toTaskDetailList.Any())
                        {
                            var info = new OneContainerArrangeManager();
                            info.ContainerName = "周转箱";
                            info.AllowPutInSingle = true;
                            info.IsAutoTurnNewContainer = false;
                            toContainer.TotalCapacity.Volume = zz.TotalCapacity.Volume;
                            info.SetContainer(toContainer);

                            // New split tasks are numbered after the target's highest SeqNo, e.g.
                            // target SeqNos 1 to 3 give 4.
                            var seqNo = toTaskDetailList.Any() ? (int)toTaskDetailList.Max(p => p.SeqNo) + 1 : 1;

                            foreach (var detail in fromTaskDetailList)
                            {
                                // Reset for every task, because CalculatorTask only sets this flag
                                // and never clears it.
                                this.isCanNotInOne = false;
                                decimal supluke = CalculatorTask(info, detail);
                                // No quantity of this task fit: the target is closed, the source
                                // area becomes the target for the next area, and the remaining
                                // source tasks stay where they are.
                                if (this.isCanNotInOne)
                                {
                                    toContainer.IsFull = true;
                                    toAreaId = areaId[i];
                                    break;
                                }
                                this.MergeTaskDetail(detail, supluke, toContainer.Id, seqNo);
                                // Once a source task has moved, the target's own tasks are also
                                // switched to 播到位 and given a grid port; this repeats for each
                                // moved task.
                                foreach (var d in toTaskDetailList)
                                {
                                    d.Mode = WavePickTaskMode.播到位;
                                    AssignReplayGridPort(d, gridPortDic);
                                }
                                // A positive remainder means only part fit and was split off, so
                                // the target is full; the loop stops and the source area becomes
                                // the next target.
                                if (supluke > 0)
                                {
                                    toContainer.IsFull = true;
                                    toAreaId = areaId[i];
                                    break;
                                }
                            }
                            toContainer.TotalCapacity.Volume = max;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// task是要合并的任务，这里有分播位信息麻烦
        /// </summary>
        /// <param name="oldTask"></param>
        /// <param name="suplureQty"></param>
        /// <param name="toTaskId"></param>
        /// <param name="seqNo"></param>
        private void MergeTaskDetail(WavePickTaskInfo oldTask, decimal suplureQty, string toTaskId, int seqNo)
        {
            #region 计算到的为补到库存量0

            // Moves a whole task when suplureQty is 0, otherwise splits it. Source volume drops by
            // unit volume times the quantity that moves. Example: TaskQty 10 with remainder 4
            // creates a task of 6 on the target, leaves 4 on the original and frees 6 times the
            // unit volume in the source tote.
            var cap = GetCapacityInfo(oldTask);
            // 周转箱1
            var container1 = pieceContainerArrangeList.FirstOrDefault(p => p.Id == toTaskId);
            // 周转箱2
            var container2 = pieceContainerArrangeList.FirstOrDefault(p => p.Id == oldTask.TaskId);
            // Checked before this task's volume is counted; this method never raises the target's
            // used volume.
            if (container1.UsedCapacity.Volume >= container1.TotalCapacity.Volume)
            {
                container1.IsFull = true;
            }
            // Whole fit: the task is pointed at the target tote instead of being copied, and it
            // keeps its own SeqNo.
            if (suplureQty == 0)
            {
                ReduceContainerVolume(container2, cap.Item1.Volume.Value, oldTask.TaskQty);
                oldTask.TaskId = toTaskId;
                oldTask.Mode = WavePickTaskMode.播到位;
                AssignReplayGridPort(oldTask, gridPortDic);
                return;
            }

            // The moved part gets the target TaskId and the next SeqNo; the original keeps only
            // the remainder and stays in the source tote.
            var task = new WavePickTaskInfo();
            task.TaskId = toTaskId;
            task.Mode = WavePickTaskMode.播到位;
            task.Inv = oldTask.Inv;
            task.Loc = oldTask.Loc;
            task.CustomerId = oldTask.CustomerId;
            task.TaskQty = oldTask.TaskQty - suplureQty;
            task.ToLoc = oldTask.ToLoc;
            task.SkuRep = oldTask.SkuRep;
            task.WholeCaseFlag = oldTask.WholeCaseFlag;
            task.PackQty = oldTask.PackQty;
            task.PackId = oldTask.PackId;
            task.SeqNo = seqNo;
            AssignReplayGridPort(task, gridPortDic);
            oldTask.TaskQty = suplureQty;
            ReduceContainerVolume(container2, cap.Item1.Volume.Value, task.TaskQty);
            // The copy goes right after the original in its waiting-list entry; it is not added to
            // taskList, so later passes over taskList do not see it.
            MergeTaskDetail(oldTask, task);

            #endregion
        }

        /// <summary>
        /// 更新容器1使用Qty
        /// </summary>
        private void ReduceContainerVolume(OneContainerArrange container, decimal volume, decimal taskQty)
        {
            // Example: unit volume 0.5 and quantity 10 free 5; used 5 becomes 0 and marks the
            // container empty, while used 4 becomes -1 and throws. An emptied container then fails
            // FilterNotFullCase.
            decimal capacity = volume * taskQty;
            container.UsedCapacity.Volume -= capacity;
            if (container.UsedCapacity.Volume <= 0)
            {
                if (container.UsedCapacity.Volume < 0)
                {
                    throw new ArgumentNullException(C.R("container"), C.R("容器容量不能小于0"));
                }
                container.IsEmpty = true;
            }
        }

        private void MergeTaskDetail(WavePickTaskInfo detail, WavePickTaskInfo split)
        {
            // The detail must be in one of the lists; otherwise FirstOrDefault yields a pair with
            // a null Value and the IndexOf call below throws.
            var info = dic.FirstOrDefault(n => n.Value.IndexOf(detail) >= 0);
            var index = info.Value.IndexOf(detail);
            info.Value.Insert(index + 1, split);
        }

        private decimal CalculatorTask(OneContainerArrangeManager containerManage, WavePickTaskInfo d)
        {
            var cap = GetCapacityInfo(d);
            decimal supluke = 0M;
            // 根据实际情况可以计算体积
            if (containerManage.AddCapacity(cap.Item1, cap.Item2))
            {
                this.isCanNotInOne = true;
                return supluke;
            }
            if (!containerManage.IsAllAddCapacity)
            {
                supluke = cap.Item2 - containerManage.AddCapacityQty;
            }
            return supluke;
        }

        private Tuple<CapacityInfo, decimal> GetCapacityInfo(WavePickTaskInfo d)
        {
            // Pairs the EA unit volume with the task quantity; AddCapacity takes both, and
            // ReduceContainerVolume multiplies them.
            CapacityInfo capacity = new CapacityInfo()
            {
                Volume = this.GetVolume(d),
            };
            return new Tuple<CapacityInfo, decimal>(capacity, d.TaskQty);
        }

        private decimal GetVolume(WavePickTaskInfo d)
        {
            var packDetail = GetEAPackDetail(d.Inv.PACK_ID);
            // A pack without a volume counts as 0, so its tasks free no volume in
            // ReduceContainerVolume.
            return packDetail.VOLUME ?? 0;
        }

        protected pack_detail GetEAPackDetail(string packId)
        {
            // skuPackService keeps state, so EAPack is read right after Init for the same pack id.
            skuPackService.Init(packId);
            return skuPackService.EAPack;
        }

        protected List<WavePickTaskInfo> GetPkLogicalDetails(List<WavePickTaskInfo> details)
        {
            // Never returns null; null or empty input gives an empty list.
            if (details == null || details.Count == 0)
            {
                return new List<WavePickTaskInfo>();
            }
            return details.OrderBy(n => n.Loc.LOC_GROUP).ThenBy(n => n.Loc.PK_LOGICAL_LOC).ThenBy(n => n.Loc.LOC).ToList();
        }

        /// <summary>
        /// 计算最大的容器
        /// </summary>
        /// <param name="currentContainer"></param>
        /// <param name="nextContainer"></param>
        /// <returns></returns>
        private OneContainerArrange CalcMaxContainer(OneContainerArrange currentContainer, OneContainerArrange nextContainer)
        {
            OneContainerArrange result = null;
            if (currentContainer == null || nextContainer == null)
            {
                return result;
            }
            // Ties return the current container, so equal volumes leave the target's total
            // unchanged.
            result = (currentContainer.TotalCapacity.Volume >= nextContainer.TotalCapacity.Volume) ? currentContainer : nextContainer;
            return result;
        }

        /// <summary>
        /// 是否需要处理
        /// </summary>
        /// <returns></returns>
        private bool IsNoNeedProcess()
        {
            // 非按客户分配
            if (!IsDistributionByCustomer)
            {
                return true;
            }
            // 没有开启相邻周转箱揉合功能
            if ("Y" != this.Template.IS_RELAY_PICK)
            {
                return true;
            }
            //没有揉合区
            if (pieceContainerArrangeList == null || !pieceContainerArrangeList.Any())
            {
                // A null list, left when SetContainerArrangeList was not called, also skips
                // processing.
                return true;
            }
            return false;
        }

        /// <summary>
        /// 是否按客户分配
        /// </summary>
        protected bool IsDistributionByCustomer
        {
            get { return this.Template.DISTRIBUTION_MODE == "20"; }
        }
        /// <summary>
        /// 过滤不满箱的容器
        /// </summary>
        /// <returns></returns>
        private bool FilterNotFullCase(OneContainerArrange container)
        {
            decimal rate = 1;
            if (container.Area != null)
            {
                // The rate comes from the area's A_UDF1 and defaults to 1 when there is no area or
                // the text does not parse; values outside 0 to 1 throw a BusinessException.
                rate = decimal.TryParse(container.Area.A_UDF1, out rate) ? decimal.Parse(container.Area.A_UDF1) : 1;
                if (rate < 0 || rate > 1)
                {
                    throw new BusinessException(C.R("区域" + container.Area.AREA_NAME + "的自定义1设置，只能是0到1的数字，请检查"));
                }
            }
            // Example: total 100 and rate 0.8 keep a container with used 79 and drop one with used
            // 80.
            if (!container.IsFull && !container.IsEmpty && container.UsedCapacity.Volume < (container.TotalCapacity.Volume * rate))
            {
                return true;
            }
            return false;
        }
        #endregion
    }
}
