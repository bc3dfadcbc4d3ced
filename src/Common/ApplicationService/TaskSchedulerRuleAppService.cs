/*
 * Application operations for task scheduler rules, built on AppServiceBase with a process service,
 * a related-data cache and the dispatch rule service. Create and Edit block commits, hand the rule
 * to the process service, then call this.Commit. The two delete methods register a rule id with
 * ruleRelatedData, read the rule and its details from it, delete the rows along with their
 * dispatch sort rows and constraints, and commit each id separately. An exception for one id calls
 * Reset on the wrapper and records "N", and the loop continues.
 */
using Autofac;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Interface.EntityInOut;
using SCM.WMS7.Service.Service;
using SCM.WMS7.Service.Setting.TaskSchedulerRule;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class TaskSchedulerRuleAppService : AppServiceBase
    {

        private ITaskSchedulerRuleProcessService processService;

        /// <summary>
        /// Register must be called with a rule id before GetOrder, GetDetails or GetDetail; both
        /// delete methods do so on every iteration.
        /// </summary>
        private Cache.Rule.ITaskSchedulerRuleRelatedData ruleRelatedData;

        private SCM.WMS7.Service.Setting.TaskDispatchRuleService dispatchRuleService;
        public TaskSchedulerRuleAppService(Quantum.Framework.IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap, ITaskSchedulerRuleProcessService processService, Cache.Rule.ITaskSchedulerRuleRelatedData ruleRelatedData, SCM.WMS7.Service.Setting.TaskDispatchRuleService dispatchRuleService) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.processService = processService;
            this.ruleRelatedData = ruleRelatedData;
            this.dispatchRuleService = dispatchRuleService;
        }

        public string Create(TaskSchedulerRuleEditDTO rule)
        {
            UnitOfWorkWrap.ProhibitCommit();
            string result = processService.Create(rule);
            this.Commit();
            return result;
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="rule"></param>
        public void Edit(TaskSchedulerRuleEditDTO rule)
        {
            UnitOfWorkWrap.ProhibitCommit();
            processService.Edit(rule);
            this.Commit();
        }

        /// <summary>
        /// 校验结果
        /// </summary>
        /// <param name="ids">主单Guid集合</param>
        /// <returns></returns>
        public List<SyncResult> DeleteAsPossible(List<string> ids)
        {
            List<SyncResult> result = new List<SyncResult>();
            foreach (string id in ids)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    ruleRelatedData.Register(id);
                    var ruleSource = ruleRelatedData.GetOrder();
                    var orderDetailSources = ruleRelatedData.GetDetails();
                    var dispatchSortSource = dispatchRuleService.GetDetailDefaultSorts(id);
                    // Capacity is one per detail plus one for the rule's own constraint id, the
                    // most this list can hold.
                    List<string> constraintIds = new List<string>(orderDetailSources.Count + 1);
                    // The rule, its details and its dispatch sorts are all read before this
                    // delete, so the constraint ids and detail guids gathered below come from the
                    // data as it was before deletion.
                    processService.Delete(id);
                    if (!string.IsNullOrEmpty(ruleSource.CONSTRAINTS_ID))
                    {
                        constraintIds.Add(ruleSource.CONSTRAINTS_ID);
                    }
                    foreach (var orderDetailSource in orderDetailSources)
                    {
                        processService.DeleteDetail(id, orderDetailSource.GUID);
                        if (!string.IsNullOrEmpty(orderDetailSource.CONSTRAINTS_ID))
                        {
                            constraintIds.Add(orderDetailSource.CONSTRAINTS_ID );
                        }
                    }
                    foreach (var item in dispatchSortSource)
                    {
                        dispatchRuleService.DeleteDetailSort(item.GUID);
                    }
                    // Constraints are deleted only after the rule, its details and its sort rows,
                    // and the whole batch is committed once for this id.
                    DeleteConstraints(constraintIds);
                    this.Commit();
                    result.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    UnitOfWorkWrap.Reset();
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = e.Message });
                    LogEx.LogInfo("TaskSchedulerRuleAppService.DeleteAsPossible:" + e.JsonSerializer());
                }
            }
            return result;
        }

        /// <summary>
        /// 校验结果
        /// </summary>
        /// <param name="guIds">Guid集合</param>
        /// <returns></returns>
        public List<SyncResult> DeleteDetailAsPossible(string id,List<string> guIds)
        {
            List<SyncResult> result = new List<SyncResult>();
            foreach (string guId in guIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    ruleRelatedData.Register(id);
                    var orderDetailSource = ruleRelatedData.GetDetail(guId);
                    if(!string.IsNullOrEmpty( orderDetailSource.CONSTRAINTS_ID))
                    {
                        DeleteConstraints(new List<string>() { orderDetailSource.CONSTRAINTS_ID });
                    }
                    var dispatchSortSource= dispatchRuleService.GetDetailDefaultSorts(id, orderDetailSource.LINE_ID);
                    foreach (var dispatchSort in dispatchSortSource)
                    {
                        dispatchRuleService.DeleteDetailSort(dispatchSort.GUID);
                    }
                    processService.DeleteDetail(id,orderDetailSource.GUID);
                    this.Commit();
                    result.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    UnitOfWorkWrap.Reset();
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = e.Message });
                    LogEx.LogInfo("TaskSchedulerRuleAppService.DeleteAsPossible:" + e.JsonSerializer());
                }
            }
            return result;
        }

    }
}
