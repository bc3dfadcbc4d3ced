/*
 * Specialises the uncompleted-replenishment handling for wave pick tasks. FilterUsedUp sums the
 * picked quantity of wave pick task details per replenishment task and lot, LPN and case, drops
 * tasks whose picked total has reached REP_QTY from the inherited replenishments list, and keeps,
 * for the remaining tasks, the inventory they already use with its location set to the task's
 * FROM_LOC. GetUsedUncompletedInvQty returns that result to the base class, so FilterUsedUp must
 * run before it.
 */
using Microsoft.EntityFrameworkCore;
using Quantum;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Validation;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Processor.Replenishment
{
    public class WavePickTaskUncompletedProcessor:UncompletedProcessor
    {
        /// <summary>
        /// Key is a replenishment id; each value entry is a lot/LPN/case key with the picked
        /// quantity held in OrgVal.
        /// </summary>
        Dictionary<string,List<KeepOrgValDTO<InvKey>>> usedInvInfos;

        public WavePickTaskUncompletedProcessor(CrudRepositoryBase repo, CacheLocationData locInfo, ISkuPackService skuPackService) : base(repo, locInfo, skuPackService)
        {
            
        }

        

        protected override void FilterUsedUp()
        {
            #region 过滤已分配数量大于等于补货数量的补货任务

            //将已经使用的库存查出来 并按补货任务分组 并按LOT LPN及CASEID分组 这样，用户能迅速之定位该补货任务已占用的库存
            //生成KEY为补货任务，Value为库存信息为字典
            List<replenishment> useUpReps = new List<replenishment>();
            var replenishmentIds = replenishments.Select(n => n.REPLENISHMENT_ID).ToList();
            // Grouping and summing are written in the query, so each task gets one row per lot,
            // LPN and case.
            var use = from n in repo.GetQueryableByQuery<wave_pick_task_detail>(n => replenishmentIds .Contains( n.REPLENISHMENT_TASK_ID))
                      group n by new { n.REPLENISHMENT_TASK_ID, n.LOT, n.LPN_ID, n.CASE_ID } into n
                      select new { n.Key.REPLENISHMENT_TASK_ID, n.Key.LOT, n.Key.LPN_ID, n.Key.CASE_ID, PICKED_QTY = n.Sum(m => m.PICKED_QTY) };
            // A null sum becomes 0; tasks with no wave pick details get no entry at all.
            usedInvInfos = use.ToList().GroupBy(n => n.REPLENISHMENT_TASK_ID).ToDictionary(n => n.Key, n => n.Select(m => new KeepOrgValDTO<InvKey>()
            {
                Obj = new InvKey() { LOT = m.LOT, LPN_ID = m.LPN_ID, CASE_ID = m.CASE_ID },
                OrgVal = m.PICKED_QTY.GetValueOrDefault()
            }).ToList());

            foreach (var item in usedInvInfos)
            {
                var task = replenishments.FirstOrDefault(n => n.REPLENISHMENT_ID == item.Key);
                if (task == null)
                {
                    // Every key must match a task in replenishments, otherwise processing stops
                    // here.
                    throw new ArgumentNullException("replenishment:" + item.Key + "在usedInvInfos中不存在".R());
                }
                decimal val = item.Value.Sum(n => n.OrgVal);
                // Example: REP_QTY 10 with groups of 6 and 4 gives 10, so the task is used up; 6
                // and 3 gives 9, so it stays.
                if (val >= task.REP_QTY)  //如果补货任务已占用数量更于等于补货数量，增加至过滤集
                {
                    useUpReps.Add(task);  //add to willRemove list 
                }

                //已分配数量小于补货数量的补货任务 则更新从库存中分配的库存的LOC
                foreach (var invInfo in item.Value)
                {
                    // Details carry no location in this map, so the task's source location is
                    // used; used-up tasks get it too but are dropped just below.
                    invInfo.Obj.LOC = task.FROM_LOC;
                }
            }

            if (useUpReps.Count > 0)
            {
                // Used-up tasks are taken out of the list the rest of the processing works on.
                replenishments.RemoveAll(useUpReps);

                foreach (var rep in useUpReps)
                {   //完全已分配的补货任务 则不进行处理
                    // Their used inventory goes too, so the map only covers tasks still open.
                    usedInvInfos.Remove(rep.REPLENISHMENT_ID);
                }
            }

            #endregion
        }

       

        protected override Dictionary<string, List<KeepOrgValDTO<InvKey>>> GetUsedUncompletedInvQty()
        {
            // Null until FilterUsedUp has run.
            return usedInvInfos;
        }
    }
}
