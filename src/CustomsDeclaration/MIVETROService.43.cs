/*
 * Records a pick against a wave's open stockup detail rows, or checks beforehand whether a
 * proposed pick quantity exceeds what the matching shipping order lines still have open.
 * StockupPick validates the submission and takes a named lock. It loads the open stockup rows that
 * match the submission, passes them to DoPick inside a database transaction, optionally records
 * user performance and commits. After the commit it refreshes the wave status on a background
 * task. CheckOverPick runs the same validation and row lookup but writes nothing, and reports any
 * quantity above the open order quantity.
 */
using SCM.WMS7.DTO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Query.MIVETRO;

using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Tools;
using SCM.RoleManage.DTO;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.CommonModels;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {

        public void StockupPick(WaveStockupPickSubmitDTO pick)
        {
            CheckStockupPick(pick);

            // The lock key is built from "Pick", the wave, the SKU, and the location concatenated
            // with the LPN id, using the RetyThreeTimes condition.
            FunctionStatusProxyService.QuantumLockManagerProxy lockHandle = FunctionStatusProxyService.QuantumLockManagerProxy
                                .GetQuantumLockManager("Pick",
                                                       pick.WAVE_ID,
                                                       null,
                                                       FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes,
                                                       pick.SKU_ID, null,
                                                       pick.LOC + pick.LPN_ID);

            using (lockHandle)
            {
                // The warehouse id is set on the handle before Lock is called, and the using block
                // releases the handle when the method exits.
                lockHandle.SetWhId(CommonMethod.GetWhGid(this._unity));
                lockHandle.Lock();

                SearchParameters md = new SearchParameters();
                // The case id is held aside and cleared before the filter is built from the
                // submission, then assigned to every loaded row.
                var caseId = pick.CASE_ID;
                pick.CASE_ID = null;
                CommonMethod.GetSqlWhereByModel<ShippingPickBindingContainerDTO, shipping_stockup_detail>(md, pick, "", false, true, true, true, null, false);
                // Only rows with stockup quantity still unpicked are loaded. They are ordered by
                // shipping order and then by line, so DoPick receives them in a stable sequence.
                var details = _repo.GetQueryableByQuery<shipping_stockup_detail>(q => q.STOCKUP_QTY - q.PICKED_QTY > 0, false)
                                   .Where(md.QueryModel, "")
                                   .AsNoTracking()
                                   .OrderBy(n => n.SHIPPING_ORDER_ID)
                                   .ThenBy(o => o.LINE_ID)
                              .ToList();

                // An empty match ends the call before any transaction is opened.
                if (!details.Any())
                    throw new BusinessException("备货信息不存在");

                details.ForEach(f => {
                    f.CASE_ID = caseId;
                });

                decimal excessQty = CommonMethod.GetDecReduce(pick.PICKED_QTY, details.Sum(s => s.STOCKUP_QTY - s.PICKED_QTY));
                using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // When excessQty is negative, the submitted pick quantity is passed.
                        // Otherwise the total remaining quantity of the loaded rows is passed,
                        // with excessQty alongside.
                        this.DoPick(details, pick, excessQty < 0 ? pick.PICKED_QTY.GetValueOrDefault() : details.Sum(s => s.STOCKUP_QTY - s.PICKED_QTY).GetValueOrDefault(), excessQty, false);

                        // Performance is recorded only when user ids are supplied. It is written
                        // in the same transaction, so it rolls back with the pick.
                        if (pick.USER_IDS != null && pick.USER_IDS.Any())
                        {
                            List<DTOQueryUserInfo> users = this.BuildUserPerformance(pick.USER_IDS);

                            string WAVE_ID = pick.WAVE_ID;
                            string ORDER_ID = "";
                            // The owner is taken from the first loaded row.
                            string OWNER_ID = details.First().OWNER_ID;
                            string SKU_ID = pick.SKU_ID;
                            string ORDER_TYPE = "20";
                            string EVENT_CODE = "PK";
                            string CLIENT_TYPE = "RF";
                            InsertUserPerformance(users, WAVE_ID, ORDER_ID, OWNER_ID, SKU_ID, ORDER_TYPE, EVENT_CODE, CLIENT_TYPE, pick.PICKED_QTY.GetValueOrDefault(), this._unity);                            
                        }

                        // The wave status refresh below runs only after this commit. It uses its
                        // own child container, so it sits outside this transaction, and its
                        // failures are only logged.
                        transaction.Commit();

                        // The task context is created on the calling thread and applied inside the
                        // background task.
                        var task = new TaskContext();
                        new ScopedTask(() =>
                        {
                            task.SetTaskContext();

                            using (var childContext = UnityTool.GetCreateChildContainer(this._whModel))
                            {
                                var childUnity = childContext.WorkContext as IWmsWorkContext;
                                try
                                {
                                    UpdateWaveStatus(null, pick.WAVE_ID, null, childUnity, true);
                                }
                                catch (System.Exception ex)
                                {
                                    LogEx.LogDebug(ex.Message);
                                }
                            }
                        }).Start();

                    }
                    catch (System.Exception ex)
                    {
                        // The exception is logged first, and a rollback is attempted. A failed
                        // rollback is only logged, and the bare throw rethrows the original
                        // exception with its stack.
                        LogEx.LogInfo(string.Concat("StockupPick:", JsonConvert.JsonSerializer(ex, false)));
                        try
                        {
                            transaction.Rollback();
                        }
                        catch (System.Exception ex2)
                        {
                            LogEx.LogDebug(ex2.Message);
                        }
                        throw;
                    }
                    finally
                    {
                        if (transaction != null)
                            transaction.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// This method uses the same validation and row filter as StockupPick but takes no lock and
        /// opens no transaction.
        /// </summary>
        public SyncResult CheckOverPick(WaveStockupPickSubmitDTO pick)
        {
            CheckStockupPick(pick);

            SearchParameters md = new SearchParameters();
            // The case id is cleared on the caller's object and is not restored.
            pick.CASE_ID = null;
            CommonMethod.GetSqlWhereByModel<ShippingPickBindingContainerDTO, shipping_stockup_detail>(md, pick, "", false, true, false, true, null, false);
            var details = _repo.GetQueryableByQuery<shipping_stockup_detail>(q => q.STOCKUP_QTY - q.PICKED_QTY > 0, false)
                               .Where(md.QueryModel, "")
                               .AsNoTracking()
                               .OrderBy(n => n.SHIPPING_ORDER_ID)
                               .ThenBy(o => o.LINE_ID)
                          .ToList();

            if (!details.Any())
                throw new BusinessException("备货信息不存在");

            var orderIds = details.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            var lineIds = details.Select(s => s.ORDER_LINE_ID).Distinct().ToList();

            // The query matches order ids and line ids separately, so it can return pairs that are
            // not in the details. The grouping below selects only the exact order and line pairs.
            var orders = _repo.GetByQuery<v_shipping_detail_list>(q => orderIds.Contains(q.SHIPPING_ORDER_ID)
                                                                        && lineIds.Contains(q.LINE_ID), true, false);

            var groups = from g in details group g by new { g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID };
            var ordDetails = new List<v_shipping_detail_list>();
            foreach (var item in groups)
            {
                // First throws if no order line view exists for a grouped pair.
                ordDetails.Add(orders.First(f => f.SHIPPING_ORDER_ID == item.Key.SHIPPING_ORDER_ID && f.LINE_ID == item.Key.ORDER_LINE_ID));
            }

            // Open quantity per line is ORDER_QTY minus ALLOCATED_QTY, PICKED_QTY and SHIPPED_QTY.
            // For example, 10, 2, 3 and 1 give 4 open, so a pick of 6 returns N with ExcessQty 2.
            // A null pick quantity compares false and returns Y.
            if (pick.PICKED_QTY > ordDetails.Sum(s => (s.ORDER_QTY - s.ALLOCATED_QTY) - s.PICKED_QTY - s.SHIPPED_QTY))
                return new SyncResult() { IS_OK = "N", ExcessQty = (pick.PICKED_QTY - ordDetails.Sum(s => (s.ORDER_QTY - s.ALLOCATED_QTY) - s.PICKED_QTY - s.SHIPPED_QTY)).GetValueOrDefault() };

            return new SyncResult() { IS_OK = "Y", ExcessQty = 0 };
        }
    }
}
