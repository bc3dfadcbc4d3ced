/*
 * Generates putaway tasks for receipt lines and records their inventory effect inside a child work
 * context and a single database transaction, and answers whether an owner and SKU are under serial
 * control. The list form of ExecutePutawayTask prepares the putaway process service, loads the
 * stored putaway detail rows, and calls the per-line form for each line. The per-line form books
 * quantity against each task, updates the detail through database-specific SQL, builds new task
 * rows, validates target locations and records inventory. The list form then batch inserts all
 * rows, may set adjoining locations to HOLD, and commits. After the commit, owner settings decide
 * whether event logs are sent.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.Log;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using static Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel;
using SCM.WMS7.Service.Common.PutawayStrategy;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
        /// <summary>
        /// 是否序列号控制
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public bool IsSerailLocControl(IWmsWorkContext unity, string ownerId, string skuId)
        {
            // The result of checkSerailControl is compared with the exact string "Y", so any other
            // value, including null, gives false.
            return checkSerailControl(unity, ownerId, skuId) == "Y";
        }

        /// <summary>
        /// Executes the given task lines of one putaway line: the line takes them as its tasks and goes through the
        /// list form (as BaseInfoService.195 does it by hand).
        /// </summary>
        public void ExecutePutawayTask(string receiptid, putaway_detail putawayDetail, List<putaway_task_detail> taskDetails, string userID, WHConfigQueryDTO wh = null)
        {
            // This overwrites the line's task collection, because the list form reads each line's
            // tasks from putaway_task_detail.
            putawayDetail.putaway_task_detail = taskDetails;
            // The line is wrapped in a one-element list, so it gets the same transaction and
            // post-commit handling. No strategy providers are passed, so no locations are put on
            // HOLD.
            ExecutePutawayTask(receiptid, new List<putaway_detail> { putawayDetail }, userID, wh);
        }

        /// <summary>
        ///  执行上架任务
        /// </summary>
        public void ExecutePutawayTask(string receiptid, List<putaway_detail> putaway_detailList, string userID, WHConfigQueryDTO wh = null, List<PutawayStrategyProvider> putawayStrategyProviders = null)
        {
            // This is the start time for the elapsed-milliseconds log written after the commit.
            DateTime _log_now = DateTime.Now;
            // 创建独立的work context
            using var childScope = UnityTool.GetCreateChildContainer(ref wh);
            // Every service below is resolved from the child scope, so they share its work
            // context. wh is passed by ref, so the call may replace it before it is used further
            // down.
            var unity = childScope.WorkContext as IWmsWorkContext;
            var _unitofWork = unity.Resolve<WMSUnitOfWork>();
            var wmsContextWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            var _workdRepository = unity.Resolve<WMSCrudRepository>();
            var _putawaydetailRepository = unity.Resolve<CrudRepository<putaway_detail>>();
            var _locationRepository = unity.Resolve<CrudRepository<location>>();
            var _putawaytaskdetailRepository = unity.Resolve<CrudRepository<putaway_task_detail>>();
            var _invtransRecord = unity.Resolve<InvTransRecord>();

            var _putawaytaskdetailmodellist = new List<putaway_task_detail>();
            var _repointory = unity.Resolve<CrudRepositoryBase>();
            var _putawayProcessService = unity.Resolve<IPutawayProcessService>();

            var _dataDefaultRulePutawayTaskDetailProcessor = unity.Resolve<DataDefaultRulePutawayTaskDetailProcessor>();
            // The default-rule processor is handed to the process service here, ahead of Init and
            // the per-line calls.
            _putawayProcessService.SetDataDefaultRulePutawayTaskDetailProcessor(_dataDefaultRulePutawayTaskDetailProcessor);

            // Init with the receipt and InitPutAwayDetails with the incoming lines both run before
            // the transaction is opened.
            _putawayProcessService.Init(receiptid);
            _putawayProcessService.InitPutAwayDetails(putaway_detailList);

            using (var ts = _unitofWork.DataContext.Database.BeginTransaction())
            {
                // This flag tells the catch block whether ts has already committed. Failures after
                // the commit are only logged, with no rollback.
                var committed = false;
                try
                {
                    // One query loads the stored putaway detail rows for this receipt and the
                    // requested line ids. item is the caller's object, while rcvdt is the stored
                    // row.
                    var lineids = putaway_detailList.Select(q => q.LINE_ID).ToList();
                    // 查询指定收货单下的上架明细
                    var rcvdts = _putawaydetailRepository.GetByQuery(d => d.RECEIPT_ID == receiptid
                                                                         && lineids.Contains(d.LINE_ID), true, false);

                    foreach (var item in putaway_detailList)
                    {
                        // A line with no matching stored row gets null here.
                        var rcvdt = rcvdts.FirstOrDefault(s => s.LINE_ID == item.LINE_ID);

                        // ToList passes a new list holding the same task objects, so CreateTask
                        // can change the list without touching the line's collection.
                        _putawayProcessService.CreateTask(item, rcvdt, item.putaway_task_detail.ToList(), null);

                        // The per-line form returns newly built rows. They replace the caller's
                        // task objects in what gets inserted.
                        var ptdlist = ExecutePutawayTask(unity, _unitofWork, item, rcvdt, item.putaway_task_detail.ToList(), userID, wh);
                        _putawayProcessService.SetPutawayTaskDetailDefalut(item, ptdlist);
                        // The rows from every line are gathered here so they can be inserted once,
                        // after the loop.
                        _putawaytaskdetailmodellist.AddRange(ptdlist); //添加一条或多条任务
                    }

                    //使用当前scope的资源，而不是主线程的资源
                    var _currentUser = UserContext.GetLoginUser();
                    // The user and session are captured now, inside this scope, so the
                    // ScopedTask.Run closures below log with these values.
                    var _currentUserSessionId = UserContext.GetUserSessionID();
                    // 先提交到数据库（事务中）
                    _workdRepository.BatchInsert(_putawaytaskdetailmodellist.ToArray());
                    _unitofWork.Commit();

                    // 配置上架分配策略：选中某该库位作为上架目标库位，扣除空间，记录预占空间
                    if (putawayStrategyProviders != null && putawayStrategyProviders.Count > 0)
                    {
                        // Only providers whose Loc is the target of a generated task are used.
                        var locIds = _putawaytaskdetailmodellist.Select(n => n.TO_LOC).Distinct().ToArray();
                        var occupyRules = putawayStrategyProviders.Where(n => locIds.Contains(n.Loc)).ToList();
                        if (occupyRules.Count > 0)
                        {
                            // For example, tasks to A1 and a provider for A1 with adjoining A2 and
                            // A3 put A2 and A3 on HOLD. A1 itself is included only if it is listed
                            // among the adjoining locations.
                            var occupyAdjoinLocs = occupyRules.SelectMany(n => n.OccupyAdjoinLocs).ToList();

                            QueryModel queryModel = new QueryModel();
                            queryModel.Items.Add(new ConditionItem() { Field = "LOC", Method = QueryMethod.ContainsIn, Value = occupyAdjoinLocs });

                            // One BatchUpdate with a ContainsIn condition on LOC sets the status,
                            // update date and user for every adjoining location.
                            var userId = UserContext.GetLoginUser()?.UserID;
                            var holdStatus = LocationStatus.HOLD.ToString();
                            wmsContextWrap.BatchUpdate<location>(queryModel, n => new location()
                            {
                                STATUS = holdStatus,
                                UPDATED_DATE = DateTime.Now,
                                UPDATED_BY = userId
                            });

                            // 同时提交到数据库
                            wmsContextWrap.Commit();
                        }
                    }

                    // 一次性Commit数据库事务 - 确保数据完全提交后再继续
                    ts.Commit();
                    // This is set right after ts.Commit, so a later exception does not try to
                    // reset or roll back committed data.
                    committed = true;
                    // The elapsed time covers everything from the start of the method up to the
                    // commit.
                    LogEx.LogInfo(WebUI.C.R($"GeneratePutawayTask-ExecutePutawayTask,耗时:{(DateTime.Now - _log_now).TotalMilliseconds}ms"));

                    var cacheSysSetting = unity.Resolve<CacheSysSetting>();
                    //提交数据之后
                    var ownerId = putaway_detailList.First().SKU_OWNER_ID;
                    // Both setting keys are registered before either switch is read.
                    cacheSysSetting.Register(ownerId, "SYS-10193", "SYS-10194");
                    if (cacheSysSetting.IsSettingSwitchOn("SYS-10194", ownerId))
                    {
                        // With SYS-10194 on, the new tasks are grouped by their non-empty LPN and
                        // checked for older Processing tasks on the same LPN.
                        var lpnIds = _putawaytaskdetailmodellist.Where(p => !CommonMethod.CheckIsNull(p.LPN_ID)).Select(p => p.LPN_ID).Distinct().ToList();
                        if (lpnIds != null && lpnIds.Any())
                        {
                            var guids = _putawaytaskdetailmodellist.Select(p => p.GUID).Distinct().ToList();
                            // Excluding the new GUIDs means only tasks that existed before this
                            // call count as older.
                            List<putaway_task_detail> old_tasks = _repointory.GetByQuery<putaway_task_detail>(p => lpnIds.Contains(p.LPN_ID)
                            && !guids.Contains(p.GUID)
                            && p.PT_STATUS_SC == PutawayStatus.Processing, true
                           , false);
                            foreach (var taskItem in _putawaytaskdetailmodellist.Where(p => !CommonMethod.CheckIsNull(p.LPN_ID)).GroupBy(p => p.LPN_ID)
                            .ToDictionary(k => k.Key, v => v.ToList()))
                            {
                                // An event is logged only for an LPN with no older task, using the
                                // first new task of its group. For example, if LPN L1 already has
                                // a Processing task, L1 is skipped.
                                if (old_tasks.FirstOrDefault(p => p.LPN_ID == taskItem.Key) == null)
                                {
                                    ScopedTask.Run(taskUnity =>
                                    {
                                        MessageTool.SaveEventLog(LogModule.WMS.ToString(), C.R("CustomsDeclaration_000033"),
                                       CommonMethod.MapData<putaway_task_detail, PutawayTaskDetailEditDTO>(taskItem.Value.First(), new PutawayTaskDetailEditDTO())
                                       .JsonSerializer(), _currentUser, _currentUserSessionId, wh: wh);
                                    });
                                }
                            }
                        }
                    }

                    if (cacheSysSetting.IsSettingSwitchOn("SYS-10193", ownerId))
                    {
                        // With SYS-10193 on, tasks whose suggested location is a StorageLoc are
                        // skipped, and every other task is mapped and logged as an event for WCS.
                        var locs = _putawaytaskdetailmodellist.Select(n => n.SUGGEST_LOC).RemoveNull().Distinct().ToList();
                        var currentLocs = _repointory.GetQueryableByQuery<location>(l => locs.Contains(l.LOC) && l.LOC_USAGE_SC == "StorageLoc", false).ToList();
                        //发送给WCS
                        foreach (var putawayTask in _putawaytaskdetailmodellist)
                        {
                            PutawayTaskDetailEditDTO dto = new PutawayTaskDetailEditDTO();
                            //WCS忽略
                            if (currentLocs.FirstOrDefault(l => l.LOC == putawayTask.SUGGEST_LOC) != default(location)) { continue; }
                            // Each task gets its own dto before the closure is built, so every
                            // background log serializes its own task.
                            putawayTask.Map(dto);
                            ScopedTask.Run(taskUnity =>
                            {
                                MessageTool.SaveEventLog(LogModule.WMS.ToString(), C.R("生成上架任务下发WCS"),
                               dto.JsonSerializer(), _currentUser, _currentUserSessionId, wh: wh);
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogEx.LogError("ExecutePutawayTask", ex);
                    // After the commit, an exception returns without reset, rollback or rethrow.
                    if (committed)
                    {
                        return;
                    }
                    //回滚缓存数据
                    _unitofWork.Reset();
                    //回滚数据库
                    ts.Rollback();
                    throw new BusinessException(ex.Message);
                }

                return;
            }
        }

        /// <summary>
        /// 执行上架任务
        /// </summary>
        /// <param name="_unitofWork">工作任务</param>
        /// <param name="ptmodel">收货单明细</param>
        /// <param name="ptdlistmodel">上架任务数据集</param>
        /// <param name="userID">用户账号</param>
        public List<putaway_task_detail> ExecutePutawayTask(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork,
            putaway_detail putawaydetail, putaway_detail ptmodel, List<putaway_task_detail> ptdlistmodel, string userID, WHConfigQueryDTO wh = null)
        {
            List<putaway_task_detail> putawayTaskDetailList = new List<putaway_task_detail>();
            var _invtransRecord = unity.Resolve<InvTransRecord>();
            var _dao = unity.Resolve<CrudRepositoryBase>();
            var _locationInfo = unity.Resolve<ILocationService>();
            // _booked adds up the quantity already given to earlier tasks in this call, so the
            // tasks together cannot exceed received minus put-away.
            decimal _booked = 0;
            foreach (putaway_task_detail ptdmodel in ptdlistmodel)
            {
                decimal _qty = ptdmodel.PUTAWAY_QTY.GetDecValue();

                // 确认是否需要上架的数量和库位 ;
                string _prodloc = !string.IsNullOrEmpty(ptdmodel.TO_LOC) ? ptdmodel.TO_LOC : ptdmodel.LOC;
                string _loc = !string.IsNullOrEmpty(ptdmodel.SUGGEST_LOC) ? ptdmodel.SUGGEST_LOC : _prodloc;
                decimal _updateqty;
                _updateqty = 0;
                // For example, with received 10 and put-away 4, a task for 5 books 5 because 6
                // remain. A next task for 3 books only 1. After that, nothing remains, so the next
                // task books 0.
                if (_qty > ptmodel.RECEIVED_QTY.GetDecValue() - ptmodel.PUTAWAY_QTY.GetDecValue() - _booked)
                {
                    _updateqty = ptmodel.RECEIVED_QTY.GetDecValue() - ptmodel.PUTAWAY_QTY.GetDecValue() - _booked;
                    _qty -= _updateqty;
                }
                else
                {
                    _updateqty = _qty;
                    _qty = 0;
                }
                _booked += _updateqty;

                // A zero booking stops the loop for all remaining tasks. That includes a task
                // whose own quantity is zero while quantity still remains.
                if (_updateqty == 0)
                {
                    break;
                }

                //更新任务明细保存器
                IOutboundSql _outBoundSql = null;
                // The SQL builder is chosen by the warehouse database type, taken from the session
                // when no wh is given.
                if (wh == null)
                {
                    var wMS_WAREHOUSE = CommonHelper.GetWarehouseFromSession();
                    _outBoundSql = unity.Resolve<IOutboundSql>(wMS_WAREHOUSE.WH_DATABASE_TYPE.ToUpper());
                }
                else
                {
                    _outBoundSql = unity.Resolve<IOutboundSql>(wh.WH_DATABASE_TYPE.ToUpper());
                }

                var _sql = _outBoundSql.PutAwayUpdatePutAwayDetail(PutawayStatus.Processing,
                    _updateqty, // 上架数量
                    DateTime.Now,
                    userID, // 更新人
                    putawaydetail.TRANSACTION_ID,
                    ptmodel.RECEIPT_ID,
                    ptmodel.LINE_ID);

                // The update must affect exactly one putaway detail row. Any other count throws
                // and fails the whole batch.
                if (_dao.ExecuteSqlCommand(_sql) != 1)
                {
                    //上架任务明细表保存失败
                    throw new BusinessException(WebUI.C.R("Inbound_000013"));
                }

                // 将上架任务推送到上架任务表
                var _putawaytaskdetailmodel = new putaway_task_detail();
                // The new row starts as a copy of the putaway detail, and then task-specific
                // values override it.
                WmsAutoMapper.Mapper.Map(putawaydetail, _putawaytaskdetailmodel);

                // The "N" format gives 32 hex digits without hyphens.
                _putawaytaskdetailmodel.GUID = Guid.NewGuid().ToString("N");
                _putawaytaskdetailmodel.PT_LINE_ID = putawaydetail.LINE_ID;//任务行号
                _putawaytaskdetailmodel.PT_STATUS_SC = PutawayStatus.Processing;
                _putawaytaskdetailmodel.PUTAWAY_QTY = _updateqty;//上架数量
                _putawaytaskdetailmodel.SUGGEST_LOC = _loc;
                _putawaytaskdetailmodel.TO_LOC = _prodloc;//实际上架库位
                _putawaytaskdetailmodel.TO_LPN_LOC = _prodloc;//实际上架库位
                _putawaytaskdetailmodel.TO_CASE_ID = putawaydetail.CASE_ID;
                _putawaytaskdetailmodel.TO_KEY_LOT = putawaydetail.KEY_LOT;
                _putawaytaskdetailmodel.TO_LOT = putawaydetail.LOT;
                // The task's TO_LPN_ID is used when GetRealString finds it non-empty. Otherwise
                // the detail's LPN is used.
                _putawaytaskdetailmodel.TO_LPN_ID = !string.IsNullOrEmpty(CommonMethod.GetRealString(ptdmodel.TO_LPN_ID)) ? ptdmodel.TO_LPN_ID : putawaydetail.LPN_ID;
                _putawaytaskdetailmodel.CREATED_BY = userID;
                _putawaytaskdetailmodel.CREATED_DATE = DateTime.Now;
                _putawaytaskdetailmodel.UPDATED_BY = userID;
                _putawaytaskdetailmodel.UPDATED_DATE = DateTime.Now;
                _putawaytaskdetailmodel.IS_ASSIGN = ptdmodel.IS_ASSIGN;
                _putawaytaskdetailmodel.ASSIGN_BY = ptdmodel.ASSIGN_BY;
                _putawaytaskdetailmodel.ASSIGN_DATE = ptdmodel.ASSIGN_DATE;
                _putawaytaskdetailmodel.IS_CREATE_DEVICE_TASK = ptdmodel.IS_CREATE_DEVICE_TASK;
                _putawaytaskdetailmodel.PUTAWAY_RULE_ID = ptdmodel.PUTAWAY_RULE_ID;
                _putawaytaskdetailmodel.PUTAWAY_RULE_LINE_ID = ptdmodel.PUTAWAY_RULE_LINE_ID;
                // Auto-fill and null conversion run after all fields are set, so they act on the
                // final values.
                AutoFillModelData(_putawaytaskdetailmodel);
                _putawaytaskdetailmodel.ConvertNULL(true);
                putawayTaskDetailList.Add(_putawaytaskdetailmodel);

                // ptmodel holds the quantities loaded before the loop, so this check uses those
                // stored values and not the _booked sum.
                if (ptmodel.PUTAWAY_QTY >= ptmodel.RECEIVED_QTY)
                {
                    break;
                }

            }

            if (putawayTaskDetailList.Count > 0)
            {
                var locsids = putawayTaskDetailList.Select(s => s.TO_LOC).Distinct().ToList();
                List<location> locationmodellist = _dao.GetByQuery<location>(q => locsids.Contains(q.LOC));

                // The SYS-10189 switch is read once for all rows.
                var enable = CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10189", null);
                foreach (var item in putawayTaskDetailList)
                {
                    // Each task's target location is checked for an inbound putaway with its
                    // quantity, LPN, case, SKU, owner, key lot and receipt.
                    _locationInfo.LocValidateCheck(item.TO_LOC, LocStrategyOperationType.Putaway, LocStrategyBusinessType.Inbound, new LocStrategyData()
                    {
                        Qty = item.PUTAWAY_QTY,
                        LpnId = item.TO_LPN_ID,
                        CaseId = item.TO_CASE_ID,
                        SkuId = item.SKU_ID,
                        OwnerId = item.OWNER_ID,
                        Loc = item.TO_LOC,
                        KeyLot = item.KEY_LOT,
                        OrderId = item.RECEIPT_ID
                    });

                    // When SYS-10189 is on and a virtual location exists, TO_LOC is swapped only
                    // for the inventory call and restored afterwards. The returned and inserted
                    // rows therefore keep the real location.
                    var _toLoc = item.TO_LOC;
                    if (enable)
                    {
                        var virLoc = GetVirtualLoc(item.TO_LOC);
                        if (!string.IsNullOrWhiteSpace(virLoc))
                        {
                            item.TO_LOC = virLoc;
                        }
                    }

                    // The inventory record for each row uses its booked PUTAWAY_QTY.
                    _invtransRecord.ExecuteSpInventory(_unitofWork, item, "putaway_task_detail", "Y", InvOperationType.PutawayTask,
                       item.PUTAWAY_QTY.GetDecValue());
                    item.TO_LOC = _toLoc;
                }
            }

            // The rows are returned uninserted. The list form inserts them in one batch.
            return putawayTaskDetailList;
        }
    }
}
