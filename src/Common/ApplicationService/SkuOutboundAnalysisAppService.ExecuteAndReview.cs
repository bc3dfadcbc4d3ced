/*
 * Drives SKU outbound analyses through ISkuOutboundAnalysisService: creation, editing, execution,
 * and batch review, cancel review, delete and close. The service is stateful: Init(id) binds it to
 * one analysis, and the next call, such as Review or Executing, acts on that analysis, so Init
 * must come first and is repeated for each id. Create and Execute take a QuantumLockManagerProxy
 * lock with the warehouse id set. Execute marks the analysis as executing and commits under the
 * lock, then hands the actual run to a separate task scope. The batch methods catch each failure,
 * log it and keep going.
 */
using FunctionStatusProxyService;
using SCM.WMS7.DTO;
using SCM.WMS7.Service;
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.AnalysisOptimize.SkuOutboundAnalysis;
using Quantum.Applications.QuantumLock;
using Quantum.FrameWorkCore.CommonModels;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.JsonEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class SkuOutboundAnalysisAppService : AppServiceBase
    {
        public SkuOutboundAnalysisAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// <para>创建出库分析</para>
        /// </summary>
        /// <param name="editDTO">出库分析编辑DTO</param>
        /// <returns>返回出库分析ID</returns>
        public string Create(SkuOutboundAnalysisEditDTO editDTO)
        {
            // Locked only by operation name and warehouse, with no id, and with the Wait
            // condition, so concurrent creates take turns instead of failing. The id returned is
            // the one the service created, after Commit.
            using (QuantumLockManagerProxy quantumLock = QuantumLockManagerProxy.GetQuantumLockManager(nameof(SkuOutboundAnalysisOperationDesc.CreateSkuOutboundAnalysis),
                lockCondition: QuantumLockManagerProxy.LockCondition.Wait))
            {
                quantumLock.SetWhId(CommonMethod.GetWhGid(Unity));
                quantumLock.Lock();

                var outboundAnalysisService = Unity.Resolve<ISkuOutboundAnalysisService>();
                var id = outboundAnalysisService.Create(editDTO);
                this.Commit();
                return id;
            }
        }

        /// <summary>
        /// <para>执行出库分析</para>
        /// <para>刷新状态至 执行中后，异步表思路开始处理任务</para>
        /// </summary>
        /// <param name="id">出库分析ID</param>
        public void Execute(string id)
        {
            // Keyed by the analysis id, so two executions of the same analysis cannot pass the
            // Executing step at the same time. No lock condition is given here, so the proxy's
            // default applies.
            using (QuantumLockManagerProxy quantumLock = QuantumLockManagerProxy.GetQuantumLockManager(nameof(SkuOutboundAnalysisOperationDesc.ExecuteSkuOutboundAnalysis),
                id))
            {
                quantumLock.SetWhId(CommonMethod.GetWhGid(Unity));
                quantumLock.Lock();

                var outboundAnalysisService = Unity.Resolve<ISkuOutboundAnalysisService>();
                outboundAnalysisService.Init(id);
                // Commit follows inside the lock, so the executing state is saved before the task
                // run starts.
                outboundAnalysisService.Executing();
                this.Commit();
            }
            // Called after the using block, so the lock is already released when the run is handed
            // off.
            ExecuteAsync(id);
        }

        /// <summary>
        /// <para>执行出库分析</para>
        /// <para>异步表思路开始处理任务</para>
        /// </summary>
        /// <param name="id">出库分析ID</param>
        private void ExecuteAsync(string id)
        {
            // The task supplies its own taskUnity, so the service is resolved and re-initialised
            // from that scope rather than reusing the request's service, which Init bound inside
            // the lock above.
            ScopedTask.Run(taskUnity =>
            {
                var outboundAnalysisService = taskUnity.Resolve<ISkuOutboundAnalysisService>();
                outboundAnalysisService.Init(id);
                outboundAnalysisService.Execute();
            });
        }

        /// <summary>
        /// <para>尽可能地审核出库分析</para>
        /// </summary>
        /// <param name="ids">出库分析ID</param>
        public List<SyncResult> ReviewAsPossible(List<string> ids)
        {
            // One service instance is reused for every id. Init is called again at the top of each
            // iteration to rebind it.
            var outboundAnalysisService = Unity.Resolve<ISkuOutboundAnalysisService>();
            var syncResults = new List<SyncResult>();
            foreach (var id in ids)
            {
                try
                {
                    outboundAnalysisService.Init(id);
                    outboundAnalysisService.Review();
                    this.Commit();
                    // Each id adds exactly one result, so the list lines up with ids by position.
                    // Failures carry only the message, not the id.
                    syncResults.Add(new SyncResult { IS_OK = "Y" });
                }
                catch(Exception e)
                {
                    syncResults.Add(new SyncResult { IS_OK = "N", ERROR_MSG = e.Message });
                    // The whole exception is serialized into the info log, while the caller sees
                    // only e.Message.
                    LogEx.LogInfo("SkuOutboundAnalysisAppService.ReviewAsPossible:" + JsonEx.JsonConvert.JsonSerializer(e, false));
                }
            }
            return syncResults;
        }

        /// <summary>
        /// <para>尽可能地撤销出库分析</para>
        /// </summary>
        /// <param name="ids">出库分析ID</param>
        public List<SyncResult> CancelReviewAsPossible(List<string> ids)
        {
            var outboundAnalysisService = Unity.Resolve<ISkuOutboundAnalysisService>();
            var syncResults = new List<SyncResult>();
            foreach (var id in ids)
            {
                try
                {
                    // Same per-id pattern as ReviewAsPossible, calling CancelReview on the bound
                    // analysis.
                    outboundAnalysisService.Init(id);
                    outboundAnalysisService.CancelReview();
                    this.Commit();
                    syncResults.Add(new SyncResult { IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    syncResults.Add(new SyncResult { IS_OK = "N", ERROR_MSG = e.Message });
                    LogEx.LogInfo("SkuOutboundAnalysisAppService.CancelReviewAsPossible:" + JsonEx.JsonConvert.JsonSerializer(e, false));
                }
            }
            return syncResults;
        }

        /// <summary>
        /// <para>尽可能地删除出库分析</para>
        /// </summary>
        /// <param name="ids">出库分析ID</param>
        public List<SyncResult> DeleteAsPossible(List<string> ids)
        {
            var outboundAnalysisService = Unity.Resolve<ISkuOutboundAnalysisService>();
            var syncResults = new List<SyncResult>();
            foreach (var id in ids)
            {
                try
                {
                    // Same per-id pattern, with Delete on the bound analysis.
                    outboundAnalysisService.Init(id);
                    outboundAnalysisService.Delete();
                    this.Commit();
                    syncResults.Add(new SyncResult { IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    syncResults.Add(new SyncResult { IS_OK = "N", ERROR_MSG = e.Message });
                    LogEx.LogInfo("SkuOutboundAnalysisAppService.DeleteAsPossible:" + JsonEx.JsonConvert.JsonSerializer(e, false));
                }
            }
            return syncResults;
        }

        /// <summary>
        /// <para>尽可能地关闭出库分析</para>
        /// </summary>
        /// <param name="ids">出库分析ID</param>
        public List<SyncResult> CloseAsPossible(List<string> ids)
        {
            var outboundAnalysisService = Unity.Resolve<ISkuOutboundAnalysisService>();
            var syncResults = new List<SyncResult>();
            foreach (var id in ids)
            {
                try
                {
                    // Same per-id pattern, with Close on the bound analysis.
                    outboundAnalysisService.Init(id);
                    outboundAnalysisService.Close();
                    this.Commit();
                    syncResults.Add(new SyncResult { IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    syncResults.Add(new SyncResult { IS_OK = "N", ERROR_MSG = e.Message });
                    LogEx.LogInfo("SkuOutboundAnalysisAppService.ClosedPossible:" + JsonEx.JsonConvert.JsonSerializer(e, false));
                }
            }
            return syncResults;
        }

        /// <summary>
        /// <para>编辑出库分析</para>
        /// </summary>
        /// <param name="editDTO">出库分析编辑DTO</param>
        public void Edit(SkuOutboundAnalysisEditDTO editDTO)
        {
            // No lock and no Init call: the DTO is passed straight to the service's Edit and then
            // committed.
            var outboundAnalysisService = Unity.Resolve<ISkuOutboundAnalysisService>();
            outboundAnalysisService.Edit(editDTO);
            this.Commit();
        }
    }
}
