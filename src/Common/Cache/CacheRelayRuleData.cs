/*
 * Caches one relay rule set and its detail rows for the registered rule id, loading each lazily
 * from the repository on first request. Register sets the id and clears both caches when the id
 * changes or is null or empty. Until an id is registered, the getters query nothing and return
 * whatever is cached, which is null after a reset.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FxCore;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 波次规则缓存，同时也是一个IO代理
    /// </summary>
    public class CacheRelayRuleData
    {

        #region 逐层递进字段
        /// <summary>
        /// 波次规则id
        /// </summary>
        public string RelayRuleId { get; private set; }
        #endregion

        #region 被注册

        /// <summary>
        /// 是否已经被注册
        /// </summary>
        public bool IsRegistered => !string.IsNullOrEmpty(RelayRuleId);

        /// <summary>
        /// 被注册
        /// </summary>
        /// <param name="relayRuleId"></param>
        public void Register(string relayRuleId)
        {
            //如果没有赋值或者破坏了原来的值，则重置
            if (string.IsNullOrEmpty(relayRuleId) || relayRuleId != RelayRuleId)
            {
                RelayRuleId = relayRuleId;
                // Reset runs after the new id is stored, so the next getter call reloads for that
                // id. Registering the same non-empty id again skips this and keeps the cached
                // data.
                Reset();
            }

        }

        #endregion

        #region  重置

        /// <summary>
        /// 重置
        /// </summary>
        private void Reset()
        {
            relayRule = null;
            relayRuleDetails = null;
        }

        #endregion
        #region  仓库波次规则
        /// <summary>
        /// 仓储对象
        /// </summary>
        protected CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CacheRelayRuleData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }
        private relay_rule_set relayRule; 
        public relay_rule_set GetRelayRule()
        {
            // A null lookup result is not kept as a cached value, so each call queries again until
            // a row is found.
            if (relayRule != null)
                return relayRule;
            if (IsRegistered)
                relayRule = repo.GetByID<relay_rule_set>(RelayRuleId);
            return relayRule;

        }
        #endregion

        #region  仓库波次规则子表

        /// <summary>
        /// 波次规则子表
        /// </summary>
        private List<relay_rule_set_detail> relayRuleDetails;
        /// <summary>
        /// 获取波次规则字表
        /// </summary>
        /// <returns></returns>
        public List<relay_rule_set_detail> GetRelayRuleDetails()
        {
            // An empty list counts as not cached, so a rule with no detail rows is queried again
            // on every call.
            if (relayRuleDetails != null && relayRuleDetails.Any())
                return relayRuleDetails;
            // Details are filtered by the registered id and ordered by SORT_ID ascending.
            if (IsRegistered)
                relayRuleDetails = repo.GetQueryableByQuery<relay_rule_set_detail>(n => n.RELAY_RULE_SET_ID == RelayRuleId, false).OrderBy(n => n.SORT_ID).ToList();
            return relayRuleDetails;

        }
        #endregion


    }
}
