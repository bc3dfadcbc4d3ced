/*
 * Application services for cancelling a WCS out task and for setting up KPI rules, workstation
 * assignment rules and zone-to-area links, each built on injected services and processors.
 * WCSAppService cancels a pallet's task under a lock keyed by that pallet. When asked, it then
 * reallocates the order lines it read from the cancel processor before the cancel ran.
 * WhKPIRuleAppService and WorkstationAssignmentRuleAppService keep each rule line's constraints
 * (and, for workstation lines, their sort rows) matched to the line by deleting and rebuilding
 * them through DeleteConstraint and CreateContraint; the KPI service also creates, deletes, starts
 * or pauses the rule's scheduled job. Most writing methods call UnitOfWorkWrap.ProhibitCommit
 * before their steps and Commit after them, and the bulk deletes do this once per id, collecting
 * one SyncResult per id. ZoneAppService rewrites a zone's area_detail links from a comma-separated
 * area list, keeping state across three calls that must run in order.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.WCSProcessor;
using System.Collections.Generic;
using System.Linq;
using FunctionStatusProxyService;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.Common.Config;
using SCM.Message.DTO.WMSDTO;
using SCM.Message.DTO.Enum;
using SCM.Message.Service;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.Contract.Common.Exceptions;
using SCM.WMS7.Model.Sugar.Receipt;
using SCM.WMS7.Model.Sugar.WCS;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.Config;
using SCM.WMS7.Service.Common.Cache.Handling;
using SCM.WMS7.Service.Common.Cache.Receipt;
using SCM.WMS7.Service.Common.Cache.WCS;
using SCM.WMS7.Service.Common.FTP;
using SCM.WMS7.Service.Common.PrintMethod;
using SCM.WMS7.Service.Common.PrintMethod.Garnodex;
using SCM.WMS7.Service.Common.ProfilesInfo.Handling;
using SCM.WMS7.Service.Common.ProfilesInfo.WCS;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Basic;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Quantum.Applications.BillCode;
using Quantum.Applications.QuantumLock;
using SCM.Configration.ConfigHelper;
using SCM.Configration.Service.Job;
using SCM.WMS7.Service.Common.ProfilesInfo.WES;
using System;
using SCM.WMS7.Model.Sugar.Handling;
using Quantum.FrameWorkCore.Helper;
using SCM.WMS7.DTO.QueryCriteria;
using SCM.Configration.DTO.Config;
using Quantum.Applications.Service;
using SCM.Mobile.CloudconfigrationDTO;
using SCM.Contract.Mainframe;
using SCM.Contract.Common.ReceiptBill;
using SCM.WMS7.Service.AnalysisOptimize.Business;
using SCM.WMS7.DTO.Dispatch;
using SCM.WMS7.Service.AnalysisOptimize.Rule;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Rule;
using SCM.Contract.Common.Fms;
using Quantum.Applications;
using SCM.WMS7.DTO.KPI.TrendAnalysis;
using SCM.WMS7.Service.Tools;
using SCM.Message.Service.Log;
using System.Security.Policy;
using SCM.WMS7.Service.AnalysisOptimize.ResourceScheduling;
using SCM.WMS7.Model.Sugar.WMS7;
using SCM.WMS7.Service.Common.WCS.Strategy;
using SCM.WMS7.Service.Common.Cache.Rule.WhKpi;
using SCM.Device.Plc.Helper.OPC;
using SCM.WMS7.Service.Common.Cache.Base;
using SCM.WMS7.Service.Common.FailureHandle.WES;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// Resolves its processors from Unity on each call and keeps no state of its own.
    /// </summary>
    public class WCSAppService : AppServiceBase
    {
        public WCSAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {

        }

        /// <summary>
        /// WCS下架取消
        /// </summary>
        /// <param name="taskId">任务ID</param>
        /// <param name="lpnId">托盘</param>
        /// <param name="isAgainAllocate">是否需要重新分配</param>
        public void WCSOutCancel(string taskId, string lpnId, string exceptionType, bool isAgainAllocate = false)
        {
            try
            {
                // Init is called with the task and pallet ahead of every other call on this
                // processor.
                var wcsOutCancelProcessor = Unity.Resolve<WCSOutCancelProcessor>();
                // The lock is named WCSOutCancel and keyed by the pallet id, with the NoWait
                // condition; the using block disposes it when the block ends, also on a throw.
                var QuantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("WCSOutCancel",
                    lpnId, null, QuantumLockManagerProxy.LockCondition.NoWait);
                using (QuantumLockManager)
                {
                    // The lock is scoped to the current warehouse id before Lock is called.
                    QuantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                    QuantumLockManager.Lock();

                    // ProhibitCommit comes before any processor work, so the cancel is committed
                    // through AppServiceCommon.Commit below.
                    UnitOfWorkWrap.ProhibitCommit();
                    wcsOutCancelProcessor.Init(taskId, lpnId);

                    //是否需要重新分配
                    var OrderLineQtyMap = new Dictionary<string, Dictionary<decimal, decimal?>>();
                    if (isAgainAllocate)
                    {
                        // The map is read after Init and before Exceute, so it comes from the
                        // processor before the cancel runs.
                        OrderLineQtyMap = wcsOutCancelProcessor.GetOrderLineQtyMap();
                    }

                    wcsOutCancelProcessor.SetExceptionType(exceptionType);
                    wcsOutCancelProcessor.Exceute();

                    // Reallocation runs inside the commit callback, only when it was requested and
                    // the map has at least one entry; AgainAllocate commits on its own.
                    AppServiceCommon.Commit(this, () => {
                        if (isAgainAllocate && OrderLineQtyMap.Any())
                        {
                            AgainAllocate(OrderLineQtyMap);
                        }

                        return;
                    });
                }
            }
            catch (System.Exception ex)
            {
                // The failure is logged with the task and pallet ids and rethrown unchanged; the
                // using block has already disposed the lock by then.
                LogExExt.LogFullException($"任务{taskId}托盘{lpnId}WCS下架取消失败:", ex);
                throw;
            }
        }

        /// <summary>
        /// 重新分配
        /// </summary>
        /// <param name="OrderLineQtyMap"></param>
        private void AgainAllocate(Dictionary<string, Dictionary<decimal, decimal?>> OrderLineQtyMap)
        {
            try
            {
                // One AllocationProcessor serves every key; SetProcessData is called before each
                // Exceute so each key runs with its own quantities.
                var allocateProcessor = Unity.Resolve<AllocationProcessor>();
                foreach (var item in OrderLineQtyMap)
                {
                    allocateProcessor.SetProcessData(item.Value);
                    allocateProcessor.Exceute(item.Key);
                }
                // A single commit follows all keys, so when any key throws, this commit is not
                // reached and the error is logged and rethrown.
                AppServiceCommon.Commit(this);
            }
            catch (System.Exception ex)
            {
                LogExExt.LogFullException("重新分配失败:", ex);
                throw;
            }
        }
    }

    /// <summary>
    /// 仓库KPI规则应用服务
    /// </summary> 
    public partial class WhKPIRuleAppService : AppServiceBusinessBase
    {
        /// <summary>
        /// Cache of rules and their deduct-point and time-effectiveness lines; Register picks the
        /// current rule for GetOrder, GetDeductPoint(s) and GetTimeEffectiveness, and Fill preloads
        /// several rules at once.
        /// </summary>
        private CacheWhKpiRuleRelatedData relatedData;
        private IWhKPIRuleService service;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="unitOfWork"></param>
        public WhKPIRuleAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, IWhKPIRuleService service, CacheWhKpiRuleRelatedData relatedData) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.service = service;
            this.relatedData = relatedData;
        }

        public string CreateTimeEffectiveness(WhKPIRuleTimeEffectivenessEditDTO data)
        {
            // The lock is keyed by the rule id under a create-specific name and the warehouse, and
            // is taken before the next line id is read.
            using var manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreateWhKPIRuleTimeEffectivenessDetail", data.KPI_RULE_ID);
            manager.SetWhId(CommonMethod.GetWhGid(Unity));
            manager.Lock();
            UnitOfWorkWrap.ProhibitCommit();
            // The order constraint is built with type code TEO for the rule and line id
            // service.MaxDeductPointLineId + 1 (4 when that maximum is 3), and its id is written
            // onto data before the line is saved.
            data.ORDER_CONSTRAINTS_ID = CreateContraint("TEO", data.ORDER_CONSTRAINTS, data.KPI_RULE_ID, service.MaxDeductPointLineId + 1);
            string result = service.CreateTimeEffectiveness(data);
            this.Commit();
            return result;
        }

        public void EditTimeEffectiveness(WhKPIRuleTimeEffectivenessEditDTO data)
        {
            UnitOfWorkWrap.ProhibitCommit();
            // Editing drops the line's old constraint and builds a new one from ORDER_CONSTRAINTS
            // under the line's existing LINE_ID; no lock is taken here.
            DeleteConstraint(data.ORDER_CONSTRAINTS_ID);
            data.ORDER_CONSTRAINTS_ID = CreateContraint("TEO", data.ORDER_CONSTRAINTS, data.KPI_RULE_ID, data.LINE_ID);
            service.EditTimeEffectiveness(data);
            this.Commit();
        }

        public string CreateDeductPoint(WhKPIRuleDeductPointEditDTO data)
        {
            using var manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreateWhKPIRuleDeductPointDetail", data.KPI_RULE_ID);
            manager.SetWhId(CommonMethod.GetWhGid(Unity));
            manager.Lock();
            UnitOfWorkWrap.ProhibitCommit();
            // Same steps as for time effectiveness, with type code DPO.
            data.ORDER_CONSTRAINTS_ID = CreateContraint("DPO", data.ORDER_CONSTRAINTS, data.KPI_RULE_ID, service.MaxDeductPointLineId + 1);
            string result = service.CreateDeductPoint(data);
            this.Commit();
            return result;
        }

        public void EditDeductPoint(WhKPIRuleDeductPointEditDTO data)
        {
            UnitOfWorkWrap.ProhibitCommit();
            DeleteConstraint(data.ORDER_CONSTRAINTS_ID);
            data.ORDER_CONSTRAINTS_ID = CreateContraint("DPO", data.ORDER_CONSTRAINTS, data.KPI_RULE_ID, data.LINE_ID);
            service.EditDeductPoint(data);
            this.Commit();
        }

        /// <summary>
        /// Creates the rule, its lines and its job under one commit; either line list may be null
        /// and is then skipped.
        /// </summary>
        public string OnKeyCreateAllWhKPIInfo(WhKPIRuleEditDTO data)
        {
            UnitOfWorkWrap.ProhibitCommit();
            var id = service.Create(data);
            // relatedData is pointed at the new id and refreshed, then handed to the service,
            // before any line is created for the rule.
            relatedData.Register(id);
            relatedData.Refresh();
            service.SetRelatedData(relatedData);
            data.DEDUCT_POINT_LIST?.ForEach(item =>
            {
                item.KPI_RULE_ID = id;
                // A line with an empty ORDER_CONSTRAINTS gets no constraint and keeps whatever
                // ORDER_CONSTRAINTS_ID it came with.
                if (!StringHelper.IsEmpty(item.ORDER_CONSTRAINTS))
                {
                    item.ORDER_CONSTRAINTS_ID = CreateContraint("DPO", item.ORDER_CONSTRAINTS, data.KPI_RULE_ID, service.MaxDeductPointLineId + 1);
                }
                service.CreateDeductPoint(item);
            });
            data.TIME_EFFECTIVENESS_LIST?.ForEach(item =>
            {
                item.KPI_RULE_ID = id;
                if (!StringHelper.IsEmpty(item.ORDER_CONSTRAINTS))
                {
                    item.ORDER_CONSTRAINTS_ID = CreateContraint("TEO", item.ORDER_CONSTRAINTS, data.KPI_RULE_ID, service.MaxDeductPointLineId + 1);
                }
                service.CreateTimeEffectiveness(item);
            });
            // The scheduled job is created only when a timer id is given.
            if (!StringHelper.IsEmpty(data.TIMER_ID))
            {
                GetJobProcessor(id, data.TIMER_ID).CreateJob();
            }
            this.Commit();
            return id;
        }

        public void OnKeyEditAllWhKPIInfo(WhKPIRuleEditDTO data)
        {
            UnitOfWorkWrap.ProhibitCommit();
            // Job changes are worked out before service.Edit, by comparing the rule held by
            // relatedData with the incoming data.
            EditJobProcessor(data);
            service.Edit(data);
            data.DEDUCT_POINT_LIST?.ForEach(item =>
            {
                // A line without GUID is new: it gets the rule id and line id MaxDeductPointLineId
                // + 1 and is created. A line with GUID keeps its LINE_ID and has its old
                // constraint deleted before it is edited.
                var lineId = string.IsNullOrEmpty(item.GUID) ? service.MaxDeductPointLineId + 1 : item.LINE_ID;
                if (string.IsNullOrEmpty(item.GUID))
                {
                    item.KPI_RULE_ID = data.KPI_RULE_ID;
                    service.CreateDeductPoint(item);
                }
                else
                {
                    DeleteConstraint(item.ORDER_CONSTRAINTS_ID);
                    service.EditDeductPoint(item);
                }
                // Every line, new or existing, then gets a new DPO constraint under that line id.
                item.ORDER_CONSTRAINTS_ID = CreateContraint("DPO", item.ORDER_CONSTRAINTS, data.KPI_RULE_ID, lineId);
            });
            data.TIME_EFFECTIVENESS_LIST?.ForEach(item =>
            {
                // The old constraint id is kept aside because the new one replaces it on item
                // before the create or edit; only existing lines (with GUID) then have the old one
                // deleted.
                var oldConstraintId = item.ORDER_CONSTRAINTS_ID;
                item.ORDER_CONSTRAINTS_ID = CreateContraint("TEO", item.ORDER_CONSTRAINTS, data.KPI_RULE_ID, service.MaxDeductPointLineId + 1);
                if (string.IsNullOrEmpty(item.GUID))
                {
                    item.KPI_RULE_ID = data.KPI_RULE_ID;
                    service.CreateTimeEffectiveness(item);
                }
                else
                {
                    DeleteConstraint(oldConstraintId);
                    service.EditTimeEffectiveness(item);
                }
            });
            this.Commit();
        }

        public List<SyncResult> DeleteAsPossible(List<string> ids)
        {
            var results = new List<SyncResult>();
            // Fill loads every requested rule and its lines into relatedData up front, so the loop
            // only has to register each id.
            relatedData.Fill(ids, new List<wh_kpi_rule>(), new List<wh_kpi_rule_deduct_point>(), new List<wh_kpi_rule_time_effectiveness>());
            foreach (var id in ids)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // Each id runs between its own ProhibitCommit and Commit, so ids handled
                    // earlier are committed separately from a later one that fails.
                    relatedData.Register(id);
                    var item = relatedData.GetOrder();
                    // The job is deleted first when the rule has a timer, then every
                    // time-effectiveness and deduct-point line with its constraint, and the rule
                    // itself last.
                    if (!StringHelper.IsEmpty(item.TIMER_ID))
                    {
                        GetJobProcessor(item.KPI_RULE_ID, item.TIMER_ID).DeleteJob();
                    }
                    foreach (var timeEffectivenessItem in relatedData.GetTimeEffectiveness())
                    {
                        DeleteConstraint(timeEffectivenessItem.ORDER_CONSTRAINTS_ID);
                        service.DeleteTimeEffectiveness(timeEffectivenessItem.GUID);
                    }
                    foreach (var deductPointItem in relatedData.GetDeductPoints())
                    {
                        DeleteConstraint(deductPointItem.ORDER_CONSTRAINTS_ID);
                        service.DeleteDeductPoint(deductPointItem.GUID);
                    }
                    service.Delete(id);
                    this.Commit();
                    results.Add(new SyncResult
                    {
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    // On failure the unit of work is reset, a result with IS_OK N and the message
                    // is added, the exception is logged, and the loop moves on; results match the
                    // ids one to one, in input order.
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                    LogEx.LogInfo("WhKPIRuleAppService.DeleteAsPossible:" + JsonConvert.JsonSerializer(ex, false));
                }
            }
            return results;
        }

        public List<SyncResult> DeleteDeductPointAsPossible(string id, List<string> guids)
        {
            var results = new List<SyncResult>();
            // Only the rule is registered; each GUID is looked up among its deduct points, and a
            // failing GUID is reported and skipped as in DeleteAsPossible.
            relatedData.Register(id);
            foreach (var guid in guids)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    var item = relatedData.GetDeductPoint(guid);
                    DeleteConstraint(item.ORDER_CONSTRAINTS_ID);
                    service.DeleteDeductPoint(item.GUID);
                    this.Commit();
                    results.Add(new SyncResult
                    {
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                    LogEx.LogInfo("WhKPIRuleAppService.DeleteDeductPointAsPossible:" + JsonConvert.JsonSerializer(ex, false));
                }
            }
            return results;
        }

        public List<SyncResult> DeleteTimeEffectivenessAsPossible(string id, List<string> guids)
        {
            var results = new List<SyncResult>();
            // Same per-GUID flow as DeleteDeductPointAsPossible, for time-effectiveness lines.
            relatedData.Register(id);
            foreach (var guid in guids)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    var item = relatedData.GetTimeEffectiveness(guid);
                    DeleteConstraint(item.ORDER_CONSTRAINTS_ID);
                    service.DeleteTimeEffectiveness(item.GUID);
                    this.Commit();
                    results.Add(new SyncResult
                    {
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                    LogEx.LogInfo("WhKPIRuleAppService.DeleteTimeEffectivenessAsPossible:" + JsonConvert.JsonSerializer(ex, false));
                }
            }
            return results;
        }

        /// <summary>
        /// Matches the rule's scheduled job to data; nothing happens when relatedData holds no
        /// stored rule for the id.
        /// </summary>
        private void EditJobProcessor(WhKPIRuleEditDTO data)
        {
            relatedData.Register(data.KPI_RULE_ID);
            var entity = relatedData.GetOrder();
            if (entity == null)
            {
                return;
            }
            // A changed timer id deletes the old job if there was one and creates the new one if
            // one is given; for example, TIMER_ID T1 to empty only deletes, and empty to T2 only
            // creates.
            if (entity.TIMER_ID != data.TIMER_ID)
            {
                if (!StringHelper.IsEmpty(entity.TIMER_ID))
                {
                    GetJobProcessor(entity.KPI_RULE_ID, entity.TIMER_ID).DeleteJob();
                }
                if (!StringHelper.IsEmpty(data.TIMER_ID))
                {
                    GetJobProcessor(data.KPI_RULE_ID, data.TIMER_ID).CreateJob();
                }
            }
            // When a timer is set and IS_ACTIVE changed, Y starts the job and any other value
            // pauses it; this can follow a job created just above.
            if (!StringHelper.IsEmpty(data.TIMER_ID) && entity.IS_ACTIVE != data.IS_ACTIVE)
            {
                var jobProcessor = GetJobProcessor(data.KPI_RULE_ID, data.TIMER_ID);
                if (data.IS_ACTIVE == "Y")
                {
                    jobProcessor.StartJob();
                }
                else
                {
                    jobProcessor.PauseJob();
                }
            }
        }

        /// <summary>The job processor of the rule's scheduled KPI analysis job (as EarlyWarningRuleAppService's, with the KPI job data).</summary>
        private Configration.Service.Job.IJobProcessorService GetJobProcessor(string ruleId, string timerId)
        {
            // A new data processor and a new job processor are resolved on each call; the data
            // processor gets the rule and timer ids before it is handed over.
            var dataProcessor = Unity.Resolve<AnalysisOptimize.WhKPI.Rule.Job.GenerateWhKPIJobDataProcessor>();
            dataProcessor.Init(ruleId, timerId);
            var processor = Unity.Resolve<Configration.Service.Job.IJobProcessorService>();
            processor.SetGenerateProcessor(dataProcessor);
            return processor;
        }
    }

    /// <summary>
    /// 工作站分配规则层应用服务基类
    /// </summary> 
    public partial class WorkstationAssignmentRuleAppService : AppServiceBusinessBase
    {
        public WorkstationAssignmentRuleAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            // The rule service is resolved once here and shared by all methods; Init sets which
            // rule it works on.
            this._service = unity.Resolve<IWorkstationAssignmentRuleService>();
        }

        private IWorkstationAssignmentRuleService _service;

        public decimal CreateDetail(WorkstationAssignmentRuleDetailEditDTO detail)
        {
            var result = default(decimal);
            // The lock is named WorkstationAssignmentRuleAddDetail and keyed by the rule id, with
            // the RetryOneTimes condition, and is held until the method returns.
            using var manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<MultiPointCarryRuleOperationDesc>("WorkstationAssignmentRuleAddDetail", detail.WS_ASSIGNMENT_RULE_ID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            manager.SetWhId(CommonMethod.GetWhGid(Unity));
            manager.Lock();
            UnitOfWorkWrap.ProhibitCommit();
            // Init must come before MaxLineId is read.
            _service.Init(detail.WS_ASSIGNMENT_RULE_ID);
            // Both constraints take the next line id MaxLineId + 1 (5 when the highest line is 4),
            // with type code WARO for the order constraint and WARE for the equipment one.
            detail.ORDER_CONSTRAINT_ID = CreateContraint("WARO", detail.OrderConstraintDetails, detail.WS_ASSIGNMENT_RULE_ID, _service.MaxLineId + 1);
            detail.EQUIPMENT_CONSTRAINT_ID = CreateContraint("WARE", detail.EquipmentConstraintDetails, detail.WS_ASSIGNMENT_RULE_ID, _service.MaxLineId + 1);
            // CreateDetail returns the saved line's id, and each generated sort row takes that id
            // as its LINE_ID.
            result = _service.CreateDetail(detail);
            var sortDetails = _service.GenerateDetailSort(detail);
            foreach (var item in sortDetails)
            {
                item.LINE_ID = result;
                _service.CreateDetailSort(item);
            }
            this.Commit();
            return result;
        }

        public void EditDetail(WorkstationAssignmentRuleDetailEditDTO detail)
        {
            UnitOfWorkWrap.ProhibitCommit();
            _service.Init(detail.WS_ASSIGNMENT_RULE_ID);
            // Both old constraints are deleted and rebuilt under the line's own LINE_ID before the
            // detail is saved and its sort rows replaced.
            DeleteConstraint(detail.ORDER_CONSTRAINT_ID);
            DeleteConstraint(detail.EQUIPMENT_CONSTRAINT_ID);
            detail.ORDER_CONSTRAINT_ID = CreateContraint("WARO", detail.OrderConstraintDetails, detail.WS_ASSIGNMENT_RULE_ID, detail.LINE_ID);
            detail.EQUIPMENT_CONSTRAINT_ID = CreateContraint("WARE", detail.EquipmentConstraintDetails, detail.WS_ASSIGNMENT_RULE_ID, detail.LINE_ID);
            _service.EditDetail(detail);
            RefreshSort(detail);
            this.Commit();
        }

        /// <summary>
        /// Replaces a line's sort rows: every existing row for the rule and line is deleted, then
        /// the rows generated from detail are saved under detail.LINE_ID.
        /// </summary>
        private void RefreshSort(WorkstationAssignmentRuleDetailEditDTO detail)
        {
            DeleteSort(detail.WS_ASSIGNMENT_RULE_ID, detail.LINE_ID);
            var sortDetails = _service.GenerateDetailSort(detail);
            foreach (var item in sortDetails)
            {
                item.LINE_ID = detail.LINE_ID;
                _service.CreateDetailSort(item);
            }
        }

        public List<SyncResult> DeleteAsPossible(List<string> ids)
        {
            var results = new List<SyncResult>();
            foreach (var id in ids)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // Details are read before they are deleted so their line ids and constraint
                    // ids are still available for removing sort rows and constraints afterwards.
                    var details = _service.GetDetails(id);
                    _service.DeleteDetails(id);
                    _service.Delete(id);
                    foreach (var detail in details)
                    {
                        DeleteSort(detail.WS_ASSIGNMENT_RULE_ID, detail.LINE_ID);
                        DeleteConstraint(detail.ORDER_CONSTRAINT_ID);
                        DeleteConstraint(detail.EQUIPMENT_CONSTRAINT_ID);
                    }
                    this.Commit();
                    results.Add(new SyncResult
                    {
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    // A failing id has its unit of work reset, is reported with IS_OK N and its
                    // message, is logged, and is skipped; there is one result per id, in input
                    // order.
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                    LogEx.LogInfo("WorkstationAssignmentRuleAppService.DeleteAsPossible:" + JsonConvert.JsonSerializer(ex, false));
                }
            }
            return results;
        }

        public List<SyncResult> DeleteDetailAsPossible(string id, List<decimal> lineIds)
        {
            var results = new List<SyncResult>();
            foreach (var lineId in lineIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // The line is fetched before DeleteDetail so its two constraint ids can still
                    // be deleted after it.
                    var detail = _service.GetDetail(id, lineId);
                    _service.DeleteDetail(id, lineId);
                    DeleteSort(id, lineId);
                    DeleteConstraint(detail.ORDER_CONSTRAINT_ID);
                    DeleteConstraint(detail.EQUIPMENT_CONSTRAINT_ID);
                    this.Commit();
                    results.Add(new SyncResult
                    {
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                    LogEx.LogInfo("WorkstationAssignmentRuleAppService.DeleteAsPossible:" + JsonConvert.JsonSerializer(ex, false));
                }
            }
            return results;
        }

        /// <summary>
        /// Deletes the sort rows of one rule line one at a time by GUID; when there are none,
        /// nothing is deleted.
        /// </summary>
        private void DeleteSort(string ruleId, decimal lineId)
        {
            var sort = _service.GetDetailSort(ruleId, lineId);
            foreach (var item in sort)
            {
                _service.DeleteSort(item.GUID);
            }
        }
    }

    public partial class ZoneAppService : IAppService
    {
        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        /// <summary>
        /// area_detail rows loaded by SearchDetail, grouped by AREA_ID, and read by both
        /// DeleteAreaDetail and AddAreaDetail.
        /// </summary>
        private Dictionary<string, List<area_detail>> groupAreaDetails;
        /// <summary>
        /// Distinct area ids taken from zoneData.AREA_ID.
        /// </summary>
        private List<string> nowAreaIds;
        private WMS7.DTO.Edit.ZoneEditDTO zoneData;

        public ZoneAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        public UnitOfWork<scmwmsContext> UnitOfWork
        {
            get { return unitOfWork; }
        }

        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get { return unitOfWorkWrap; }
        }

        /// <summary>
        /// SetRalationData must run first, since the delete and add steps read the ids, zone and
        /// rows it sets; both steps work from that single load.
        /// </summary>
        public void SetAreaDetail(WMS7.DTO.Edit.ZoneEditDTO zoneData)
        {
            SetRalationData(zoneData);
            DeleteAreaDetail();
            AddAreaDetail();
        }

        public void SetRalationData(WMS7.DTO.Edit.ZoneEditDTO zoneData)
        {
            // AREA_ID is split on commas with duplicates removed, so A,B,A gives A and B; null or
            // empty gives no ids, and every link of the zone is then deleted.
            nowAreaIds = string.IsNullOrEmpty(zoneData.AREA_ID) ? new List<string>() : zoneData.AREA_ID.Split(',').Distinct().ToList();
            this.zoneData = zoneData;
            groupAreaDetails = SearchDetail();
        }

        /// <summary>The area links of the areas now given and of the zone, by AREA_ID.</summary>
        private Dictionary<string, List<area_detail>> SearchDetail()
        {
            // Loads the rows of the given areas for any zone plus the rows of this zone for any
            // area; other zones' rows of a given area count toward its next line id in
            // AddAreaDetail.
            return unity.Resolve<CrudRepositoryBase>().GetByQuery<area_detail>(n => nowAreaIds.Contains(n.AREA_ID) || n.ZONE_ID == zoneData.ZONE_ID)
                .GroupBy(n => n.AREA_ID).ToDictionary(n => n.Key, n => n.ToList());
        }

        /// <summary>Deletes the zone's links to areas that are no longer given.</summary>
        private void DeleteAreaDetail()
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            // Only groups for areas no longer listed are touched, and within them only this zone's
            // rows; for example, with only A listed and rows loaded for A and C, this zone's C
            // rows are deleted.
            groupAreaDetails.Where(n => !nowAreaIds.Contains(n.Key)).SelectMany(n => n.Value).Where(n => n.ZONE_ID == zoneData.ZONE_ID).ToList().ForEach(n => repo.Delete(n));
        }

        /// <summary>Links the zone to each given area it is not linked to yet, as the area's next line.</summary>
        private void AddAreaDetail()
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            // The zone name is read once and is null when no zone with ZONE_ID exists.
            var zoneName = repo.GetByID<zone>(zoneData.ZONE_ID)?.ZONE_NAME;
            foreach (var areaId in nowAreaIds)
            {
                var details = groupAreaDetails.TryGetValue(areaId, out var list) ? list : new List<area_detail>();
                // Areas already linked to this zone are skipped, so repeating the call with the
                // same list inserts nothing.
                if (details.Any(n => n.ZONE_ID == zoneData.ZONE_ID)) continue;
                repo.Insert(new area_detail { AREA_ID = areaId, LINE_ID = details.Select(n => n.LINE_ID).DefaultIfEmpty(0).Max() + 1, WH_ID = CommonMethod.GetWh(unity)?.WH_ID, ZONE_ID = zoneData.ZONE_ID, ZONE_NAME = zoneName });
            }
        }
    }
}
