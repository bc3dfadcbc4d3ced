/*
 * Processes shipping containers whose picking is complete. It loads the requested containers and
 * keeps only those where every task listed in the comma-separated SCONTAINER_UDF1 is in Picked
 * status. Each qualifying container is then handled under its own no-wait lock and database
 * transaction: it gets a sorting port and a convergence location where these are missing, and it
 * is marked picked when its STATUS is 11. A failure adds an error entry for that container and
 * does not stop the rest. When _isAutoConverge is set, the successful containers are grouped by
 * convergence location, those locations are locked, and Converge runs for each container.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        #region 配货完成推送

        /// <summary>
        /// Returns a single failure entry when no container or no picked task qualifies. Otherwise
        /// it returns one entry per container that reached the lock step, and containers dropped by
        /// the filters get no entry.
        /// </summary>
        public List<SyncResult> CheckContainerMethodDatas(List<string> shippingContainerIds)
        {
            var result = new List<SyncResult>();
            
            var temrecords = _repo.GetByQuery<shipping_container>(q => shippingContainerIds.Contains(q.SHIPPING_CONTAINER_ID));
            // 去除已结束的和未复核的和集货位以及分播位已经处理的
            var records = temrecords.Where(w => (w.STATUS == 11) || string.IsNullOrEmpty(w.LOC_CONVERGE) || string.IsNullOrEmpty(w.SORTING_PORT)).ToList();
            if (records == null || !records.Any())
            {
                return new List<SyncResult> {new SyncResult {IS_OK = "N", ERROR_MSG = "没有可处理的容器数据"}};;
            }

            // A container with a null SCONTAINER_UDF1 contributes an empty string. The later All
            // check then drops that container unless some task ID is empty.
            var taskIds = records.SelectMany(s => (s.SCONTAINER_UDF1 ?? "").Split(',')).Distinct().ToList();
            // 已经配货完成的任务
            var taskDatas = _repo
                .GetByQuery<wave_pick_task>(w => taskIds.Contains(w.TASK_ID) &&
                                                 w.TASK_STATUS == WaveTaskStatus.Picked).ToList();
            // Only tasks already in Picked status are handled; a container with any other task is
            // filtered out below and gets no result entry.
            if (taskDatas == null || !taskDatas.Any())
            {
                return new List<SyncResult> {new SyncResult {IS_OK = "N", ERROR_MSG = "没有可处理的任务数据"}};
            }

            // taskIds is narrowed to picked tasks only. Example: container A lists "T1,T2", B
            // lists "T3", and only T1 and T2 are picked, so A is kept below and B is dropped.
            taskIds = taskDatas.Select(s => s.TASK_ID).ToList();
            // 容器数据
            records = records.Where(w => (w.SCONTAINER_UDF1 ?? "").Split(',').All(taskIds.Contains)).ToList();
            // 容器数据ID
            var containerIds = records.Select(s => s.SHIPPING_CONTAINER_ID).ToList();
            // 容器明细
            var containerDetails = _repo.GetByQuery<shipping_container_detail>(q => containerIds.Contains(q.SHIPPING_CONTAINER_ID));
            foreach (var container in records)
            {
                // Each container gets its own lock keyed by its ID with NoWait, so a container
                // already held fails at Lock instead of blocking the loop. The using block
                // disposes the manager after each container.
                using (var QuantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("MulContainerDataMethod",container.SHIPPING_CONTAINER_ID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
                {
                    QuantumLockManager.SetWhId(_unity.GetWhGid());
                    try
                    {
                        QuantumLockManager.Lock();
                    }
                    catch (Exception e)
                    {
                        // A lock failure records an error entry without DATA_ID and moves to the
                        // next container, leaving this one unchanged.
                        result.Add(new SyncResult {IS_OK = "N",ERROR_MSG = e.Message});
                        continue;
                    }
                    using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            // 只是推送的时候没有分播位，自动分播位
                            if (string.IsNullOrEmpty(container.SORTING_PORT))
                            {
                                // SetTaskData runs before each split so the sorting port is
                                // assigned against this container's task (all of a container's
                                // tasks share one wave); First cannot fail because records
                                // were filtered to tasks in taskDatas.
                                SetTaskData(taskDatas.First(f => container.SCONTAINER_UDF1.Split(',').Contains(f.TASK_ID)));
                                SplitGridPort(container);
                            }
                            // 只是推送的时候没有集货位则 自动集货位
                            if (string.IsNullOrEmpty(container.LOC_CONVERGE))
                            {
                                // The details were loaded once for all kept containers, and this
                                // selects this container's rows from that list.
                                var detials = containerDetails.Where(w => w.SHIPPING_CONTAINER_ID == container.SHIPPING_CONTAINER_ID).ToList();
                                if (!detials.Any())
                                    throw new BusinessException("没有容器明细不能集货位");
                                // SetTaskData is repeated here because this branch can run when
                                // the sorting-port branch above was skipped.
                                SetTaskData(taskDatas.First(f => container.SCONTAINER_UDF1.Split(',').Contains(f.TASK_ID)));
                                SetPickLocConverge(container, detials);
                                // The enum's ordinal is stored as the decimal status value.
                                container.LOC_CONVERGE_STATUS =(decimal)ShippngContainerLocConvergeStatus.Completed.Ordinal();
                            }
                            if (container.STATUS == 11)
                            {
                                _containerService.SetData(container);
                                _containerService.Picked();
                            }
                            // The update and the unit-of-work commit happen inside the open
                            // transaction, so the changes become durable only once
                            // transaction.Commit succeeds.
                            _repo.Update(container);
                            _unitofWork.Commit();
                            transaction.Commit();
                            result.Add(new SyncResult {IS_OK = "Y",DATA_ID = container.SHIPPING_CONTAINER_ID,ERROR_MSG = "处理成功"});
                        }
                        catch (Exception e)
                        {
                            // Errors from Reset or Rollback are only logged, so the original
                            // exception message still goes into the result.
                            try
                            {
                                _unitofWork.Reset();
                                transaction.Rollback();
                            }
                            catch (Exception ex)
                            {
                                LogEx.LogDebug(ex.Message);
                            }
                            result.Add(new SyncResult {IS_OK = "N",ERROR_MSG = e.Message});
                        }
                    }
                }
            }

            if (_isAutoConverge)
            {
                // 执行到这里没有问题的数据才执行集货位的推送
                containerIds = result.Where(w => w.IS_OK == "Y").Select(s => s.DATA_ID).ToList();
                // records still holds the container objects changed in the loop, including any
                // LOC_CONVERGE assigned above, so grouping uses the new locations.
                var complateData = records.Where(w => containerIds.Contains(w.SHIPPING_CONTAINER_ID)).ToList();
                if (complateData.Any())
                {
                    var locConvergeData = complateData.GroupBy(g => g.LOC_CONVERGE);
                    using (var lockManager =
                        FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerLocConvergeCompleted", (string)null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                    {
                        lockManager.SetWhId(_unity.GetWhGid());
                        foreach (var locConvergeTemData in locConvergeData)
                        {
                            // One lock manager is re-targeted with Init for each convergence
                            // location and locked in turn before any Converge call runs. A Lock
                            // failure here is not caught and propagates out of the method,
                            // discarding the collected results.
                            lockManager.Init(locConvergeTemData.Key, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                            lockManager.Lock();
                        }
                        complateData.ForEach(f =>
                        {
                            _containerService.SetData(f);
                            _containerService.Converge();
                        });
                    }
                }
            }
            return result;
        }

        #endregion

    }
}
