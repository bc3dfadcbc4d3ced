/*
 * Assigns whole cases to waiting-list entries by passing the whole waitList, unsorted and
 * unfiltered, to the base WholeAssignPickTask. Each entry's share is then turned into case-sized
 * pick tasks drawn from the given inventory rows. The single-inventory overload wraps its row in a
 * list and delegates. When everything is assigned, tasks are built with strict checking and true
 * is returned. When a remainder is left and IsOnlinePickSku is set, tasks are still built for the
 * assigned part in Inventory mode, but false is returned. ReduceQty keeps each row's remaining
 * quantity and whole-case flag current while tasks are built.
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
using SCM.WMS7.DTO.Mapper;
using SCM.WMS7.Service.Common.WavePickTask.WaitList;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorPickTaskInfoMode {
    /// <summary>
    /// 实现CalculatorPickTaskInfoWholeLpnBaseMode的抽象方法
    /// </summary>
    public class CalculatorPickTaskInfoWholeLpnInOrderMode : CalculatorPickTaskInfoWholeLpnBaseMode {
        public CalculatorPickTaskInfoWholeLpnInOrderMode(IWmsWorkContext unity)
            : base(unity) {

        }
        /// <summary>
        /// <para>按订单顺序依次分配整托,不考虑其他参数的情况下直接取出库波次先需求托数量然后，其次是按sku需求托数量取</para>
        /// </summary>
        protected override bool Calculator(vinventory inv, decimal totalQty, decimal caseQty) {

            // multiLotWholeCase is always false on this path.
            return Calculator(new List<vinventory> { inv }, totalQty, caseQty, false);

        }

        #region 多托盘条码搬运
        protected override bool Calculator(List<vinventory> invs, decimal totalQty, decimal caseQty,bool multiLotWholeCase) {
            Dictionary<WavePickTaskWaitingList, decimal> dic = new Dictionary<WavePickTaskWaitingList, decimal>();
            // Entries are served in waitList order; the result is the quantity left unassigned.
            decimal otherQty = WholeAssignPickTask(caseQty, totalQty, dic, waitList);
            if (otherQty == 0) {
                // IsWholeLpn true makes a case that the rows cannot fill an error.
                AddWholeLpnPickTaskToWaitList(dic, invs, caseQty, true);
                return true;
            } else {
                if (IsOnlinePickSku) {
                    // On a partial assignment, tasks are still added for what dic holds, with
                    // IsWholeLpn false so a short case is accepted, yet false is returned.
                    AddWholeLpnPickTaskToWaitList(dic, invs, caseQty, false, WavePickTaskMode.Inventory);
                }
            }
            return false;
        }

        /// <param name="IsWholeLpn">是否满足够整托需求</param>
        private void AddWholeLpnPickTaskToWaitList(Dictionary<WavePickTaskWaitingList, decimal> waitCaseQtyMap, List<vinventory> invs, decimal packQty, bool IsWholeLpn, WavePickTaskMode? wavePickTaskMode = null) {
            string taskId = GenerateTaskId();
            // Each row gets a working copy of its available quantity in OrgVal and the flag Y when
            // it alone holds a full case; a null quantity gives N.
            List<KeepOrgValFlagDTO<vinventory>> invCaseMap = new List<KeepOrgValFlagDTO<vinventory>>();
            foreach (var item in invs) {
                invCaseMap.Add(new KeepOrgValFlagDTO<vinventory> { Obj = item, OrgVal = item.AVAILABLE_QTY ?? 0, Flag = item.AVAILABLE_QTY >= packQty ? "Y" : "N" });
            }

            // sumWaitCaseQty totals the assigned shares for the final multiple-of-packQty check.
            decimal sumWaitCaseQty = 0;
            foreach (var item in waitCaseQtyMap) {
                sumWaitCaseQty += item.Value;
                decimal waitCaseQty = item.Value;
                WavePickTaskWaitingList wait = item.Key;
                // Each share is used up one packQty at a time; a remainder below packQty raises
                // ArgumentException.
                while (waitCaseQty > 0) {
                    if (waitCaseQty >= packQty) {
                        waitCaseQty -= packQty;
                        //和外面循环的区别是只要取整托就可以停止分配
                        KeepOrgValFlagDTO<vinventory> invCase = invCaseMap.FirstOrDefault(n => n.Flag == "Y");
                        if (invCase == null) {
                            // No single row holds a full case, so packQty is gathered from the
                            // rows in order, each giving what it has until the case is full.
                            // Example: packQty 50 and rows of 30 and 40 give 30 and 20, leaving 20
                            // in the second row.
                            decimal leftCaseQty = packQty;
                            Dictionary<vinventory, decimal> qtyMap = new Dictionary<vinventory, decimal>();
                            // A copy is iterated because ReduceQty removes emptied rows from
                            // invCaseMap.
                            var newInvCaseMap = new List<KeepOrgValFlagDTO<vinventory>>(invCaseMap);
                            for (int i = 0; i < newInvCaseMap.Count; i++) {
                                KeepOrgValFlagDTO<vinventory> invEa = newInvCaseMap[i];
                                while (leftCaseQty > 0 && invEa.OrgVal > 0) {
                                    decimal invEaQty = invEa.OrgVal;
                                    decimal reduceQty = default;
                                    if (invEaQty >= leftCaseQty) {
                                        reduceQty = leftCaseQty;
                                    } else {
                                        reduceQty = invEaQty;
                                    }
                                    ReduceQty(reduceQty, packQty, invCaseMap, invEa);
                                    qtyMap.Add(invEa.Obj, reduceQty);
                                    leftCaseQty -= reduceQty;
                                }
                                if (leftCaseQty == 0) {
                                    break;
                                }
                            }
                            // A short case is an error only in whole-LPN mode; otherwise the
                            // partial qtyMap still becomes a task.
                            if (leftCaseQty != 0 && IsWholeLpn) {
                                throw new ArgumentException("invs", "invCase计算有误,waitCaseQtyMap不够整托分配");
                            }

                            AddWholeCasePickTaskToWaitList(wait, qtyMap, packQty, taskId, wavePickTaskMode);

                        } else {
                            AddWholeCasePickTaskToWaitList(wait, invCase.Obj, packQty, taskId, wavePickTaskMode);
                            // The row loses packQty, and ReduceQty drops or unflags it once it can
                            // no longer supply a case.
                            ReduceQty(packQty, packQty, invCaseMap, invCase);
                        }

                    } else {
                        throw new ArgumentException("invs", "invCase计算有误,waitCaseQtyMap不是整箱数量");
                    }
                }
            }
            if (sumWaitCaseQty % packQty != 0) {
                throw new ArgumentException("waitCaseQtyMap", "WavePickTask_CreateWavePickTaskStrategy_000034".R());
            }
        }
        #region private方法
        /// <summary>
        /// An emptied row is removed so later searches skip it. A row below caseQty is flagged N so
        /// it is no longer picked as a single-row case, though it can still add to a gathered case.
        /// </summary>
        private void ReduceQty(decimal qty, decimal caseQty, List<KeepOrgValFlagDTO<vinventory>> invCaseMap, KeepOrgValFlagDTO<vinventory> invCase) {
            invCase.OrgVal -= qty;
            if (invCase.OrgVal == 0) {
                invCaseMap.Remove(invCase);
            } else if (invCase.OrgVal < caseQty && invCase.Flag != "N") {
                //不够整托数量了，不可再分配
                invCase.Flag = "N";
            }
        }

        #endregion

        #endregion
        /// <summary>
        /// Applies only when neither piece-case nor whole-case distribution is set.
        /// </summary>
        protected override bool IsValid() {

            return IsDistributionByPieceCase == false && IsDistributionByWholeCase == false;
        }
    }
}
