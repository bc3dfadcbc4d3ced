/*
 * Builds the list of SKUs to analyse from stock on hand. Init must run first to supply the
 * request, filter and rule. BuildDetails then pages through inventory rows with positive quantity,
 * reduces each page to distinct owner/SKU keys and collapses all pages into one line per SKU. The
 * lines carry only identifiers, with no quantities.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService.ABCAnalysisService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inv.ABCAnalysisProvide
{
    public class GeneralDetailByInvService : IABCAnalysisGeneralDetailService
    {
        CrudRepositoryBase repo;
        abc_rule rule;
        ABCExecuteAnalysisEditDTO request;
        QueryModel filter;

        public GeneralDetailByInvService(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }
        public void Init(ABCExecuteAnalysisEditDTO request, QueryModel filter, abc_rule rule)
        {
            this.request = request;
            this.filter = filter;
            this.rule = rule;
        }
        public List<abc_analysis_detail> BuildDetails()
        {
            CheckRequired();
            var allDetails = new List<abc_analysis_detail>();
            var param = new SearchParameters();
            // A SKU whose rows are split across pages shows up once per page here. IntervalMerge
            // removes those repeats at the end.
            param.PageInfo.PageSize = 10000;
            param.QueryModel = filter;
            // Only rows holding stock count, so a SKU with zero quantity everywhere yields no
            // line.
            param.QueryModel.Items.Add(
                new ConditionItem("INV_QTY", QueryMethod.GreaterThan, 0));
            while (true)
            {
                var data = repo.GetByPage<inv_lot_loc_lpn_case>(param, "", false).ToList();
                var details = data.GroupBy(n => new { n.OWNER_ID, n.SKU_ID, n.SKU_OWNER_ID }).Select(n => n.Key).
                    ToList().Select(n =>
                    new abc_analysis_detail
                    {
                        OWNER_ID = n.OWNER_ID,
                        SKU_ID = n.SKU_ID,
                        SKU_OWNER_ID = n.SKU_OWNER_ID,
                    }).ToList();
                allDetails.AddRange(details);
                // A short page ends the loop. When the last page holds exactly 10000 rows, one
                // more empty page is read before stopping.
                if (data.Count < param.PageInfo.PageSize)
                {
                    break;
                }
                param.PageInfo.CurrentPage++;
            }
            return IntervalMerge(allDetails);
        }

        /// <summary>
        /// 排除重复数据
        /// </summary>
        private List<abc_analysis_detail> IntervalMerge(List<abc_analysis_detail> allDetails)
        {
            // Groups on SKU and SKU owner only. If one SKU appears under two OWNER_IDs, only the
            // OWNER_ID read first is kept.
            return allDetails.GroupBy(n => new { n.SKU_ID, n.SKU_OWNER_ID }).Select(n => n.First()).ToList();
        }
        private void CheckRequired()
        {
            // Init must have set the request. A null or empty rule id fails with a localized
            // BusinessException.
            if (string.IsNullOrEmpty(request.ABC_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("ABCAnalysisService_00006"), C.R("ABC_RULE_ID")));
            }
        }
    }
}
