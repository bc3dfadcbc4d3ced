/*
 * Looks up sampling_ratio rows through the repository and offers the highest coefficient per
 * logical warehouse in two ways: as the rate of one warehouse, and as a running maximum that can
 * be drained. Register sets the warehouse filter, and Init sets the warehouse whose rate GetRate
 * returns. The ratio list is queried on the first read of Rates and then cached, so a Register
 * call after that read does not change it. GetMaxRate registers and picks the top entry, MaxData
 * names that entry's warehouse, and RemoveMaxData drops it so the next GetMaxRate returns the next
 * highest.
 */
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.SampledStrategy
{
    /// <summary>
    /// 抽检比率生成器
    /// </summary>
    public class SampledRateGenerate : ISampledRateGenerate, ISampledMaxRateGenerate<String>
    {
        /// <summary>
        /// 抽检比率
        /// </summary>
        public List<sampling_ratio> Rates
        {
            get
            {
                // Null means not yet queried. An empty list from the database is still cached and
                // is not queried again.
                if (rates == null)
                {
                    rates = GetRates(logicalWhIds);
                }
                return rates;
            }
        }

        private CrudRepositoryBase repo;
        private List<sampling_ratio> rates;
        private List<String> logicalWhIds;
        private String currentId;
        private sampling_ratio maxRate;

        /// <summary>
        /// 获取抽检比率
        /// </summary>
        /// <param name="logicalWhIds">null或者长度为0时，查询全部抽检比率</param>
        /// <returns></returns>
        private List<sampling_ratio> GetRates(List<String> logicalWhIds)
        {
            var query = repo.GetQueryableByQuery<sampling_ratio>();
            if (logicalWhIds != null && logicalWhIds.Count > 0)
            {
                query = query.Where(n => logicalWhIds.Contains(n.LOGICAL_WH_ID));
            }
            // Filtering runs in the query and grouping in memory. For example, rows WH1/5, WH1/20
            // and WH2/10 become WH1/20 and WH2/10, one row per warehouse with its largest
            // coefficient.
            return query.ToList().GroupBy(n => n.LOGICAL_WH_ID).Select(n => n.OrderByDescending(m => m.SAMPLING_RATIO_COEFFICIENT).First()).ToList();
        }

        /// <summary>
        /// 构造抽检比率生成器
        /// </summary>
        /// <param name="repo"></param>
        public SampledRateGenerate(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public void Register(List<string> logicalWhIds)
        {
            this.logicalWhIds = logicalWhIds;
        }

        public void Init(String logicalWhId)
        {
            currentId = logicalWhId;
        }

        /// <summary>
        /// 获取抽检比率
        /// </summary>
        /// <returns></returns>
        public int GetRate()
        {
            int rate = 0;
            // With no warehouse set by Init, the rate is 0, and a warehouse with no ratio row also
            // yields 0.
            if (string.IsNullOrEmpty(currentId))
            {
                return rate;
            }
            var result = Rates.FirstOrDefault(n => n.LOGICAL_WH_ID == currentId)?.SAMPLING_RATIO_COEFFICIENT;
            return result ?? 0;
        }

        public int GetMaxRate(List<string> data)
        {
            Register(data);
            // Picks from the cached list, so repeated calls keep returning the same entry until
            // RemoveMaxData takes it out.
            maxRate = Rates.OrderByDescending(n => n.SAMPLING_RATIO_COEFFICIENT).FirstOrDefault();
            var result = maxRate?.SAMPLING_RATIO_COEFFICIENT;
            return result ?? 0;
        }
        public void RemoveMaxData()
        {
            if (maxRate != null)
            {
                Rates.Remove(maxRate);
                maxRate = null;
            }
        }

        /// <summary>
        /// Valid only after GetMaxRate found a row and before RemoveMaxData clears maxRate, since
        /// it reads maxRate without a null check.
        /// </summary>
        public string MaxData => maxRate.LOGICAL_WH_ID;
    }
}
