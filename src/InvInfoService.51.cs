using FunctionStatusProxyService;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Services;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inv;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.WebWork;
using SCM.WMS7.Model.EntityFramework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Cloud.Config.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Others;
using SCM.WMS7.Service.Sta;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Validation;
using Quantum.FrameWorkCore.WebUI;
using Quantum;
using SCM.WMS7.Service.StaticParam;
using SCM.WMS7.Service.Client.IService;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService
    {
        #region 单明细取消分配

#if CANNOT_COMPILE // written against another system's data layer (inv_info_client, ProcessSteps, ExchangeMessage, CacheKeys, BIN_ID); callers are customer files outside the build
            /// <summary>
        /// 取消库存分配，返回操作结果
        /// </summary>
        public List<SyncResult> CancelDetailAllocate(string moveid, string lineids, string guids,bool isDeleteTask=true)
        {
            List<SyncResult> listPercl = new List<SyncResult>();
            IWmsWorkContext wmsWorkContext = UnityTool.GetUnityContainer();
            CrudRepository<inv_move_pick_detail> moveDetailReop = wmsWorkContext.Resolve<CrudRepository<inv_move_pick_detail>>();
            InvFunction invFunction = wmsWorkContext.Resolve<InvFunction>();
            UnitOfWork<scmwmsContext> uow = wmsWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
            var listKey = guids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            // The lock is taken with NoWait first, then each line key is locked with three
            // retries, so a second cancel on the same move and line fails instead of queuing
            // behind this one.
            using (var interFuncLock = QuantumLockManagerProxy.GetQuantumLockManager("MoveProcessing", null, null,
                                QuantumLockManagerProxy.LockCondition.NoWait))
            {
                // Expiry grows with the batch: one minute per line GUID, e.g. 5 GUIDs give 300000
                // ms. With an empty GUID list it is zero.
                interFuncLock.SetExpireTime(60000 * listKey.Count);
                interFuncLock.SetWhId(CommonMethod.GetWhGid(wmsWorkContext));
                //把move正在处理的状态存到缓存中
                wmsWorkContext.Resolve<CacheManagerEx>().Set(new string[] { "MoveProcessingDescr", moveid }, C.R("MOVE") + C.R("Cancel") + C.R("分配"), interFuncLock.ExpireSecondTime);

                // One lock per line GUID, keyed by move id plus the GUID as the third keyword, so
                // different lines of one move can be cancelled by separate calls at the same time.
                foreach (var key in listKey)
                {
                    interFuncLock.Init(moveid, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, key);
                    interFuncLock.Lock();
                }

                try
                {
                    //获取操作仓库
                    RoleManage.DTO.WHConfigQueryDTO wh = wmsWorkContext.Resolve<RoleManage.DTO.WHConfigQueryDTO>();

                    // Only lines that still carry a moved quantity are loaded. GUIDs that are
                    // already at zero drop out here and get no per-line result.
                    List<inv_move_pick_detail> list = moveDetailReop.GetByQuery(q => listKey.Contains(q.GUID) && q.MOVE_QTY > 0);
                    List<string> list_sku = list.Select(s => s.SKU_ID).Distinct().ToList();
                    List<object> tasks = new List<object>();

                    foreach (string sku in list_sku)
                    {
                        // Each task holds every line of one SKU, sorted descending by move id
                        // joined with line id as text, so within a SKU the lines are always
                        // handled in a fixed order.
                        var entityList = list.Where(w => w.SKU_ID == sku).OrderByDescending(o => o.MOVE_ID + o.LINE_ID.ToString()).ToList();
                        tasks.Add(entityList);
                    }

                    // Tasks run in parallel, one per SKU. Each task therefore resolves its own
                    // repository, InvFunction and unit of work instead of using the outer
                    // instances.
                    listPercl = MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<inv_move_pick_detail>(tasks, true), (item, index) =>
                    {
                        CrudRepository<inv_move_pick_detail> detailReop = wmsWorkContext.Resolve<CrudRepository<inv_move_pick_detail>>();
                        InvFunction invFun = wmsWorkContext.Resolve<InvFunction>();
                        UnitOfWork<scmwmsContext> unitOfWork = wmsWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
                        List<SyncResult> resultList = new List<SyncResult>();
                        List<SCM.WMS7.Model.Models.inv_move_pick_detail> entityList = (List<SCM.WMS7.Model.Models.inv_move_pick_detail>)item;

                        // The list is re-read through this task's repository, so the updates below
                        // are tracked by this task's unit of work.
                        entityList = detailReop.GetByIDs(n => n.GUID, entityList.Select(n => n.GUID));
                        var processType = OperationStatus.Success;

                        List<string> celIds = new List<string>();
                        string tem_lineIds = lineids;
                        bool isOneDetail = false; //是否是单条明细取消
                        // With no line ids given (batch path), every loaded line of this SKU is
                        // cancelled. With line ids given, the same id list is applied to every SKU
                        // task, and lines of other SKUs are filtered out by the Contains check
                        // below.
                        if (string.IsNullOrEmpty(tem_lineIds))
                            celIds = entityList.Where(w => w.SKU_ID == entityList.First().SKU_ID).Select(s => s.LINE_ID.ToString()).ToList();
                        else
                        {
                            // A single line id, with no comma, switches on single-detail handling:
                            // the status batch is passed isOneDetail, and the client process step
                            // record is cancelled below.
                            isOneDetail = tem_lineIds.IndexOf(',') == -1;
                            celIds = tem_lineIds.Split(',').ToList();
                        }

                        //批量取消分配前先取消分配任务
                        var entityDetails = (from ld in entityList
                                             where celIds.Contains(ld.LINE_ID.ToString())
                                             select ld).ToList();
                        // Tasks are cancelled per distinct bin of the selected lines before the
                        // allocation is reset.
                        var taskParam = entityDetails.Select(s => s.BIN_ID).Distinct().ToArray();
                        var errormsg = string.Empty;
                        if (isDeleteTask)
                        { errormsg = invFun.UpdateTaskStatus(moveid, taskParam); }
                        if (!string.IsNullOrEmpty(errormsg))
                            return entityDetails.Select(line => new SyncResult { WH_ID = line.WH_ID, DATA_ID = line.MOVE_ID, DATA_LINE_ID = line.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = errormsg }).ToList();

                        //异常相关仓库及波次集合
                        List<Exception> lstex = new List<Exception>();

                        // The selected lines are set back to NotAllocated. A non-empty return is
                        // collected into lstex and reported as a failure for the selected lines.
                        var instk_result = invFun.UpdateInvMoveStatusBatch(moveid,
                                                     (from cl in celIds select new SCM.WMS7.DTO.Enum.InvMoveLineStatusBatch { LINE_ID = cl, STATUS = SCM.WMS7.DTO.Enum.InvMoveStatusEnum2.NotAllocated }).ToList(),
                                                     wh, isOneDetail);

                        if (!string.IsNullOrEmpty(instk_result))
                        {
                            lstex.Add(new Exception($"{moveid}{moveid}唯一性检查：{instk_result}"));
                            return entityDetails.Select(line => new SyncResult { WH_ID = line.WH_ID, DATA_ID = line.MOVE_ID, DATA_LINE_ID = line.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = instk_result }).ToList();
                        }

                        if (isOneDetail)
                        {

                            // In single-detail mode the first line of the SKU group is used, not
                            // necessarily the requested line id.
                            var detailLineId = entityList.First().LINE_ID;
                            List<int> step = new List<int>()
                            {
                                (int)ProcessSteps.Inventory_Outbound_Order_Receiving,
                                (int)ProcessSteps.Inventory_Outbound_Shift,
                                (int)ProcessSteps.Inventory_Outbound_Shelf
                            };
                            // Only a client step record that is neither cancelled nor featured is
                            // matched; when none exists the step goes on without error.
                            inv_info_client inv_info_client = unitOfWork.WmsDbContext.inv_info_client.FirstOrDefault(
                                w => w.WH_ID == entityList.First().WH_ID && w.DATA_ID == moveid
                                    && w.DATA_ID_LINE == detailLineId && step.Contains(w.PROCESS_STEPS)
                                    && w.PROCESS_STEPS_STATUS != ((int)ProcessStepsredstatus.Canceled)
                                    && w.PROCESS_STEPS_STATUS != ((int)ProcessStepsredstatus.Featured));

                            if (inv_info_client != null)
                                inv_info_client.PROCESS_STEPS_STATUS = (int)ProcessStepsredstatus.Canceled;
                        }
                        entityList.ForEach(detailReop.Update);
                        //RabbitMQ推送更新
                        if (entityList.First().MOVE_TYPE.Equals((decimal)MoveTypeEnum.GI))
                            foreach (var e in entityList)
                            {
                                ExchangeMessage.SendExchangeMessage(wh, e, ExchangeDataSourceEnum.Jicai_allocation_return);
                            }
                        // Save happens before UpdateInvMain and after the exchange messages are
                        // queued, so the main inventory recalculation reads the committed line
                        // state.
                        unitOfWork.Save(true);
                        invFun.UpdateInvMain(wh, moveid);

                        foreach (var line in entityDetails)
                        {
                            resultList.Add(new SyncResult()
                            {
                                WH_ID = line.WH_ID,
                                DATA_ID = line.MOVE_ID,
                                DATA_LINE_ID = line.LINE_ID.ToString(),
                                IS_OK = "Y",
                                ERROR_MSG = ""
                            });
                        }
                        // The per-task operation log is written only when no line of this SKU
                        // matched the requested ids.
                        if (entityDetails.Count == 0)
                        {
                            wmsWorkContext.Resolve<SCM.WMS7.Service.OperationLog.IOperationLogProcessor>().UdfLog(new UdfOperationInfo
                            {
                                BussnessId = moveid,
                                LineIds = string.Join(",", celIds),
                                Status = processType,
                                OperationModule = OperationModule.MOVE,
                                OperationLog = C.R("明细取消分配"),
                                IsCommit = true
                            });
                        }

                        // The out-area occupancy cache is refreshed per bin area, keyed by the
                        // first three characters of BIN_ID. A BIN_ID shorter than three characters
                        // would throw here.
                        entityDetails.GroupBy(g => g.BIN_ID).ToList().ForEach(gf => CacheManager.GetInstance().Update(CacheKeys.K_OUT_AREA, new string[] { ((int)LocationOccupyType.OUT_LAYER).ToString(), gf.Key.Substring(0, 3) }));//更新被占用的数量
                        return resultList;
                    }, null);

                    // No SKU task produced a line, for example when every GUID pointed at a
                    // zero-quantity line, so one failure row stands for the whole move.
                    if (listPercl.Count == 0)
                    {
                        listPercl.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = moveid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("VAS_000283")   //操作失败：没有需要处理的数据
                        });
                    }

                    wmsWorkContext.Resolve<SCM.WMS7.Service.OperationLog.IOperationLogProcessor>().UdfLog(new UdfOperationInfo
                    {
                        BussnessId = moveid,
                        Status = OperationStatus.Success,
                        OperationModule = OperationModule.MOVE,
                        OperationLog = $"#明细取消分配#:#成功#:{listPercl.Where(w => w.IS_OK == "Y").Count()},#失败#:{listPercl.Where(w => w.IS_OK == "N").Count()}",
                        IsCommit = true
                    });

                    // The move-level status is recalculated after all lines are done. Its error is
                    // added as an extra failure row, not raised.
                    string strerr = invFunction.UpdateInvMoveStatus(moveid, InvMoveStatus.Allocated, isItem: true, wh: null);
                    if (!string.IsNullOrEmpty(strerr))
                    {
                        listPercl.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = moveid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + strerr
                        });
                    }
                    return listPercl;
                }
                catch (Exception ex)
                {
                    // Any exception becomes a single failure row appended to whatever results
                    // already exist. The lock is still released by the using block.
                    listPercl.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = moveid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000285") + ":" + ex.Message
                    });
                }
            }

            return listPercl;
        }
