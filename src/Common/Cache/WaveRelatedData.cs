/*
 * Lazily caches one wave's data for the current work context. Register sets WaveId and clears
 * every cache and filter. GetOrder, GetDetails, GetAllStatus and GetOrderIds load once and keep
 * their result, while GetVDetails and GetWaveOrderDatas query their views on every call, applying
 * any filters that are set. Tracking follows the unit of work: when it reports IsUsingNewTracking,
 * queries add AsNoTracking. A derived class can install preloaded rows through SetData after
 * Register.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Core;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.BatchInsert;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Outbound.Wave;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 波次相关的操作上下文相关数据
    /// ReSharper disable UseObjectOrCollectionInitializer
    /// </summary>
    public partial class WaveRelatedData : IWaveRelatedData
    {
        /// <summary>
        /// 用户上下文
        /// </summary>
        private readonly IWmsWorkContext unity;

        /// <summary>
        /// 数据访问
        /// </summary>
        private readonly CrudRepositoryBase repo;

        /// <summary>
        /// UnitOfWork 锁,标识是否使用 UnitOfWork 的缓存
        /// </summary>
        private readonly UnitOfWorkWrap<scmwmsContext> unitOfWork;

        public WaveRelatedData(IWmsWorkContext unity)
        {
            this.unity = unity;
            // The repository and the unit of work are taken from the work context once and shared
            // by all loads.
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        /// <summary>
        /// 波次
        /// </summary>
        private wave order;

        /// <summary>
        /// 波次明细
        /// </summary>
        private List<wave_detail> details;

        /// <summary>
        /// 波次状态
        /// </summary>
        private List<wave_status> status;

        /// <summary>
        /// 波次明细过滤条件
        /// </summary>
        private Expression<Func<v_shipping_detail_list, bool>> detailFilter;

        /// <summary>
        /// 波次明细动态搜索条件
        /// </summary>
        private QueryModel detailQueryFilter;

        /// <summary>
        /// 是否已加载订单
        /// </summary>
        private bool isLoadOrder;

        /// <summary>
        /// 出库指令集
        /// </summary>
        private List<string> orderIds;

        /// <summary>
        /// 波次出库指令过滤条件
        /// </summary>
        private Expression<Func<v_shipping_list, bool>> waveOrderFilter;

        /// <summary>
        /// 设置需要加载的波次
        /// </summary>
        public string WaveId { get; private set; }

        /// <summary>
        /// 数据是否已经跟踪
        /// </summary>
        protected bool IsNoTrackingData => unitOfWork.IsUsingNewTracking;

        /// <summary>
        /// 获取当前的出库单据
        /// </summary>
        public wave GetOrder()
        {
            // The flag lets a null result be cached too, so a missing wave is not queried again
            // until Reset.
            if (!isLoadOrder)
            {
                isLoadOrder = true;
                order = repo.Get<wave>(n => n.WAVE_ID == WaveId, IsNoTrackingData);
            }

            return order;
        }

        /// <summary>
        /// 获取波次出库订单明细
        /// </summary>
        /// <summary>
        /// The execution order of the wave's orders: each order's wave line number, that is the
        /// order in which it was added to the wave.
        /// </summary>
        public Dictionary<string, decimal> GetOrderSequence()
        {
            return GetDetails().Where(n => n.SHIPPING_ORDER_ID != null)
                .GroupBy(n => n.SHIPPING_ORDER_ID)
                .ToDictionary(g => g.Key, g => g.Min(n => n.LINE_ID ?? 0));
        }

        /// <summary>
        /// The detail list is cached after the first load even when it is empty. The detail filters
        /// do not apply to it.
        /// </summary>
        public List<wave_detail> GetDetails()
        {
            if (details.IsNotNull())
            {
                return details;
            }

            var queryable = repo.GetQueryableByQuery<wave_detail>(w => w.WAVE_ID == WaveId, false);

            if (IsNoTrackingData)
            {
                queryable = queryable.AsNoTracking();
            }

            details = queryable.ToList();
            return details;
        }

        /// <summary>
        /// 获取出库单据状态
        /// </summary>
        /// <param name="code">状态编码</param>
        public wave_status GetStatus(int code)
        {
            var ss = GetAllStatus();
            // A wave with no status rows returns null rather than throwing.
            if ((ss == null) || (ss.Count == 0))
            {
                return null;
            }

            // Unlike the value-added status, STATUS here is compared as an integer code.
            return ss.FirstOrDefault(n => n.STATUS == code);
        }

        /// <summary>
        /// 获取出库单据状态
        /// </summary>
        public List<wave_status> GetAllStatus()
        {
            if (status.IsNotNull())
            {
                return status;
            }

            var queryable = repo.GetQueryableByQuery<wave_status>(w => w.WAVE_ID == WaveId, false);
            if (IsNoTrackingData)
            {
                queryable = queryable.AsNoTracking();
            }

            status = queryable.ToList();
            return status;
        }

        /// <summary>
        /// 获取出库订单明细
        /// </summary>
        public List<v_shipping_detail_list> GetVDetails()
        {
            if (GetOrder().IsNull())
            {
                return new List<v_shipping_detail_list>();
            }

            // There is no cache here. The expression filter and the dynamic search conditions are
            // both applied, so a row must satisfy both.
            var queryable = repo.GetQueryableByQuery<v_shipping_detail_list>(n => n.WAVE_ID == WaveId, true);

            if (detailFilter.IsNotNull())
            {
                queryable = queryable.Where(detailFilter);
            }

            if (detailQueryFilter.IsNotNull())
            {
                queryable = queryable.Where(detailQueryFilter);
            }

            if (IsNoTrackingData)
            {
                queryable = queryable.AsNoTracking();
            }

            return queryable.ToList();
        }

        /// <summary>
        /// 获取波次出库订单
        /// </summary>
        public List<v_shipping_list> GetWaveOrderDatas()
        {
            if (GetOrder().IsNull())
            {
                return new List<v_shipping_list>();
            }

            var queryable = repo.GetQueryableByQuery<v_shipping_list>(n => n.WAVE_ID == WaveId, false);
            if (waveOrderFilter != null)
            {
                queryable = queryable.Where(waveOrderFilter);
            }

            if (IsNoTrackingData)
            {
                queryable = queryable.AsNoTracking();
            }

            return queryable.ToList();
        }

        /// <summary>
        /// 获取波次的所有出库指令编号
        /// </summary>
        /// <returns></returns>
        public List<string> GetOrderIds()
        {
            if (orderIds != null)
            {
                return orderIds;
            }

            if (GetOrder().IsNull())
            {
                return new List<string>();
            }

            // Gives one entry per detail row, so an order with two lines appears twice, and null
            // order IDs are kept.
            orderIds = repo.GetQueryableByQuery<wave_detail>(n => n.WAVE_ID == WaveId, false)
                .Select(n => n.SHIPPING_ORDER_ID)
                .ToList();
            return orderIds;
        }

        /// <summary>
        /// 设置加载的出库订单编号
        /// </summary>
        /// <param name="waveId">出库订单编号</param>
        public virtual void Register(string waveId)
        {
            // The same non-empty ID is a no-op. An empty ID always resets, and GetOrder then looks
            // up a wave by that empty ID.
            if (string.IsNullOrEmpty(waveId) || waveId != WaveId)
            {
                WaveId = waveId;
                Reset();
            }
        }

        /// <summary>
        /// 重置出库订单编号关联的数量
        /// </summary>
        private void Reset()
        {
            // Filters are cleared together with the data, so SetVDetailFiter must be called after
            // Register to take effect.
            isLoadOrder = false;

            // reset data cache
            order = null;
            details = null;
            status = null;

            // 重置动态条件
            detailFilter = null;
            detailQueryFilter = null;

            // reset data
            orderIds = null;
        }

        /// <summary>
        /// 设置出库订单明细过滤条件, 使用 过滤条件
        /// </summary>
        /// <param name="detailFilter">出库订单明细过滤条件</param>
        public void SetVDetailFiter(Expression<Func<v_shipping_detail_list, bool>> detailFilter)
        {
            this.detailFilter = detailFilter;
        }

        /// <summary>
        /// 设置出库订单明细过滤条件, 使用动态搜索条件
        /// </summary>
        /// <param name="detailFilter">出库订单明细过滤条件</param>
        public void SetVDetailFiter(QueryModel detailFilter)
        {
            this.detailQueryFilter = detailFilter;
        }

        /// <summary>
        /// 外部设置的数据.,, 与 WaveId 冲突
        /// </summary>
        /// <param name="order"></param>
        /// <param name="details"></param>
        protected void SetData(wave order = null, List<wave_detail> details = null)
        {
            this.order = order;
            // A null order leaves the flag false so GetOrder still queries, and null details let
            // GetDetails query. Statuses are left as Register reset them.
            this.isLoadOrder = order != null;
            this.details = details;
        }
    }
}
