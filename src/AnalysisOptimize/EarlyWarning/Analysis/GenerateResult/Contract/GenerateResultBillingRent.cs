/*
 * Flags rent billing rows that fall due within a rule line's threshold. GenerateResult loads the
 * billing_rent rows that match the line's conditions without tracking. Filter then walks them in
 * memory and keeps those IsMatch accepts. The kept rows are mapped to contract results, which the
 * base class then tags with the rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Compare;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult.Contract
{
    /// <summary>
    /// 1.6	租金明细到期预警
    /// </summary>
    public class GenerateResultBillingRent : GenerateResultContractBase
    {
        private CrudRepositoryBase repo;

        public GenerateResultBillingRent(CrudRepositoryBase repo, CompareProcessor compareProcessor)
            : base(compareProcessor)
        {
            this.repo = repo;
        }

        protected override List<early_warning_result_contract> GenerateResult()
        {
            var query = repo.GetQueryableByQuery<billing_rent>().Where(new QueryModel()
            {
                Items = Conditions
            }, "").AsNoTracking();
            var contracts = Filter(query);
            return WmsAutoMapper.Mapper.Map<List<early_warning_result_contract>>(contracts);
        }

        private List<billing_rent> Filter(IQueryable<billing_rent> query)
        {
            var invs = new List<billing_rent>();
            // Enumerating the query runs it against the database, and the matching then happens
            // row by row in memory.
            foreach (var contract in query)
            {
                if (IsMatch(contract))
                {
                    invs.Add(contract);
                }
            }
            return invs;
        }

        /// <summary>
        /// 根据预警规则，判断当前数据是否满足预警条件
        /// </summary>
        private bool IsMatch(billing_rent contract)
        {
            var val = CompareProcessor.GetCompareVal(contract);
            if (!val.IsDateTime())
            {
                return false;
            }
            // Days truncates toward zero, so a due date 10.7 days ahead gives 10 and one half a
            // day past gives 0, not -1. A rent row has no sku, so the threshold is read with null.
            var totalDays = (val.ToDateTime().Value - DateTime.Now).Days;
            return CompareProcessor.IsMatch(totalDays.ToString(), CompareProcessor.GetThresholdVal(null));
        }
    }
}