#endif
        #endregion

        /// <summary>
        /// The comma-separated pick line GUIDs (inv_move_pick_detail) grouped by their move order:
        /// move id => its GUIDs, comma-separated again.
        /// </summary>
        private Dictionary<string, string> GetGroupDetailsByGuids(string guids)
        {
            var guidList = guids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            return _repo.GetByQuery<inv_move_pick_detail>(n => guidList.Contains(n.GUID))
                .GroupBy(n => n.MOVE_ID).ToDictionary(g => g.Key, g => string.Join(",", g.Select(n => n.GUID)));
        }

#if CANNOT_COMPILE // calls only CancelDetailAllocate (left out above); nothing calls it
        /// <summary>
        /// Groups the GUIDs by move and cancels each move in turn through CancelDetailAllocate.
        /// Each call takes its own move lock and deletes tasks. An empty input returns an empty
        /// list.
        /// </summary>
        public List<SyncResult> BetachCancelDetailAllocate(string guids) {
            List<SyncResult> listPercl = new List<SyncResult>();
            if (string.IsNullOrEmpty(guids)) {
                return listPercl;
            }
            foreach (var item in GetGroupDetailsByGuids(guids))
            {
                // A null lineids makes every loaded line of each SKU count as selected.
                listPercl.AddRange(CancelDetailAllocate(item.Key, null, item.Value, true));
            }
            return listPercl;
        }
