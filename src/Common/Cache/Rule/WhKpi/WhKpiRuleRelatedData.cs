/*
 * Caches one KPI rule with its deduct point and time effectiveness rows for the registered rule
 * id. The list getters load all rows once and reuse them. The single-row getters search the cached
 * list when it is present and otherwise query by rule id and GUID. SetData lets a caller supply
 * preloaded rows, and Reset clears both lists together with the base rule data.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache.Rule.WhKpi
{
    public class WhKpiRuleRelatedData : RuleRelatedDataBase<wh_kpi_rule>, IWhKpiRuleRelatedData
    {
        protected List<wh_kpi_rule_deduct_point> deductPoints;
        protected List<wh_kpi_rule_time_effectiveness> timeEffectiveness;
        public WhKpiRuleRelatedData(CrudRepositoryBase repo) : base(repo)
        {
        }

        protected override string RuleIdField => "KPI_RULE_ID";

        public List<wh_kpi_rule_deduct_point> GetDeductPoints()
        {
            // Only null means not loaded, so a loaded empty list is reused rather than queried
            // again.
            if (deductPoints != null)
            {
                return deductPoints;
            }
            deductPoints = repo.GetByQuery<wh_kpi_rule_deduct_point>(w => w.KPI_RULE_ID == RuleId);
            return deductPoints;

        }
        public wh_kpi_rule_deduct_point GetDeductPoint(string guId)
        {
            wh_kpi_rule_deduct_point rule = null;
            // The cache is searched first, so a row supplied through SetData or already loaded
            // costs no query. A GUID missing from the cache still triggers one query and may
            // return null.
            if (deductPoints!=null)
            {
                rule = deductPoints.FirstOrDefault(f => f.GUID == guId);
            }
            if (rule==null)
            {
                rule = repo.Get<wh_kpi_rule_deduct_point>(a => a.KPI_RULE_ID == RuleId && a.GUID == guId);
            }
            return rule;
        }

        public List<wh_kpi_rule_time_effectiveness> GetTimeEffectiveness()
        {
            if (timeEffectiveness != null)
            {
                return timeEffectiveness;
            }
            timeEffectiveness = repo.GetByQuery<wh_kpi_rule_time_effectiveness>(w => w.KPI_RULE_ID == RuleId);
            return timeEffectiveness;

        }
        public wh_kpi_rule_time_effectiveness GetTimeEffectiveness(string guId)
        {
            wh_kpi_rule_time_effectiveness rule = null;
            if (timeEffectiveness != null)
            {
                rule = timeEffectiveness.FirstOrDefault(f => f.GUID == guId);
            }
            // Falls back to the repository the same way when the cache lacks the GUID.
            if (rule == null)
            {
                rule = repo.Get<wh_kpi_rule_time_effectiveness>(a => a.KPI_RULE_ID == RuleId && a.GUID == guId);
            }
            return rule;
        }

        /// <summary>
        /// Null lists mean not cached, so the matching getters query the repository on their next
        /// call.
        /// </summary>
        protected void SetData(wh_kpi_rule order = null, List<wh_kpi_rule_deduct_point> deductPoints = null, List<wh_kpi_rule_time_effectiveness> timeEffectiveness = null)
        {
            base.SetData(order);
            this.deductPoints = deductPoints;
            this.timeEffectiveness = timeEffectiveness;
        }
        /// <summary>Drops what is cached for the registered rule, so the next reads load it again.</summary>
        public void Refresh()
        {
            Reset();
        }

        protected override void Reset()
        {
            base.Reset();
            deductPoints = null;
            timeEffectiveness = null;
        }
    }
}
