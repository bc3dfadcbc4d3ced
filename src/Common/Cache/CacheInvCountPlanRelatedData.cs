/*
 * Holds one inventory count plan, chosen by the id given to Register. Get loads the plan with that
 * id and IS_ACTIVE "Y" on the first call and then reuses it. Before Register, or after Register
 * with an empty id, Get returns null without querying.
 */
using Quantum.Framework.ORM;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheInvCountPlanRelatedData : ICacheInvCountPlanRelatedData
    {
        protected CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CacheInvCountPlanRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        /// <summary>
        /// 盘点计划ID
        /// </summary>
        private string planId;
        /// <summary>
        /// 盘点计划
        /// </summary>
        private inv_count_plan plan;

        /// <summary>
        /// 是否已经注册缓存
        /// </summary>
        private bool IsRegistered => !string.IsNullOrEmpty(this.planId);

        /// <summary>
        /// 注册数据来源
        /// </summary>
        /// <param name="planId"></param>
        public void Register(string planId)
        {
            // An empty id always clears the plan, while a repeated non-empty id keeps it.
            // Register("A") twice keeps the cached plan, and a following Register("B") drops it.
            if (string.IsNullOrEmpty(planId) || planId != this.planId)
            {
                this.planId = planId;
                this.Reset();
            }
        }

        private void Reset()
        {
            this.plan = null;
        }

        public inv_count_plan Get()
        {
            if (this.plan != null)
            {
                return this.plan;
            }

            if (this.IsRegistered)
            {
                // If no active plan matches, plan stays null and each later Get queries again.
                this.plan = repo.Get<inv_count_plan>(x => x.INV_COUNT_PLAN_ID == this.planId && x.IS_ACTIVE == "Y", false);
            }

            return plan;
        }
    }
}
