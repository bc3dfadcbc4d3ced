/*
 * Preloads wave headers and wave details for a whole batch of wave IDs with one query per table,
 * then hands each wave's rows to the inherited per-wave cache when that wave is registered, so
 * switching between waves in the batch needs no further queries. Fill must run before Register for
 * the preloaded rows to be used. Register passes the cached header and detail list to SetData; a
 * wave missing from the batch gets nulls, and GetOrder and GetDetails then fall back to their own
 * repository queries.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 波次相关数据 Cache, 用于批量提升效率
    /// ReSharper disable UseCollectionExpression
    /// </summary>
    public class CacheWaveRelatedData : WaveRelatedData
    {
        /// <summary>
        /// 缓存的波次数据集
        /// </summary>
        private List<wave> allOrders;

        /// <summary>
        /// 数据仓库
        /// </summary>
        CrudRepositoryBase repo;

        /// <summary>
        /// 缓存的波次明细集
        /// K: 波次编号, V: 波次明细
        /// </summary>
        Dictionary<string, List<wave_detail>> allDetails;

        /// <summary>
        /// 创建去缓存实例
        /// </summary>
        public CacheWaveRelatedData(IWmsWorkContext unity, CrudRepositoryBase repo)
            : base(unity)
        {
            this.repo = repo;
        }

        /// <summary>
        /// 填充需要缓存的波次数据
        /// </summary>
        /// <param name="waveIds">波次编号集</param>
        /// <param name="orders">缓存波次主表数据</param>
        /// <param name="details">缓存波次明细数据</param>
        /// <param name="detailFilter">缓存波次明细数据过滤条件</param>
        public void Fill(List<string> waveIds,
            List<wave> orders = null,
            List<wave_detail> details = null,
            Expression<Func<wave_detail, bool>> detailFilter = null)
        {
            // With no IDs nothing is loaded and both caches stay null, so every later Register
            // falls back to per-wave queries.
            if (waveIds == null || waveIds.Count == 0)
            {
                return;
            }

            // 加载波次数据
            if (orders != null)
            {
                var queryable = repo.GetQueryableByQuery<wave>(n => waveIds.Contains(n.WAVE_ID), false);

                if (IsNoTrackingData)
                {
                    queryable = queryable.AsNoTracking();
                }

                orders.AddRange(queryable.ToList());
                // The caller's own list is kept as the cache, so rows the caller later adds to or
                // removes from it are seen by Register.
                this.allOrders = orders;
            }

            // 加载波次明细
            if (details != null)
            {
                var queryable = repo.GetQueryableByQuery<wave_detail>(n => waveIds.Contains(n.WAVE_ID), false);
                // The filter applies only to details; a wave whose rows are all filtered out gets
                // no dictionary key, so Register passes null and GetDetails then loads that wave's
                // details unfiltered.
                if (detailFilter != null)
                {
                    queryable = queryable.Where(detailFilter);
                }

                if (IsNoTrackingData)
                {
                    queryable = queryable.AsNoTracking();
                }

                details.AddRange(queryable.ToList());

                // For example, detail rows for waves W1, W1, W2 become {W1: 2 rows, W2: 1 row}.
                this.allDetails = details
                    .GroupBy(n => n.WAVE_ID)
                    .ToDictionary(n => n.Key, n=>n.ToList());
            }
        }

        /// <summary>
        /// 设置加载的出库订单编号
        /// </summary>
        /// <param name="waveId">出库订单编号</param>
        public override void Register(string waveId)
        {
            // 相同的跳过
            if (string.IsNullOrEmpty(waveId) || waveId == WaveId)
            {
                // Re-registering the current wave keeps its data. An empty ID is ignored here and
                // does not reach the base reset.
                return;
            }

            // The base call clears the previous wave's cache and filters before SetData installs
            // the preloaded rows.
            base.Register(waveId);

            // 设置数据
            SetData(allOrders?.FirstOrDefault(n => n.WAVE_ID == waveId),
                (allDetails == null || !allDetails.ContainsKey(waveId)) ? null : allDetails[waveId]);
        }
    }
}
