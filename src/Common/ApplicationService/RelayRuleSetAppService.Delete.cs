/*
 * Deletes relay rule sets, or single detail rows of them, one id at a time, with each id in its
 * own try block and its own commit, so one failure does not stop the rest. Both methods resolve
 * the relay rule set service from the work context. They call ProhibitCommit before the service
 * calls, and call ResetCommit and commit only after those calls succeed. On an exception they
 * reset the unit-of-work wrapper, record an error result and log it. The returned list holds one
 * result per input id, in input order, and carries no id, so callers match results by position.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Converters;
using Quantum.Framework.Application;
using Quantum.FrameWorkCore.Util;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Command;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 中继规则集合服务
    /// </summary>
    public class RelayRuleSetAppService : SCM.WMS7.Service.Common.ApplicationService.IAppService
    {
        /// <summary>
        /// Work context used to resolve the relay rule set service at the start of each delete
        /// method.
        /// </summary>
        private Quantum.Framework.IWmsWorkContext unity = default;

        private Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork = default;

        private SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap = default;

        /// <summary>
        /// 构造函数
        /// </summary>
        public RelayRuleSetAppService(Quantum.Framework.IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        public Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> UnitOfWork
        {
            get
            {
                return unitOfWork;
            }
        }

        public SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> UnitOfWorkWrap
        {
            get
            {
                return unitOfWorkWrap;
            }
        }

        /// <summary>
        /// 尽可能性删除中继规则集合
        /// </summary>
        public List<SCM.WMS7.DTO.Other.SyncResult> DeleteAsPossible(List<string> ruleIds)
        {
            SCM.WMS7.Service.IService.IRelayRuleSetService relayRuleSetService = unity.Resolve<IRelayRuleSetService>();
            var results = new List<SCM.WMS7.DTO.Other.SyncResult>();
            // An exception for one id is recorded and the loop moves on to the next id; an empty
            // id list returns an empty result list.
            foreach (var ruleId in ruleIds)
            {
                try
                {
                    // ProhibitCommit runs before all three service calls, and ResetCommit runs
                    // only after they all succeed, so the commit below follows the detail and
                    // header deletes together for this id.
                    UnitOfWorkWrap.ProhibitCommit();
                    // GetDetails runs first; if it throws, the delete calls for this id are not
                    // reached and the catch records an N result.
                    relayRuleSetService.GetDetails(ruleId);
                    // The details are deleted before the rule set itself.
                    relayRuleSetService.DeleteDetails(ruleId);
                    relayRuleSetService.Delete(ruleId);
                    UnitOfWorkWrap.ResetCommit();
                    AppServiceCommon.Commit(this);
                    results.Add(new SCM.WMS7.DTO.Other.SyncResult()
                    {
                        IS_OK = "Y",
                    });
                }
                catch (Exception ex)
                {
                    // On failure Reset is called on the wrapper, in place of the ResetCommit and
                    // Commit of the success path, before the next id is handled.
                    UnitOfWorkWrap.Reset();
                    results.Add(new SCM.WMS7.DTO.Other.SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message,
                    });
                    // The full exception is serialized to JSON for the log, while the result only
                    // carries its message.
                    Quantum.FrameWorkCore.Log.LogEx.LogInfo($@"RelayRuleSetAppService.DeleteAsPossible:{Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex)}");
                }
            }
            return results;
        }

        /// <summary>
        /// 尽可能性删除详细中继规则集合
        /// </summary>
        public List<SCM.WMS7.DTO.Other.SyncResult> DeleteDetailsAsPossible(List<string> guidIds)
        {
            SCM.WMS7.Service.IService.IRelayRuleSetService relayRuleSetService = unity.Resolve<IRelayRuleSetService>();
            var results = new List<SCM.WMS7.DTO.Other.SyncResult>();
            foreach (var guidId in guidIds)
            {
                try
                {
                    // This is the same per-id pattern as DeleteAsPossible, but for a single detail
                    // row keyed by guid: look it up, delete it, then commit.
                    UnitOfWorkWrap.ProhibitCommit();
                    relayRuleSetService.GetDetail(guidId);
                    relayRuleSetService.DeleteDetail(guidId);
                    UnitOfWorkWrap.ResetCommit();
                    AppServiceCommon.Commit(this);
                    results.Add(new SCM.WMS7.DTO.Other.SyncResult()
                    {
                        IS_OK = "Y",
                    });
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    results.Add(new SCM.WMS7.DTO.Other.SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message,
                    });
                    Quantum.FrameWorkCore.Log.LogEx.LogInfo($@"RelayRuleSetAppService.DeleteDetailsAsPossible:{Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex)}");
                }
            }
            return results;
        }
    }
}
