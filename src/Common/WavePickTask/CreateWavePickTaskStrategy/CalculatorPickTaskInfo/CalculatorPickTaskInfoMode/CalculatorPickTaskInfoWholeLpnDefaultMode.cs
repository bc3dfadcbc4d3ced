/*
 * Computes whole-case pick tasks for a stock quantity, and applies only when neither piece-case
 * nor whole-case distribution is set, as IsValid checks. Both Calculator overloads first look for
 * one non-EA waiting-list entry whose SUPLURE_QTY equals the total, then one that exceeds it, and
 * put the cases on that single entry. Failing that, the total is split over several entries in
 * three passes of the base WholeAssignPickTask, which records each entry's share in a shared
 * dictionary. One combined task is added only when nothing is left over, and the method returns
 * whether tasks were added.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Architecture.WebUtil;
using Quantum.Architecture.Framework.ORMapping.EntityManager;
using Quantum.Architecture.Framework.ORMapping.EntityManager.Pagination;
using Quantum.Architecture.Framework.ORMapping.DataQuery;
using Quantum.Framework;
using Quantum.Applications;
using SCM.WMS7.DTO.Mapper;
using BLToolkit.DataAccess;
using WMS = SCM.WMS7.ORMapping.EntityManagers;
using Quantum;
using DAL = SCM.WMS7.ORMapping.EntityManagers;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp;
using NetCore.BLToolkit.Compatibility;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using WebTool.Cyverel.Lib;
using SCM.WMS7.DTO;
using Quantum.Framework.BLToolkit;
using SCM.BMS7.DTO.Mapper;
using SCM.WMS7.Service.Common.LotNoRule;
using SCM.WMS7.Service.Common.WavePickTask.EntityClass;
using SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Common.WavePickTask.WaitList;


namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorPickTaskInfoMode {
    /// <summary>
    /// 实现CalculatorPickTaskInfoWholeLpnBaseMode的抽象方法
    /// </summary>
    public class CalculatorPickTaskInfoWholeLpnDefaultMode : CalculatorPickTaskInfoWholeLpnBaseMode {
        public CalculatorPickTaskInfoWholeLpnDefaultMode(IWmsWorkContext unity)
            : base(unity) {

        }

        /// <summary>
        /// <para>
        /// 启用混拣优化：
        /// 1、混合库位拣货的存货。比如{按整托分配出库的存货,从A库位拣50&B库位拣50})
        /// 2、混合库位出库的存货,优化批量拆零分配
        /// </para>
        /// <para>优化规则：
        /// 1.先找拆零0的波次进行批量拣货，找到满足所有拣货要求数量的拣货波次组
        /// 2.再找整托多出的进行批量拣货，找到满足所有拣货要求数量的拣货波次组
        /// 3.把所有拣货波次组里批量拣货余数为0,优先进行批量拣货
        /// 剩下的数量按把所有拣货波次组里批量拣货余数从小到大,进行批量拣货优化
        /// </para>
        /// 
        /// </summary>
        protected override bool Calculator(vinventory inv, decimal totalQty, decimal caseQty) {

            // Exact match first: the first non-EA entry whose SUPLURE_QTY equals totalQty takes
            // the whole quantity.
            WavePickTaskWaitingList wait = waitList.FirstOrDefault(n => n.IsEA == false && n.SUPLURE_QTY == totalQty);
            if (wait != null) {
                // Every case added in this branch reuses this one taskId.
                string taskId = GenerateTaskId();
                // Example: totalQty 100, caseQty 50 gives 2 case tasks; a fractional quotient such
                // as 2.4 is floored to 2 so only full cases are picked.
                decimal wholecase = Math.Floor(totalQty / caseQty);
                for (int i = 0; i < wholecase; i++) {
                    AddWholeCasePickTaskToWaitList(wait, inv, caseQty, taskId);
                }
                return true;
            }


            // Next, the first non-EA entry that needs more than totalQty takes all the full cases
            // the stock holds, covering only part of that entry.
            wait = waitList.FirstOrDefault(n => n.IsEA == false && n.SUPLURE_QTY > totalQty);
            if (wait != null) {
                string taskId = GenerateTaskId();
                decimal wholecase = Math.Floor(totalQty / caseQty);
                for (int i = 0; i < wholecase; i++) {
                    AddWholeCasePickTaskToWaitList(wait, inv, caseQty, taskId);
                }
                return true;
            }



            // otherQty is the quantity still unassigned; each WholeAssignPickTask call takes it
            // and returns the new remainder, while dic collects every entry's share across all
            // three passes.
            decimal otherQty = totalQty;

            Dictionary<WavePickTaskWaitingList, decimal> dic = new Dictionary<WavePickTaskWaitingList, decimal>();

            // Pass 1 uses entries whose requirement is an exact multiple of caseQty, largest
            // first, so they are served with whole cases only. Example: caseQty 50 and entries
            // 150, 120, 100 give the order 150, 100, and 120 is skipped.
            List<WavePickTaskWaitingList> waits = waitList
                .Where(n => n.IsEA == false && n.SUPLURE_QTY % caseQty == 0)
                .OrderByDescending(n => n.SUPLURE_QTY)
                .ToList();
            otherQty = WholeAssignPickTask(caseQty, otherQty, dic, waits);

            if (otherQty > 0) {
                // Pass 2 skips entries already in dic and orders by the loose remainder
                // SUPLURE_QTY % caseQty, smallest first, then by larger requirement. Example:
                // caseQty 50, entries 130 (remainder 30) and 210 (remainder 10) give 210 first.
                waits = waitList
                    .Where(n => n.IsEA == false && !dic.ContainsKey(n) && n.SUPLURE_QTY > totalQty)
                    .OrderBy(n => n.SUPLURE_QTY % caseQty)
                    .ThenByDescending(n => n.SUPLURE_QTY)
                    .ToList();
                otherQty = WholeAssignPickTask(caseQty, otherQty, dic, waits);
            }

            if (otherQty > 0) {
                // Pass 3 drops the size condition and takes every remaining non-EA entry in the
                // same remainder order.
                waits = waitList
               .Where(n => n.IsEA == false && !dic.ContainsKey(n))
               .OrderBy(n => n.SUPLURE_QTY % caseQty)
               .ThenByDescending(n => n.SUPLURE_QTY)
               .ToList();
                otherQty = WholeAssignPickTask(caseQty, otherQty, dic, waits);
            }






            // A task is added here only when the passes used up all of totalQty; otherwise false
            // is returned.
            if (otherQty == 0) {
                string taskId = GenerateTaskId();
                AddMultiWholeCasePickTaskToWaitList(dic, new List<vinventory> { inv }, caseQty, taskId);
                return true;
            }
            return false;

        }

        #region 启用条码搬运
        /// <summary>
        /// <para>启用只会扫描整托条码
        /// 1.先找拆零0的波次进行批量拣货，找到满足所有拣货要求数量的拣货波次组
        /// 2.再找整托多出的进行批量拣货，找到满足所有拣货要求数量的拣货波次组</para>
        /// <para>当启用复合空托搬运时，需要检查同一整托是否有库存数
        /// 1.同一存储位置,利用上面的规则1、规则2 
        /// 2.非同一存储位置,需要分组利用上面的规则1、规则2
        /// </para>
        /// </summary>
        protected override bool Calculator(List<vinventory> invs, decimal totalQty, decimal caseQty,bool multiLotWholeCase) {

            // Same two single-entry checks as the other overload, but the case count is totalQty /
            // caseQty without flooring, and the cases are taken from several inventory rows.
            WavePickTaskWaitingList wait = waitList.FirstOrDefault(n => n.IsEA == false && n.SUPLURE_QTY == totalQty);
            if (wait != null) {
                string taskId = GenerateTaskId();
                decimal wholecaseCount = totalQty / caseQty;
                AddMultiLotWholeCasePickTaskToWaitList(invs, caseQty, wait, taskId, wholecaseCount, multiLotWholeCase);
                return true;
            }


            wait = waitList.FirstOrDefault(n => n.IsEA == false && n.SUPLURE_QTY > totalQty);
            if (wait != null) {
                string taskId = GenerateTaskId();
                decimal wholecaseCount = totalQty / caseQty;
                AddMultiLotWholeCasePickTaskToWaitList(invs, caseQty, wait, taskId, wholecaseCount, multiLotWholeCase);
                return true;
            }

            // In multi-lot mode only the single-entry branches apply, so no split over several
            // entries is tried and false is returned.
            if (multiLotWholeCase) return false;


            decimal otherQty = totalQty;

            Dictionary<WavePickTaskWaitingList, decimal> dic = new Dictionary<WavePickTaskWaitingList, decimal>();

            // These passes match the single-inventory overload; only the inventory list handed to
            // AddMultiWholeCasePickTaskToWaitList differs.
            List<WavePickTaskWaitingList> waits = waitList
                .Where(n => n.IsEA == false && n.SUPLURE_QTY % caseQty == 0)
                .OrderByDescending(n => n.SUPLURE_QTY)
                .ToList();
            otherQty = WholeAssignPickTask(caseQty, otherQty, dic, waits);

            if (otherQty > 0) {
                waits = waitList
                    .Where(n => n.IsEA == false && !dic.ContainsKey(n) && n.SUPLURE_QTY > totalQty)
                    .OrderBy(n => n.SUPLURE_QTY % caseQty)
                    .ThenByDescending(n => n.SUPLURE_QTY)
                    .ToList();
                otherQty = WholeAssignPickTask(caseQty, otherQty, dic, waits);
            }

            if (otherQty > 0) {
                waits = waitList
                   .Where(n => n.IsEA == false && !dic.ContainsKey(n))
                   .OrderBy(n => n.SUPLURE_QTY % caseQty)
                   .ThenByDescending(n => n.SUPLURE_QTY)
                   .ToList();
                otherQty = WholeAssignPickTask(caseQty, otherQty, dic, waits);
            }


            if (otherQty == 0) {
                string taskId = GenerateTaskId();
                AddMultiWholeCasePickTaskToWaitList(dic, invs, caseQty, taskId);
                return true;
            }
            return false;
        }

        /// <param name="caseQty">整托数量</param>
        private void AddMultiLotWholeCasePickTaskToWaitList(List<vinventory> invs, decimal caseQty, WavePickTaskWaitingList wait, string taskId, decimal wholecaseCount, bool multiLotWholeCase) {
            //queue的数据源是invs,而dic.key的数据源是queue
            Queue<vinventory> queue = new Queue<vinventory>();

            // count is the number of cases added and index the position in invs. The limit is
            // checked only between rows, so a row adds all its full cases, and the loop also stops
            // when invs runs out.
            int count = 0;
            int index = 0;
            while (count < wholecaseCount) {
                vinventory inv = invs[index];
                // Example: AVAILABLE_QTY 130 and caseQty 50 give 2 full cases; a null quantity
                // counts as 0.
                int wholecase = Convert.ToInt32(Math.Floor((inv.AVAILABLE_QTY ?? 0) / caseQty));
                
                // A row with a loose remainder is queued only in multi-lot mode, so the remainders
                // can be pooled into extra cases below.
                if (multiLotWholeCase && (inv.AVAILABLE_QTY ?? 0) % caseQty > 0) {
                    queue.Enqueue(inv);
                }
                for (int i = 0; i < wholecase; i++) {
                    AddWholeCasePickTaskToWaitList(wait, inv, caseQty, taskId);
                    count++;
                }
                index++;

                if(index>=invs.Count)break;
            }

            //计算余数
            if (queue.Count > 0) {
                // leftQty is the loose quantity gathered toward the next case, and dic holds how
                // much each row gives to that case.
                decimal leftQty = 0;
                Dictionary<vinventory,decimal> dic = new Dictionary<vinventory, decimal>();
                while (queue.Count > 0) {
                    vinventory inv = queue.Dequeue();
                    decimal looseQty = (inv.AVAILABLE_QTY ?? 0) % caseQty;
                    // When this row's loose part completes a case, it gives caseQty - leftQty, the
                    // case is added from dic, and any surplus starts the next case. Example:
                    // caseQty 50 with loose parts 30 then 40: 30 is held, then 20 of the 40
                    // completes a case and 20 carries over.
                    if (looseQty + leftQty>= caseQty) {
                        decimal count1 = caseQty - leftQty;
                        dic.Add(inv, count1);
                        //取整托
                        AddWholeCasePickTaskToWaitList(wait, dic, caseQty, taskId);
                        dic.Clear();

                        leftQty = looseQty - count1;
                        if (leftQty > 0) {
                            dic.Add(inv, leftQty);
                        }
                    } else {
                        // Otherwise the whole loose part waits in dic; a partial case still in dic
                        // when the queue empties adds no task.
                        dic.Add(inv, looseQty);
                        leftQty += looseQty;
                    }
                }
            }
        }


        #endregion
        protected override bool IsValid() {
           
            return IsDistributionByPieceCase == false && IsDistributionByWholeCase == false;
        }
    }
}
