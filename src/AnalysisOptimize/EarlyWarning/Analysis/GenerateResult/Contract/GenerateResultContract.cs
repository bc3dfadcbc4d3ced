/*
 * Finds billing contracts that meet a contract warning line. The stored conditions select
 * contracts without change tracking. Each contract is then checked in memory by turning its
 * compare field into a number of days from now. The matches are mapped into
 * early_warning_result_contract rows.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Compare;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult.Contract
{
    /// <summary>
    /// 合约预警结果生成类
    /// </summary>
    public class GenerateResultContract : GenerateResultContractBase
    {
        CrudRepositoryBase repo;
        public GenerateResultContract(CrudRepositoryBase repo, CompareProcessor compareProcessor) : base(compareProcessor)
        {
            this.repo = repo;
        }

        protected override List<early_warning_result_contract> GenerateResult()
        {
            //获取当前预警规则下所有符合预警条件的业务数据
            var q = repo.GetQueryableByQuery<billing_contract>()
                 .Where(new QueryModel() { Items = this.Conditions })
                 .AsNoTracking();
            var datas = Filter(q);  //过滤需要生成预警结果的业务数据
            return WmsAutoMapper.Mapper.Map<List<early_warning_result_contract>>(datas);
        }

        /// <summary>
        /// 过滤需要生成预警结果的业务数据
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        List<billing_contract> Filter(IQueryable<billing_contract> query)
        {
            List<billing_contract> results = new List<billing_contract>();
            // Enumerating runs the query and checks every returned contract one at a time.
            foreach (var item in query)
            {
                if (IsMatch(item))  //判断业务数据是否满足预警条件，如果满足就会生成预警结果
                {
                    results.Add(item);
                }
            }
            return results;
        }

        /// <summary>
        /// 判断业务数据是否满足预警条件
        /// </summary>
        /// <param name="contract"></param>
        /// <returns></returns>
        bool IsMatch(billing_contract contract)
        {
            string compareVal = CompareProcessor.GetCompareVal(contract);
            if (!compareVal.IsDateTime())
            {
                return false;
            }
            // TimeSpan.Days counts whole days and drops the remainder, so a date 3 days 20 hours
            // ahead gives 3 and one 1.5 days past gives -1.
            int days = (compareVal.ToDateTime().Value - DateTime.Now).Days;
            // Thresholds here come only from the line's fixed values; without a
            // THRESHOLD_BEGIN_VALUE the pair is (null, null) and no contract matches.
            return CompareProcessor.IsMatch(days.ToString(), CompareProcessor.GetThresholdVal(null));
        }
    }
}
