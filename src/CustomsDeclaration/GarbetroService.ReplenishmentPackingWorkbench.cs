using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.UserAuthority;
using SCM.WMS7.Service.Common.UserLisence;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        /// <summary>
        /// Finds the open LPN pick task on a pallet label, limited to the user's owners and
        /// licensed areas. It returns null when nothing matches, and also whenever
        /// UserLisenseOption is null, because only the licence branch fills resultList.
        /// </summary>
        public LpnUnderawayTaskDTO SearchLpnWaveTask(string lpn)
        {
            // Only provided tasks flagged "Y" in UDF9 that are not linked to a replenishment task
            // are candidates.
            var waveTasks = _repo.GetQueryableByQuery<v_wave_pick_task_detail_by_user>(n =>
                n.LPN_ID == lpn && n.TASK_STATUS == WaveTaskStatus.Provide && n.WAVE_PICK_TASK_UDF9 == "Y" &&
                string.IsNullOrEmpty(n.REPLENISHMENT_TASK_ID));

            List<IQueryable<v_wave_pick_task_detail_by_user>> resultList = new List<IQueryable<v_wave_pick_task_detail_by_user>>();
            if (IsUseUserAuth)
            {
                var authorityManager = _unity.Resolve<UserAuthorityManager>();
                // The owner filter is appended before the licence step, so every query built from
                // waveTasks below already carries it.
                authorityManager.AddOwnerAuthority();
                waveTasks = authorityManager.Append(waveTasks);
            }

            if (UserLisenseOption != null)
            {
                var lisenseManager = _unity.Resolve<UserLisenseManager>();
                lisenseManager.NoLocConvert().Init(UserLisenseOption.Type);
                lisenseManager.SetOptions(UserLisenseOption);
                lisenseManager.CheckUserLisence();
                lisenseManager.SetCheckUserAreaAuth();
                // AppendByQuery can yield several filtered queries. Each one runs separately and
                // the first that yields a matching task wins.
                resultList.AddRange(lisenseManager.AppendByQuery(waveTasks));
            }

            foreach (var query in resultList)
            {
                // This materialises the query, so each pass of the loop costs one database round
                // trip.
                var v_wave_pick_tasks = query.ToList();
                if (v_wave_pick_tasks.Count > 0)
                {
                    // A plain LPN pick takes priority over a pack convergence task in the same
                    // result set. TASK_QTY sums PICKED_QTY over every row of this query, not only
                    // the chosen task; for picked values 3, null and 5 it gives 8.
                    var task = v_wave_pick_tasks.FirstOrDefault(p => p.PICK_TASK_TYPE == WavePickTaskMode.LpnPick.Ordinal().ToString());
                    if (task != null)
                    {
                        return new LpnUnderawayTaskDTO
                        {
                            TASK_ID = task.TASK_ID,
                            OWNER_ID = task.OWNER_ID,
                            SKU_ID = task.SKU_ID,
                            SKU_NAME = task.SKU_NAME,
                            PACK_ID = task.PACK_ID,
                            PACK_QTY = task.PACK_QTY.GetValueOrDefault(),
                            TASK_QTY = v_wave_pick_tasks.Sum(n => n.PICKED_QTY).GetValueOrDefault(),
                            PICK_TASK_TYPE = task.PICK_TASK_TYPE
                        };
                    }

                    task = v_wave_pick_tasks.FirstOrDefault(p => p.PICK_TASK_TYPE == WavePickTaskMode.LpnPackConvergence.Ordinal().ToString());
                    if (task != null)
                    {
                        return new LpnUnderawayTaskDTO
                        {
                            TASK_ID = task.TASK_ID,
                            OWNER_ID = task.OWNER_ID,
                            SKU_ID = task.SKU_ID,
                            SKU_NAME = task.SKU_NAME,
                            PACK_ID = task.PACK_ID,
                            PACK_QTY = task.PACK_QTY.GetValueOrDefault(),
                            TASK_QTY = v_wave_pick_tasks.Sum(n => n.PICKED_QTY).GetValueOrDefault(),
                            PICK_TASK_TYPE = task.PICK_TASK_TYPE
                        };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves the case-unit, not-yet-printed replenishment that takes stock from this LPN. A
        /// split task reports its original replenishment instead of itself.
        /// </summary>
        public LpnUnderawayTaskDTO SearchLpnReplenishmentTask(string lpn)
        {
            // The status is matched by enum name, not by ordinal as the wave task types are.
            string status = ReplenishmentStatus.Get.ToString();

            var replenishments = _repo.GetQueryableByQuery<v_replenishment_by_user>(n =>
                n.FROM_LPN_ID == lpn && n.REPLENISHMENT_STATUS_SC == status && (n.UOM_ID == n.CASE_UOM_ID) &&
                (string.IsNullOrEmpty(n.IS_PRINT) || n.IS_PRINT == "N"));

            List<IQueryable<v_replenishment_by_user>> resultList = new List<IQueryable<v_replenishment_by_user>>();
            if (IsUseUserAuth)
            {
                var authorityManager = _unity.Resolve<UserAuthorityManager>();
                authorityManager.AddOwnerAuthority();
                replenishments = authorityManager.Append(replenishments);
            }

            List<v_replenishment_by_user> v_replenishments = new List<v_replenishment_by_user>();
            if (UserLisenseOption!=null)
            {
                var lisenseManager = _unity.Resolve<UserLisenseManager>();
                lisenseManager.NoLocConvert().Init(UserLisenseOption.Type);
                lisenseManager.SetOptions(UserLisenseOption);
                lisenseManager.CheckUserLisence();
                lisenseManager.SetCheckUserAreaAuth();
                resultList.AddRange(lisenseManager.AppendByQuery(replenishments));
            }

            // A split found in any licence query is returned before the ambiguity check below, so
            // more than one query is tolerated in that case.
            foreach(var query in resultList)
            {
                // v_replenishments is overwritten on each pass and reloaded from the first query
                // after the loop.
                v_replenishments = query.ToList();
                if (v_replenishments.Count > 0)
                {
                    var orgReplenishmentId = v_replenishments.First().ORIGINAL_REPLENISHMENT_ID;
                    if (!string.IsNullOrEmpty(orgReplenishmentId))
                    {
                        var orgReplenishment = _repo.Get<replenishment>(n => n.REPLENISHMENT_ID == orgReplenishmentId);
                        // A dangling ORIGINAL_REPLENISHMENT_ID ends the search with null rather
                        // than falling back to the split task itself.
                        if (orgReplenishment == null)
                        {
                            return null;
                        }

                        return new LpnUnderawayTaskDTO
                        {
                            REPLENISHMENT_ID = orgReplenishment.REPLENISHMENT_ID,
                            OWNER_ID = orgReplenishment.OWNER_ID,
                            SKU_ID = orgReplenishment.SKU_ID,
                            SKU_NAME = orgReplenishment.SKU_NAME,
                            PACK_ID = orgReplenishment.PACK_ID,
                            PACK_QTY = orgReplenishment.PACK_QTY.GetValueOrDefault(),
                            TASK_QTY = orgReplenishment.REP_TASK_QTY.GetValueOrDefault(),
                            EA_UOM_ID = orgReplenishment.EA_UOM_ID,
                            UOM_ID = orgReplenishment.UOM_ID
                        };
                    }
                }
            }

            // Outside the split case, more than one licence query makes the LPN ambiguous, and
            // that is rejected.
            if (resultList.Count > 1)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000051"), lpn));
            }

            if (resultList.Count == 0)
            {
                return null;
            }

            v_replenishments = resultList.First().ToList();
            if (v_replenishments.Count > 0)
            {
                var replenishmentId = v_replenishments.First().REPLENISHMENT_ID;
                if (!string.IsNullOrEmpty(replenishmentId))
                {
                    var replenishment = _repo.Get<replenishment>(n => n.REPLENISHMENT_ID == replenishmentId);
                    if (replenishment == null)
                    {
                        return null;
                    }

                    return new LpnUnderawayTaskDTO
                    {
                        REPLENISHMENT_ID = replenishment.REPLENISHMENT_ID,
                        OWNER_ID = replenishment.OWNER_ID,
                        SKU_ID = replenishment.SKU_ID,
                        SKU_NAME = replenishment.SKU_NAME,
                        PACK_ID = replenishment.PACK_ID,
                        PACK_QTY = replenishment.PACK_QTY.GetValueOrDefault(),
                        TASK_QTY = replenishment.REP_TASK_QTY.GetValueOrDefault(),
                        EA_UOM_ID = replenishment.EA_UOM_ID,
                        UOM_ID = replenishment.UOM_ID
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Looks up a replenishment by ID in Get status, subject to the same owner and licence
        /// filters.
        /// </summary>
        public LpnPutawayReplenishmentDTO SearchLpnReplenishmentCaseTask(string replenishmentId)
        {
            string status = ReplenishmentStatus.Get.ToString();

            var replenishments = _repo.GetQueryableByQuery<v_replenishment_by_user>(n =>
                n.REPLENISHMENT_ID == replenishmentId && n.REPLENISHMENT_STATUS_SC == status);

            List<IQueryable<v_replenishment_by_user>> resultList = new List<IQueryable<v_replenishment_by_user>>();
            if (IsUseUserAuth)
            {
                var authorityManager = _unity.Resolve<UserAuthorityManager>();
                authorityManager.AddOwnerAuthority();
                replenishments = authorityManager.Append(replenishments);
            }

            if (UserLisenseOption != null)
            {
                var lisenseManager = _unity.Resolve<UserLisenseManager>();
                lisenseManager.NoLocConvert().Init(UserLisenseOption.Type);
                lisenseManager.CheckUserLisence();
                lisenseManager.SetCheckUserAreaAuth();
                resultList.AddRange(lisenseManager.AppendByQuery(replenishments));
            }

            foreach (var query in resultList)
            {
                var first = query.FirstOrDefault();
                if (first != null)
                {
                    // For a split task, all sibling splits still in Get status are merged. For
                    // siblings R1 (qty 4) and R2 (qty 6), the result is REPLENISHMENT_ID "R1,R2"
                    // with REP_TASK_QTY 10. The Select and the Sum each run their own query.
                    if (!string.IsNullOrEmpty(first.ORIGINAL_REPLENISHMENT_ID))
                    {
                        var orgId = first.ORIGINAL_REPLENISHMENT_ID;
                        var result = _repo.GetQueryableByQuery<replenishment>(q =>
                            q.ORIGINAL_REPLENISHMENT_ID == orgId && q.REPLENISHMENT_STATUS_SC == status);
                        // The other fields come from the first row, so the siblings are assumed to
                        // share owner, SKU, pack and target location.
                        return new LpnPutawayReplenishmentDTO
                        {
                            REPLENISHMENT_ID = string.Join(",", result.Select(s => s.REPLENISHMENT_ID).ToArray()),
                            OWNER_ID = first.OWNER_ID,
                            SKU_ID = first.SKU_ID,
                            SKU_NAME = first.SKU_NAME,
                            PACK_ID = first.PACK_ID,
                            PACK_QTY = first.PACK_QTY.GetValueOrDefault(),
                            REP_TASK_QTY = result.Sum(s => s.REP_TASK_QTY).GetValueOrDefault(),
                            EA_UOM_ID = first.EA_UOM_ID,
                            UOM_ID = first.UOM_ID,
                            TO_LOC = first.TO_LOC
                        };
                    }

                    return new LpnPutawayReplenishmentDTO
                    {
                        REPLENISHMENT_ID = first.REPLENISHMENT_ID,
                        OWNER_ID = first.OWNER_ID,
                        SKU_ID = first.SKU_ID,
                        SKU_NAME = first.SKU_NAME,
                        PACK_ID = first.PACK_ID,
                        PACK_QTY = first.PACK_QTY.GetValueOrDefault(),
                        REP_TASK_QTY = first.REP_TASK_QTY.GetValueOrDefault(),
                        EA_UOM_ID = first.EA_UOM_ID,
                        UOM_ID = first.UOM_ID,
                        TO_LOC = first.TO_LOC
                    };
                }
            }

            return null;
        }

        public LpnPutawayReplenishmentDTO SearchLpnReplenishmentLpnTask(string lpn)
        {
            string status = ReplenishmentStatus.Get.ToString();

            // Only whole-LPN or case-unit replenishments that were not split from another one
            // qualify.
            var replenishments = _repo.GetQueryableByQuery<v_replenishment_by_user>(n =>
                n.FROM_LPN_ID == lpn && n.REPLENISHMENT_STATUS_SC == status && (n.UOM_ID == n.LPN_UOM_ID || n.UOM_ID == n.CASE_UOM_ID) &&
                string.IsNullOrEmpty(n.ORIGINAL_REPLENISHMENT_ID));

            List<IQueryable<v_replenishment_by_user>> resultList = new List<IQueryable<v_replenishment_by_user>>();
            if (IsUseUserAuth)
            {
                var authorityManager = _unity.Resolve<UserAuthorityManager>();
                authorityManager.AddOwnerAuthority();
                replenishments = authorityManager.Append(replenishments);
            }

            if (UserLisenseOption != null)
            {
                var lisenseManager = _unity.Resolve<UserLisenseManager>();
                lisenseManager.NoLocConvert().Init(UserLisenseOption.Type);
                lisenseManager.CheckUserLisence();
                lisenseManager.SetCheckUserAreaAuth();
                resultList.AddRange(lisenseManager.AppendByQuery(replenishments));
            }

            foreach (var query in resultList)
            {
                var first = query.FirstOrDefault();
                if (first != null)
                {
                    return new LpnPutawayReplenishmentDTO
                    {
                        REPLENISHMENT_ID = first.REPLENISHMENT_ID,
                        OWNER_ID = first.OWNER_ID,
                        SKU_ID = first.SKU_ID,
                        SKU_NAME = first.SKU_NAME,
                        PACK_ID = first.PACK_ID,
                        PACK_QTY = first.PACK_QTY.GetValueOrDefault(),
                        REP_TASK_QTY = first.REP_TASK_QTY.GetValueOrDefault(),
                        EA_UOM_ID = first.EA_UOM_ID,
                        UOM_ID = first.UOM_ID,
                        TO_LOC = first.TO_LOC
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// 检查集货箱是否属于指定的集货任务
        /// </summary>
        public void CheckShippingContainerReview(string shippingContainerId, string locConvergeTaskId)
        {
            var shippingContainerService = _unity.Resolve<ShippingContainerService>();
            shippingContainerService.SetData(shippingContainerId);
            shippingContainerService.CheckExist();

            // Plain string equality is used, so a box with no converge task matches only a null
            // locConvergeTaskId.
            if (shippingContainerService.Order.LOC_CONVERGE_TASK_ID != locConvergeTaskId)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000052"), C.R("SHIPPING_CONTAINER_ID"), shippingContainerId, C.R("LOC_CONVERGE_TASK_ID"), shippingContainerService.Order.LOC_CONVERGE_TASK_ID, locConvergeTaskId));
            }
        }

#if CANNOT_COMPILE // never called; CreateShippingContainerGroupCustomer is written nowhere in the tree
        /// <summary>
        /// 新建Sku拣货任务
        /// </summary>
        public void NewSkuPick()
        {
            // These checks run before locking so that a missing or wrong-type task fails without
            // taking the lock.
            TaskExist();
            CheckTaskType();

            // The lock is keyed by task ID and scoped to the warehouse set next, so concurrent
            // starts of the same pick task are serialised.
            var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PickTask", _canPickTaskData.TASK_ID);
            try
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                lockManager.Lock();
            
                //刷新数据，以数据库状态为准
                _repo.Reload(_canPickTaskData);
                CheckTaskStatus(WaveTaskStatus.Provide);
                CheckTaskByUser();
                CheckTaskPicked();

                // This call runs before the transaction below is opened.
                CreateShippingContainerGroupCustomer(new UDFSettingDTO { UDF1 = _canPickTaskData.TASK_ID }, "30");

                var wimm = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        UpdateTaskStatus();
                        // The unit of work commits first and the database transaction last. A
                        // failure in either one leads to the rollback below.
                        wimm.Commit();
                        tran.Commit();
                    }
                    catch (Exception ex)
                    {
                        // A failing rollback is only logged, so the original exception is the one
                        // rethrown. A bare throw keeps its stack trace.
                        try
                        {
                            tran.Rollback();
                        }
                        catch (Exception rex)
                        {
                            LogEx.LogDebug(rex.Message);
                        }

                        LogEx.LogError(ex);
                        throw;
                    }
                }
            }
            finally
            {
                // The finally block releases the lock on every path, including failed checks
                // before the transaction.
                lockManager?.Dispose();
            }
        }
#endif

        private string CreateLabel()
        {
            return _unity.Resolve<ILabelService>().CreateByType("PHLS");
        }

        /// <summary>
        /// Requests count labels of the same type as CreateLabel in a single call.
        /// </summary>
        private List<string> BatchCreateLabel(int count)
        {
            return _unity.Resolve<ILabelService>().CreateByType("PHLS", count);
        }
    }
}
