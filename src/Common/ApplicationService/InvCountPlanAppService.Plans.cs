/*
 * Application-level entry points for inventory count plans: saving a plan with its order
 * constraint details and period setting, deleting plans, changing their status and running a plan.
 * Each write path calls ProhibitCommit on the shared UnitOfWorkWrap before calling domain
 * services, then calls ResetCommit and Commit once at the end. The batch methods repeat that cycle
 * for each id and call Reset on failure. They collect one SyncResult per id rather than throwing.
 */
using System;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.Framework.Log;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Business;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.EnumController.InvCount;
using SCM.WMS7.Service.Common.InvCount.Plan;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class InvCountPlanAppService : IAppService
    {
        #region Unity Set
        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        public UnitOfWork<scmwmsContext> UnitOfWork
        {
            get { return unitOfWork; }
        }
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get { return unitOfWorkWrap; }
        }

        public InvCountPlanAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }
        #endregion

        /// <summary>
        /// CheckRequired runs first because CreateConstraint builds the constraint id from
        /// INV_COUNT_PLAN_ID. The constraint and period setting are saved before the plan so that
        /// the plan is written with the ORDER_CONSTRAINT_ID and PERIOD_SETTING_ID they assign.
        /// </summary>
        public void Create(InvCountPlanEditDTO entity)
        {
            var invCountPlanService = this.unity.Resolve<IInvCountPlanService>();

            this.UnitOfWorkWrap.ProhibitCommit();

            var constraintService = this.unity.Resolve<IConstraintService>();
            this.CheckRequired(entity);
            this.CreateConstraint(entity);
            this.CreatePeriodSetting(entity);
            invCountPlanService.Create(entity);

            this.UnitOfWorkWrap.ResetCommit();
            this.Commit();
        }

        /// <summary>
        /// Same sequence as Create, so an edit replaces the plan's constraint details and gives it
        /// a newly generated period setting id rather than updating the old setting in place.
        /// </summary>
        public void Edit(InvCountPlanEditDTO entity)
        {
            var invCountPlanService = this.unity.Resolve<IInvCountPlanService>();

            this.UnitOfWorkWrap.ProhibitCommit();

            var constraintService = this.unity.Resolve<IConstraintService>();
            this.CheckRequired(entity);
            this.CreateConstraint(entity);
            this.CreatePeriodSetting(entity);
            invCountPlanService.Edit(entity);

            this.UnitOfWorkWrap.ResetCommit();
            this.Commit();
        }

        public void CreateConstraint(InvCountPlanEditDTO entity)
        {
            // When OrderConstraintDetails is empty nothing is written, and ORDER_CONSTRAINT_ID
            // keeps the value it came in with.
            if (entity.OrderConstraintDetails.Count > 0)
            {
                var service = this.unity.Resolve<IConstraintService>();
                // Only the fixed prefix and the plan id are passed in, so repeated saves of one
                // plan request the id with the same inputs.
                var constraintId = service.GenerateConstraintId("ICP-ORD", entity.INV_COUNT_PLAN_ID);
                Type[] types = { typeof(sku), typeof(location), typeof(lot_attribute), typeof(inv_lot_loc_lpn_case), };
                foreach (var item in entity.OrderConstraintDetails)
                {
                    item.CONSTRAINT_ID = constraintId;
                    // Each detail's TABLE_NAME_SC is resolved from its TABLE_FIELD against the
                    // four entity types listed above.
                    item.TABLE_NAME_SC = CommonMethod.GetDBTableName(item.TABLE_FIELD, types);
                }
                // Existing details under this constraint id are deleted before the new list is
                // inserted, so a save replaces the details instead of appending to them.
                service.DeleteDetails(constraintId);
                service.CreateDetails(entity.OrderConstraintDetails);
                entity.ORDER_CONSTRAINT_ID = constraintId;
            }
        }

        public void CreatePeriodSetting(InvCountPlanEditDTO entity)
        {
            if (entity.PeriodSettingEditDTO != null)
            {
                var service = this.unity.Resolve<IPeriodSettingService>();
                // A fresh GUID is generated on every save, even when the plan already has a period
                // setting.
                var periodSettingId = CommonMethod.GenerateGUID();
                // The previous setting is deleted only when the plan already references one. On a
                // first save PERIOD_SETTING_ID is null or empty, and only the create runs.
                if (!string.IsNullOrEmpty(entity.PERIOD_SETTING_ID))
                {
                    service.Delete(entity.PERIOD_SETTING_ID);
                }
                entity.PeriodSettingEditDTO.PERIOD_SETTING_ID = periodSettingId;
                service.Create(entity.PeriodSettingEditDTO);
                // The plan is pointed at the new id so that the plan save that follows stores it.
                entity.PERIOD_SETTING_ID = periodSettingId;
            }
        }

        /// <summary>
        /// Each plan is deleted in its own commit cycle, so one failing id does not stop the rest.
        /// The returned list holds one SyncResult per id, in input order.
        /// </summary>
        public List<SyncResult> DeleteAsPossible(List<string> ids)
        {
            var service = this.unity.Resolve<IInvCountPlanService>();
            var periodSettingService = this.unity.Resolve<IPeriodSettingService>();
            var result = new List<SyncResult>();
            foreach (var id in ids)
            {
                try
                {
                    this.UnitOfWorkWrap.ProhibitCommit();

                    // The plan is read before deletion because its PERIOD_SETTING_ID is needed
                    // afterwards to remove the linked period setting. If no plan is found, only
                    // service.Delete runs.
                    var model = service.Get(id);

                    service.Delete(id);

                    if (model != null)
                    {
                        periodSettingService.Delete(model.PERIOD_SETTING_ID);
                    }

                    this.UnitOfWorkWrap.ResetCommit();
                    this.Commit();

                    result.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // On failure, Reset is called in place of ResetCommit and Commit before moving
                    // to the next id. The message goes into the result, and the whole exception is
                    // logged as JSON.
                    this.UnitOfWorkWrap.Reset();
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                    LogEx.LogInfo("InvCountPlanAppService.DeleteAsPossible:" + JsonConvert.JsonSerializer(ex, false));
                }
            }
            return result;
        }

        /// <summary>
        /// Applies info.Status with info.Forward to each id in info.Ids separately, with the same
        /// per-id commit cycle and error collection as DeleteAsPossible.
        /// </summary>
        public List<SyncResult> UpdateStatus(SetInvCountPlanStatusInfo info)
        {
            var service = this.unity.Resolve<IInvCountPlanService>();
            var result = new List<SyncResult>();
            foreach (var id in info.Ids)
            {
                try
                {
                    this.UnitOfWorkWrap.ProhibitCommit();
                    service.UpdateStatus(id, info.Status, info.Forward);
                    this.UnitOfWorkWrap.ResetCommit();
                    this.Commit();

                    result.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    this.UnitOfWorkWrap.Reset();
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                    LogEx.LogInfo("InvCountPlanAppService.UpdateStatus:" + JsonConvert.JsonSerializer(ex, false));
                }
            }
            return result;
        }

        public void ExecInvCountPlan(string planId, InvCountPlanOptions options = null)
        {
            // The lock manager is requested for the ExecuteInvCountPlan operation and this plan id
            // and is given the current warehouse before Lock. The using block disposes it on exit,
            // including when an exception is thrown.
            using (var manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<InvCountOprationDesc>(nameof(InvCountOprationDesc.ExecuteInvCountPlan), planId))
            {
                manager.SetWhId(CommonMethod.GetWhGid(this.unity));

                manager.Lock();

                this.UnitOfWorkWrap.ProhibitCommit();

                var processer = this.unity.Resolve<InvCountPlanProcessor>();

                // Init must precede Execute. Options defaults to null.
                processer.Init(planId, options);
                processer.Execute();

                // Commit receives a callback that starts a background task on a warehouse-scoped
                // context. That task resolves MessageTool from its own container to send the event
                // log.
                this.Commit(() =>
                {
                    new TaskContextWithWh(this.unity).RunAsync(taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    });
                });
            }
        }

        /// <summary>
        /// 保存的时候检查属性非空
        /// </summary>
        /// <param name="entity"></param>
        private void CheckRequired(InvCountPlanEditDTO entity)
        {
            // Throws a BusinessException when the plan id is null or empty.
            if (string.IsNullOrEmpty(entity.INV_COUNT_PLAN_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("INV_COUNT_PLAN_ID")));
            }
        }
    }
}
