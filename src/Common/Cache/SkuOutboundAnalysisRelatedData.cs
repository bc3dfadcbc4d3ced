/*
 * Caches one sku_outbound_analysis order for the registered id, together with its detail rows and
 * status rows. Each part is loaded lazily on its first getter call and kept until Reset runs or
 * another id is registered. GetStatus(int) searches the cached status list, which is sorted by
 * SEQ_NO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Udf;

namespace SCM.WMS7.Service.Common.Cache
{
    public class SkuOutboundAnalysisRelatedData : ISkuOutboundAnalysisRelatedData
    {
        /// <summary>
        /// 处理单项仓储
        /// </summary>
        protected CrudRepositoryBase repo;
        /// <summary>
        /// 处理单
        /// </summary>
        private sku_outbound_analysis order;
        /// <summary>
        /// 处理单详情
        /// </summary>
        private List<sku_outbound_analysis_detail> details;
        /// <summary>
        /// 处理单状态
        /// </summary>
        private List<sku_outbound_analysis_status> status;

        #region 基本属性 
        /// <summary>
        /// 处理单号
        /// </summary>
        public string OrderId { get; private set; }
        /// <summary>
        /// 当前订单已注册
        /// </summary>
        private bool IsRegistered => !string.IsNullOrEmpty(this.OrderId);
        #endregion 

        public SkuOutboundAnalysisRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public virtual void Register(string orderId)
        {
            // Registering the same non-empty id is a no-op, so the cached data survives. A null or
            // empty id always resets.
            if (!String.IsNullOrEmpty(orderId) && OrderId == orderId)
            {
                //不需重复重复注册
                return;
            }

            Reset();

            OrderId = orderId;
        }

        /// <summary>
        /// Public, so callers can force a reload for the current id without registering it again.
        /// </summary>
        public void Reset()
        {
            order = null;
            details = null;
            status = null;
        }

        public sku_outbound_analysis GetOrder()
        {
            if (order != null)
            {
                return order;
            }

            if (IsRegistered)
            {
                order = this.repo.GetByID<sku_outbound_analysis>(this.OrderId);
            }
            return order;
        }

        public List<sku_outbound_analysis_detail> GetDetails()
        {
            if (details != null)
            {
                return details;
            }
            if (IsRegistered)
            {
                details = this.repo.GetByQuery<sku_outbound_analysis_detail>(
                    x => x.SKU_OUTBOUND_ANALYSIS_ID == this.OrderId);
            }
            // Never returns null: an unregistered instance gets an empty list, which is not
            // cached.
            return details ?? new List<sku_outbound_analysis_detail>();
        }

        public List<sku_outbound_analysis_status> GetStatus()
        {
            if (status != null)
            {
                return status;
            }
            if (IsRegistered)
            {
                // Sorted by SEQ_NO, so GetStatus(int) returns the first row with the given STATUS
                // in that order.
                status = this.repo.GetQueryableByQuery<sku_outbound_analysis_status>(x => x.SKU_OUTBOUND_ANALYSIS_ID == OrderId, false)
                    .OrderBy(n => n.SEQ_NO).ToList();
            }
            // Returns null when no id is registered, unlike GetDetails.
            return status;
        }

        public sku_outbound_analysis_status GetStatus(int step)
        {
            var status = GetStatus();
            if (status.IsEmpty())
            {
                return null;
            }
            return status.FirstOrDefault(n => n.STATUS == step);
        }
    }
}