#endif

        /// <summary>
        /// 确认
        /// 手工确认(按整单)
        /// </summary>
        public List<SyncResult> Confirm(string moveid, RoleManage.DTO.WHConfigQueryDTO wh = null) {
            List<SyncResult> listPercl = new List<SyncResult>();
            IWmsWorkContext wmsWorkContext = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<inv_move_pick_detail> detailReop = wmsWorkContext.Resolve<CrudRepository<inv_move_pick_detail>>();
            InvFunction invFun = wmsWorkContext.Resolve<InvFunction>();
            UnitOfWork<scmwmsContext> unitOfWork = wmsWorkContext.Resolve<UnitOfWork<scmwmsContext>>();

            using (var interFuncLock = QuantumLockManagerProxy.GetQuantumLockManager(operation: "MoveProcessing",
                            lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
            {

                // Whole-move confirm keeps a fixed 30-minute lock, because its duration does not
                // depend on a caller-supplied line count.
                interFuncLock.SetExpireTime(1800000);
                interFuncLock.SetWhId(CommonMethod.GetWhGid(wmsWorkContext));
                //把move正在处理的状态存到缓存中
                wmsWorkContext.Resolve<CacheManagerEx>().Set(new string[] { "MoveProcessingDescr", moveid }, C.R("MOVE") + C.R("确认"), interFuncLock.ExpireSecondTime);

                // Only the move id is locked here, with no line keyword, so confirm and the
                // per-line cancels of the same move use the same MoveProcessing lock type.
                interFuncLock.Init(moveid, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                interFuncLock.Lock();

                try
                {
                    // Runs under the lock, so the check and the confirm see the same move state.
                    CheckCanManualConfirm(wmsWorkContext, moveid);

                    // Only lines still in Allocated status are confirmed. When none are left, the
                    // move is reported as already confirmed.
                    List<inv_move_pick_detail> list = detailReop.GetByQuery(q => q.MOVE_ID == moveid && q.MOVE_STATUS_SC == (int)MoveStatusEnum.Allocated);

                    if (list == null || list.Count == 0)
                    {
                        listPercl.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = moveid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("InvInfoService_000400")  //已确认
                        });

                        return listPercl;
                    }




                    List<string> list_sku = list.Select(s => s.SKU_ID).Distinct().ToList();
                    List<SaveDelegate> saveDelList = new List<SaveDelegate>();
                    List<object> tasks = new List<object>();
                    List<IAsyncResult> asyncResuleList = new List<IAsyncResult>();
                    foreach (string sku in list_sku)
                    {
                        var entityList = list.Where(w => w.SKU_ID == sku).OrderByDescending(o => o.MOVE_ID + o.LINE_ID.ToString()).ToList();
                        // The delegates collected here are not run; each SKU task calls
                        // SaveConfirm directly.
                        SaveDelegate saveDel = new SaveDelegate(SaveConfirm);
                        tasks.Add(entityList);
                        saveDelList.Add(saveDel);
                    }

                    listPercl = MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<inv_move_pick_detail>(tasks, true), (item, index) =>
                    {
                        // User and session are read on the worker thread and passed in explicitly.
                        return SaveConfirm(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh);
                    }, null);


                    if (listPercl.Count == 0)
                    {
                        listPercl.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = moveid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("VAS_000283") //操作失败：没有需要处理的数据
                        });
                        return listPercl;
                    }

                    wmsWorkContext.Resolve<SCM.WMS7.Service.OperationLog.IOperationLogProcessor>().UdfLog(new UdfOperationInfo
                    {
                        BussnessId = moveid,
                        Status = OperationStatus.Success,
                        OperationModule = OperationModule.MOVE,
                        OperationLog = $"#整单确认#:#成功#:{listPercl.Where(w => w.IS_OK == "Y").Count()},#失败#:{listPercl.Where(w => w.IS_OK == "N").Count()}",
                        IsCommit = true
                    });

                    // Runs only when at least one SKU task returned a result, since an empty
                    // result returns earlier.
                    string strerr = invFun.UpdateInvMoveStatus(moveid, InvMoveStatus.Confirmed, isItem: false, wh: wh);
                    if (!string.IsNullOrEmpty(strerr))
                    {
                        listPercl.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = moveid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + strerr
                        });
                    }
                    return listPercl;
                }
                catch (Exception ex)
                {
                    listPercl.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = moveid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000288") + ":" + ex.Message
                    });
                }
            }
            return listPercl;
        }

        /// <summary>
        /// Adds the out-lock task of a pick line moved by an optimisation list when the SKU property is changed by
        /// system setting (BaseInfoService.207): no out-lock task, its table or its fields are shown in this tree.
        /// </summary>
        internal void AddOutLockTask(inv_move_pick_detail pickDetail)
        {
            throw new NotSupportedException("InvInfoService.AddOutLockTask is not in this tree.");
        }
    }
}
