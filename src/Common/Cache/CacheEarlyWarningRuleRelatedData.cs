/*
 * Caches an early warning rule and its detail and notice lines for one registered rule id.
 * Register clears the rule and both lists when the id changes or is empty, and the rule and the
 * lists load from the repository on first request. GetDetail and GetNotice each remember the last
 * single line they returned, keyed by GUID. They search the loaded list when it has entries and
 * otherwise fetch that GUID from the repository.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheEarlyWarningRuleRelatedData : ICacheEarlyWarningRuleRelatedData
    {
        protected CrudRepositoryBase repo;
        public string RuleId { get; private set; }
        private early_warning_rule rule;
        private early_warning_rule_detail detail;
        private early_warning_rule_notice notice;
        private List<early_warning_rule_detail> details;
        private List<early_warning_rule_notice> notices;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CacheEarlyWarningRuleRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        private bool IsRegistered
        {
            get
            {
                return !string.IsNullOrEmpty(RuleId);
            }
        }

        public void Register(string ruleId)
        {
            if (string.IsNullOrEmpty(ruleId) || ruleId != RuleId)
            {
                this.RuleId = ruleId;
                this.Reset();
            }
        }

        private void Reset()
        {
            this.rule = null;
            this.details = null;
            this.notices = null;
        }

        public early_warning_rule Get()
        {
            if (rule != null)
                return rule;

            if (IsRegistered)
            {
                rule = repo.Get<early_warning_rule>(x => x.EARLY_WARNING_RULE_ID == RuleId);
            }

            return rule;
        }

        public early_warning_rule_detail GetDetail(string guid)
        {
            // Reset leaves this memo alone; it is reused only when the same GUID is asked for
            // again.
            if(detail != null && detail.GUID == guid)
                return detail;

            // When the loaded list lacks the GUID the result is null with no repository fallback;
            // when no list is loaded, the line is fetched by GUID alone, not limited to the
            // registered rule.
            if(!details.IsEmpty())
                detail = details.FirstOrDefault(n => n.GUID == guid);
            else
                detail = repo.GetByID<early_warning_rule_detail>(guid);

            return detail;
        }


        public early_warning_rule_notice GetNotice(string guid)
        {
            if (notice != null && notice.GUID == guid)
                return notice;

            if(!notices.IsEmpty())
                notice = notices.FirstOrDefault(n => n.GUID == guid);
            else
                notice = repo.GetByID<early_warning_rule_notice>(guid);
            return notice;
        }

        public List<early_warning_rule_detail> GetDetails()
        {
            // An empty result is not kept as a hit, so a rule with no lines queries again on every
            // call; lines come back ordered by LINE_ID, and GetNotices follows the same pattern.
            if (!details.IsEmpty())
                return details;

            if (IsRegistered)
            {
                details = repo.GetQueryableByQuery<early_warning_rule_detail>(n => n.EARLY_WARNING_RULE_ID == RuleId)
                    .OrderBy(n => n.LINE_ID).ToList();
            }

            return details;
        }

        public List<early_warning_rule_notice> GetNotices()
        {
            if (!notices.IsEmpty())
                return notices;

            if (IsRegistered)
            {
                notices = repo.GetQueryableByQuery<early_warning_rule_notice>(n => n.EARLY_WARNING_RULE_ID == RuleId)
                    .OrderBy(n => n.LINE_ID).ToList();
            }

            return notices;
        }
    }
}
