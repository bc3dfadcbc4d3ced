/*
 * Application service that wraps BOM validation rule operations on the service field in explicit
 * commit control. Create and Edit each run one service call and then commit through
 * AppServiceCommon. The two delete methods give every id its own unit of work. A failing id is
 * rolled back and reported, and the loop moves on, so one bad id never undoes ids already
 * committed. ProhibitCommit is always called before the service work so that commits happen only
 * at the AppServiceCommon.Commit step.
 */
using System;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using Quantum.FrameWorkCore.AppService;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.DDLParser;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Exceptions;
using SCM.WMS7.Service.Common.Json.Predicate;
using SCM.WMS7.Service.Common.Mobile;
using SCM.WMS7.Service.Common.Mobile.Assist;
using SCM.WMS7.Service.Common.Mobile.Setting;
using SCM.WMS7.Service.Common.MultiCommon.ExcelCommon.Enum;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor.DefaultProvides.Enum;
using SCM.WMS7.Service.Common.WmsMethod;
using SkuAssign = Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// BOM校验规则-应用服务
    /// </summary>
    public class BomValidationRuleAppService : AppServiceBase
    {
        IBomValidationRuleService service;

        /// <summary>
        /// Returns whatever the service's Create returns. If the service throws, Commit is not
        /// reached and the exception propagates to the caller.
        /// </summary>
        public string Create(BomValidationRuleEditDTO rule)
        {
            UnitOfWorkWrap.ProhibitCommit();
            var result = service.Create(rule);
            AppServiceCommon.Commit(this);
            return result;
        }

        public void Edit(BomValidationRuleEditDTO rule)
        {
            UnitOfWorkWrap.ProhibitCommit();
            service.Edit(rule);
            AppServiceCommon.Commit(this);
        }

        /// <summary>
        /// Returns one SyncResult per input id, in input order; an empty list yields an empty
        /// result. Example: for ids a, b and c where deleting b throws, a and c are committed
        /// separately and the results read Y, N (with b's message), Y.
        /// </summary>
        public List<SyncResult> DeleteAsPossible(List<string> ids)
        {
            var results = new List<SyncResult>();
            foreach (var id in ids)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // Details are removed before the rule itself within the same unit of work.
                    service.DeleteDetails(id);
                    service.Delete(id);
                    // Lifts the prohibition so that the following Commit can persist this id's
                    // changes.
                    UnitOfWorkWrap.ResetCommit();
                    AppServiceCommon.Commit(this);
                    results.Add(new SyncResult { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // Clears the failed id's pending state so it does not carry into the next
                    // iteration's unit of work.
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                    LogEx.LogInfo("BomValidationRuleAppService.DeleteAsPossible:" + ex.JsonSerializer());
                }
            }
            return results;
        }

        /// <summary>
        /// Same per-id commit-or-reset loop as DeleteAsPossible, applied to single detail rows. The
        /// result list has one entry per guid, in input order.
        /// </summary>
        public List<SyncResult> DeleteDetailsAsPossible(List<string> guidIds)
        {
            var results = new List<SyncResult>();
            foreach (var id in guidIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    var detail = service.GetDetail(id);
                    service.DeleteDetail(id);
                    UnitOfWorkWrap.ResetCommit();
                    AppServiceCommon.Commit(this);
                    results.Add(new SyncResult { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                    LogEx.LogInfo("BomValidationRuleAppService.DeleteDetailsAsPossible:" + ex.JsonSerializer());
                }
            }
            return results;
        }
    }



}
