/*
 * Builds ABC analysis lines from shipping activity over a date range. After Init, BuildDetails
 * checks the rule id and both dates, then runs three queries in parallel for picks, receipts and
 * replenishments. Each query goes through its own AnalysisShippingInfoService with a copied
 * request. Picks drive the output, giving one line per pick row, joined to receipt and
 * replenishment figures by an owner/SKU key.
 */
using SCM.WMS7.DTO;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService.ABCAnalysisService;
using SCM.WMS7.Service.Inv.ABCAnalysisProvide.AnalysisData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SCM.WMS7.Service.Inv.ABCAnalysisProvide
{
    public partial class GeneralDetailByShippingInfoService : IABCAnalysisGeneralDetailService
    {
        abc_rule rule;
        ABCExecuteAnalysisEditDTO request;
        QueryModel filter;
        public void Init(ABCExecuteAnalysisEditDTO request, QueryModel filter, abc_rule rule)
        {
            this.request = request;
            this.filter = filter;
            this.rule = rule;
        }
        public List<abc_analysis_detail> BuildDetails()
        {
            CheckRequired();
            // Each method calls ScopedTask.Run when it is invoked, so this initializer starts all
            // three. WaitAll then blocks until all of them finish and reports any failure as an
            // AggregateException.
            var tasks = new List<Task<object>>()
            {
                GetPicksAsync(),
                GetRepsAsync(),
                GetRDHsAsync()
            };
            Task.WaitAll(tasks.ToArray());
            // Results are taken by position, so the indices must follow the initializer order:
            // picks at 0, replenishments at 1 and receipts at 2.
            var picks = tasks[0].Result as List<AnalysisPickDTO>;
            var rdhs = tasks[2].Result as Dictionary<string, AnalysisRdhDTO>;
            var reps = tasks[1].Result as Dictionary<string, AnalysisRepDTO>;
            var list = new List<abc_analysis_detail>();
            foreach (var pick in picks)
            {
                // The lookup key comes from the pick row's OWNER_ID and SKU_ID. A SKU with
                // receipts or replenishments but no picks produces no line.
                var key = CommonMethod.GenerateUniqueKey(pick.OWNER_ID, pick.SKU_ID);
                // GetValueOrDefault gives null for an absent key. A picked SKU with no receipts or
                // replenishments therefore gets null inbound and replenishment fields rather than
                // zero.
                var rdh = rdhs.GetValueOrDefault(key);
                var rep = reps.GetValueOrDefault(key);
                list.Add(new abc_analysis_detail
                {
                    OWNER_ID = pick.OWNER_ID,
                    SKU_ID = pick.SKU_ID,
                    SKU_OWNER_ID = pick.SKU_OWNER_ID,
                    SHIPPED_QTY = pick.SHIPPED_QTY,
                    PICK_FREQUENCY = pick.PICK_FREQUENCY,
                    IK = pick.IK,
                    INBOUND_QTY = rdh?.INBOUND_QTY,
                    INBOUND_FREQUENCY = rdh?.INBOUND_FREQUENCY,
                    REP_FREQUENCY = rep?.REP_FREQUENCY,
                });
            }
            return list;
        }
        /// <summary>
        /// Each task uses the IWmsWorkContext that ScopedTask.Run passes to its lambda. The filter
        /// and rule fields are handed unchanged to all three analyses.
        /// </summary>
        async Task<object> GetPicksAsync() => await ScopedTask.Run((IWmsWorkContext unity) =>
        {
            var analysis = new AnalysisShippingInfoService(unity);
            analysis.Init(GetTransactionRequest(), filter, rule);
            var list = analysis.GetPicks();
            return list;
        });
        async Task<object> GetRDHsAsync() => await ScopedTask.Run((IWmsWorkContext unity) =>
        {
            var analysis = new AnalysisShippingInfoService(unity);
            analysis.Init(GetTransactionRequest(), filter, rule);
            var list = analysis.GetRDHs();
            return list;
        });
        async Task<object> GetRepsAsync() => await ScopedTask.Run((IWmsWorkContext unity) =>
        {
            var analysis = new AnalysisShippingInfoService(unity);
            analysis.Init(GetTransactionRequest(), filter, rule);
            var list = analysis.GetReps();
            return list;
        });
        /// <summary>
        /// A copy of the request for each parallel task, so the tasks never share one request object.
        /// </summary>
        private ABCExecuteAnalysisEditDTO GetTransactionRequest()
        {
            var copy = new ABCExecuteAnalysisEditDTO();
            SCM.WMS7.DTO.AutoMapper.Extend(copy, request);
            return copy;
        }

        /// <summary>
        /// All three values are checked before any query starts. Each missing one raises a
        /// BusinessException naming that field.
        /// </summary>
        private void CheckRequired()
        {
            if (string.IsNullOrEmpty(request.ABC_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("ABCAnalysisService_00006"), C.R("ABC_RULE_ID")));
            }
            if (!request.ABC_ANALYSIS_START_DATE.HasValue)
            {
                throw new BusinessException(string.Format(C.R("ABCAnalysisService_00006"), C.R("ABC_ANALYSIS_START_DATE")));
            }
            if (!request.ABC_ANALYSIS_END_DATE.HasValue)
            {
                throw new BusinessException(string.Format(C.R("ABCAnalysisService_00006"), C.R("ABC_ANALYSIS_END_DATE")));
            }
        }
    }
}
