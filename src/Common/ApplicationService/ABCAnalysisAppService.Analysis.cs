/*
 * Runs ABC analysis jobs for the current warehouse by delegating to IABCAnalysisService, which is
 * resolved from the work context, and guards each step with a warehouse-scoped lock from
 * QuantumLockManagerProxy. Create turns the request's filters into a QueryModel and creates the
 * job. Analysis marks a job as processing and commits that, then analyses and completes it, and
 * reopens it if anything fails. ExecuteAnalysisResult applies a finished job's result. Service
 * calls run between UnitOfWorkWrap.ProhibitCommit and ResetCommit, and Commit is called only after
 * ResetCommit, so keep that order when adding steps.
 */
using Quantum.Framework;
using Quantum.Framework.Util;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Query.Model;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class ABCAnalysisAppService : IAppService
    {
        /// <summary>
        /// Work context used to resolve services and the warehouse id. The two unit-of-work fields
        /// are only stored here and exposed through the properties below.
        /// </summary>
        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        public ABCAnalysisAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        public UnitOfWork<scmwmsContext> UnitOfWork => unitOfWork;

        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;

        public string Create(ABCExecuteAnalysisEditDTO request)
        {
            // Start time for the elapsed-millisecond log lines below. Each line reports the time
            // since this point, not since the previous step.
            DateTime dtStart = DateTime.Now;
            // NoWait lock named ABCAnalysisCreate, the same name ExecuteAnalysisResult requests.
            // The using declaration releases it when the method returns or throws.
            using var ABCAnalysisManage = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ABCAnalysisOperationDesc>(
                 $"ABCAnalysisCreate", null, null,
                 FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            ABCAnalysisManage.SetWhId(CommonMethod.GetWhGid(unity));
            // SetWhId comes before Lock so that the lock is taken for the current warehouse.
            ABCAnalysisManage.Lock();
            QueryModel queryModel = GenerateAnalysisSearch(request);
            var ABCAnalysisService = unity.Resolve<IABCAnalysisService>();
            LogEx.LogInfo($"ABCAnalysisService-app-buildservice,耗时{(DateTime.Now - dtStart).TotalMilliseconds}ms");
            UnitOfWorkWrap.ProhibitCommit();
            LogEx.LogInfo($"ABCAnalysisService-app-Delete,耗时{(DateTime.Now - dtStart).TotalMilliseconds}ms");
            var result = ABCAnalysisService.Create(request, queryModel);
            LogEx.LogInfo($"ABCAnalysisService-app-Create,耗时{(DateTime.Now - dtStart).TotalMilliseconds}ms");
            UnitOfWorkWrap.ResetCommit();
            this.Commit();
            LogEx.LogInfo($"ABCAnalysisService-app-Commit,耗时{(DateTime.Now - dtStart).TotalMilliseconds}ms");
            return result;
        }

        /// <summary>
        /// Adds one condition for each non-empty filter, and null or empty strings add nothing, so
        /// an empty request yields a QueryModel with no conditions. Comma lists become In
        /// conditions: AREA_ID "A1,A2" gives Value ["A1","A2"], while "A1," gives ["A1",""] because
        /// Split keeps empty entries.
        /// </summary>
        private QueryModel GenerateAnalysisSearch(ABCExecuteAnalysisEditDTO request)
        {
            QueryModel queryModel = new QueryModel();

            if (!string.IsNullOrEmpty(request.OWNER_ID))
            {
                queryModel.Items.Add(new ConditionItem()
                {
                    Field = nameof(request.OWNER_ID),
                    Value = request.OWNER_ID
                });
            }

            if (!string.IsNullOrEmpty(request.AREA_ID))
            {
                queryModel.Items.Add(new ConditionItem()
                {
                    Field = nameof(request.AREA_ID),
                    Method = QueryMethod.In,
                    Value = request.AREA_ID.Split(',')
                });
            }
            if (!string.IsNullOrEmpty(request.ZONE_ID))
            {
                queryModel.Items.Add(new ConditionItem()
                {
                    Field = nameof(request.ZONE_ID),
                    Method = QueryMethod.In,
                    Value = request.ZONE_ID.Split(',')
                });
            }
            // The condition field is SKU_CLASS_ID rather than the request property's name, because
            // nameof(base_sku.SKU_CLASS_ID) yields that string.
            if (!string.IsNullOrEmpty(request.SKU_CLASS_INCLUDES))
            {
                queryModel.Items.Add(new ConditionItem()
                {
                    Field = nameof(base_sku.SKU_CLASS_ID),
                    Method = QueryMethod.In,
                    Value = request.SKU_CLASS_INCLUDES.Split(',')
                });
            }

            return queryModel;
        }

        public void Analysis(string id)
        {
            DateTime dtStart = DateTime.Now;
            using var ABCAnalysisManage = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ABCAnalysisOperationDesc>(
                 $"ABCAnalysisProcessing", null, null,
                 FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            ABCAnalysisManage.SetWhId(CommonMethod.GetWhGid(unity));
            // Uses the lock name ABCAnalysisProcessing, which differs from the name used by Create
            // and ExecuteAnalysisResult.
            ABCAnalysisManage.Lock();
            var ABCAnalysisService = unity.Resolve<IABCAnalysisService>();
            ABCAnalysisService.Processing(id);
            LogEx.LogInfo($"ABCAnalysisService-app-Processing,耗时{(DateTime.Now - dtStart).TotalMilliseconds}ms");
            // Processing is committed on its own before the try, so that state is saved even when
            // the analysis below fails.
            this.Commit();


            try
            {
                UnitOfWorkWrap.ProhibitCommit();
                ABCAnalysisService.Analysis(id);
                LogEx.LogInfo($"ABCAnalysisService-app-Analysis,耗时{(DateTime.Now - dtStart).TotalMilliseconds}ms");
                ABCAnalysisService.Complete(id);
                LogEx.LogInfo($"ABCAnalysisService-app-Complete,耗时{(DateTime.Now - dtStart).TotalMilliseconds}ms");
                UnitOfWorkWrap.ResetCommit();
                this.Commit();
                LogEx.LogInfo($"ABCAnalysisService-app-Commit,耗时{(DateTime.Now - dtStart).TotalMilliseconds}ms");
                return;
            }
            catch (Exception)
            {
                try
                {
                    // Reset discards the pending analysis changes before ReOpen runs. ReOpen is
                    // then committed by itself.
                    UnitOfWorkWrap.Reset();
                    ABCAnalysisService.ReOpen(id);
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                }
                catch (Exception subEx)
                {
                    // A failure while reopening is only logged at debug level. The outer throw
                    // then rethrows the original analysis exception with its stack trace.
                    LogEx.LogDebug(subEx.Message);
                }
                throw;
            }


        }

        public void ExecuteAnalysisResult(string id)
        {
            using var ABCAnalysisManage = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ABCAnalysisOperationDesc>(
                 $"ABCAnalysisCreate", null, null,
                 FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            // This is the only method here that sets an expiry on its lock.
            ABCAnalysisManage.SetExpireTime(600000);
            ABCAnalysisManage.SetWhId(CommonMethod.GetWhGid(unity));
            ABCAnalysisManage.Lock();

            var ABCAnalysisService = unity.Resolve<IABCAnalysisService>();
            UnitOfWorkWrap.ProhibitCommit();
            ABCAnalysisService.ExecuteAnalysisResult(id);
            UnitOfWorkWrap.ResetCommit();
            this.Commit();

        }
    }
}
