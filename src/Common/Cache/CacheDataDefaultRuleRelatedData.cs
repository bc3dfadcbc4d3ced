/*
 * Keeps per-instance dictionaries of data default rules, their details and their settings, keyed
 * by rule id, in front of the repository reads done by DataDefaultRuleRelatedData. The three
 * overridden getters answer from these dictionaries for the base's current RuleId. On a miss they
 * load through the base. Fill serves batches: it first copies cached entries into the caller's
 * lists and then queries only the ids still missing for each kind. Entries are only ever added,
 * never replaced or removed, so whatever is cached first for an id stays for the life of the
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 数据默认规则相关的缓存数据
    /// </summary>
    public class CacheDataDefaultRuleRelatedData : DataDefaultRuleRelatedData
    {
        /// <summary>
        /// One rule per rule id, filled by FillRules and GetDataDefaultRule.
        /// </summary>
        private Dictionary<string, data_default_rule> dataDefaultRules = null;
        /// <summary>
        /// Details grouped by rule id. An id gets an entry only when at least one detail row was
        /// found for it, so ids with no details are looked up again on every request.
        /// </summary>
        private Dictionary<string, List<data_default_rule_detail>> dataDefaultRuleDetails = null;
        /// <summary>
        /// Settings grouped by rule id, under the same rule as the details: ids without rows are
        /// never stored.
        /// </summary>
        private Dictionary<string, List<data_default_rule_setting>> dataDefaultRuleSettings = null;

        public CacheDataDefaultRuleRelatedData(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo) : base(repo)
        {
            dataDefaultRules = new Dictionary<string, data_default_rule>();
            dataDefaultRuleDetails = new Dictionary<string, List<data_default_rule_detail>>();
            dataDefaultRuleSettings = new Dictionary<string, List<data_default_rule_setting>>();
        }

        /// <summary>
        /// Appends to each non-null list the rows for the given ids, cached ones first and then
        /// freshly queried ones. A null list means that kind is neither read nor queried. Example:
        /// ids [A, B] with only A's rule cached puts A's rule in rules, then queries the rule for B
        /// alone, appends it and caches it. An id with no row in the database stays uncached, so it
        /// is queried again on the next call.
        /// </summary>
        public void Fill(List<string> ids, List<data_default_rule> rules = null, List<data_default_rule_detail> details = null, List<data_default_rule_setting> settings = null)
        {
            FillExists(ids, rules, details, settings);

            if (ids == null || ids.Count == 0)
            {
                return;
            }

            // Each query below uses only the ids not yet cached for that kind, because the trimmed
            // list in FillExists is local to that method.
            if (rules != null)
            {
                var missingIds = ids.Where(id => !dataDefaultRules.ContainsKey(id)).ToList();
                var newRules = repo.GetByQuery<data_default_rule>(n => missingIds.Contains(n.DATA_DEFAULT_RULE_ID));
                rules.AddRange(newRules);

                // Caching after the append lets the next Fill or getter find these rules without a
                // query.
                FillRules(newRules);
            }

            if (details != null)
            {
                var missingIds = ids.Where(id => !dataDefaultRuleDetails.ContainsKey(id)).ToList();
                var newDetails = repo.GetByQuery<data_default_rule_detail>(n => missingIds.Contains(n.DATA_DEFAULT_RULE_ID));
                details.AddRange(newDetails);

                FillRuleDetails(newDetails);
            }

            if (settings != null)
            {
                var missingIds = ids.Where(id => !dataDefaultRuleSettings.ContainsKey(id)).ToList();
                var newSettings = repo.GetByQuery<data_default_rule_setting>(n => missingIds.Contains(n.DATA_DEFAULT_RULE_ID));
                settings.AddRange(newSettings);

                FillRuleSettings(newSettings);
            }
        }

        /// <summary>
        /// Groups rows by rule id and caches each group unless the id already has an entry. In that
        /// case the new rows are dropped rather than merged.
        /// </summary>
        private void FillRuleSettings(List<data_default_rule_setting> datas)
        {
            if (datas == null || !datas.Any())
            {
                return;
            }

            var settingDictionary = datas.GroupBy(p => p.DATA_DEFAULT_RULE_ID).ToDictionary(k => k.Key, v => v.ToList());
            foreach (var key in settingDictionary)
            {
                if (!dataDefaultRuleSettings.ContainsKey(key.Key))
                {
                    dataDefaultRuleSettings.Add(key.Key, key.Value);
                }
            }
        }

        private void FillRuleDetails(List<data_default_rule_detail> datas)
        {
            if (datas == null || !datas.Any())
            {
                return;
            }

            var detailDictionary = datas.GroupBy(p => p.DATA_DEFAULT_RULE_ID).ToDictionary(k => k.Key, v => v.ToList());
            foreach (var key in detailDictionary)
            {
                if (!dataDefaultRuleDetails.ContainsKey(key.Key))
                {
                    dataDefaultRuleDetails.Add(key.Key, key.Value);
                }
            }
        }

        /// <summary>
        /// Caches each rule by id. A rule whose id is already cached, or a duplicate later in the
        /// same list, is skipped and the first one is kept.
        /// </summary>
        private void FillRules(List<data_default_rule> rules)
        {
            if (rules == null || !rules.Any())
            {
                return;
            }

            foreach (var rule in rules)
            {
                if (!dataDefaultRules.ContainsKey(rule.DATA_DEFAULT_RULE_ID))
                {
                    dataDefaultRules.Add(rule.DATA_DEFAULT_RULE_ID, rule);
                }
            }
        }

        /// <summary>
        /// Copies cached entries for each requested id into the caller's lists. An id that appears
        /// twice in ids is copied twice.
        /// </summary>
        private void FillExists(List<string> ids, List<data_default_rule> rules = null, List<data_default_rule_detail> details = null, List<data_default_rule_setting> settings = null)
        {
            if (ids == null || ids.Count == 0)
            {
                return;
            }

            foreach (var id in ids)
            {
                if (rules != null && dataDefaultRules.ContainsKey(id))
                {
                    rules.Add(dataDefaultRules[id]);
                }

                if (details != null && dataDefaultRuleDetails.ContainsKey(id))
                {
                    details.AddRange(dataDefaultRuleDetails[id]);
                }

                if (settings != null && dataDefaultRuleSettings.ContainsKey(id))
                {
                    settings.AddRange(dataDefaultRuleSettings[id]);
                }
            }

            ids = ids.Except(dataDefaultRules.Keys.ToList()).ToList();
        }

        /// <summary>
        /// 获取数据默认规则
        /// </summary>
        /// <returns></returns>
        public override data_default_rule GetDataDefaultRule()
        {
            if(dataDefaultRules.ContainsKey(base.RuleId))
            {
                return dataDefaultRules[base.RuleId];
            }

            // On a miss the base loads the rule. Only a non-null result is cached, so a rule that
            // does not exist is looked up again on each call.
            var data = base.GetDataDefaultRule();
            if (data != null && !dataDefaultRules.ContainsKey(base.RuleId))
            {
                dataDefaultRules.Add(base.RuleId, data);
            }

            return data;
        }

        /// <summary>
        /// 数据默认规则详细数据
        /// </summary>
        /// <returns></returns>
        public override List<data_default_rule_detail> GetDataDefaultRuleDetails()
        {
            if(dataDefaultRuleDetails.ContainsKey(base.RuleId))
            {
                return dataDefaultRuleDetails[base.RuleId];
            }

            // A null or empty result is returned to the caller but not stored.
            var data = base.GetDataDefaultRuleDetails();
            if(data != null && data.Any() && !dataDefaultRuleDetails.ContainsKey(base.RuleId))
            {
                dataDefaultRuleDetails.Add(base.RuleId, data);
            }

            return data;
        }

        /// <summary>
        /// 所有业务场景设置
        /// </summary>
        /// <returns></returns>
        public override List<data_default_rule_setting> GetDataDefaultRuleSettings()
        {
            if(dataDefaultRuleSettings.ContainsKey(base.RuleId))
            {
                return dataDefaultRuleSettings[base.RuleId];
            }

            // As with details, an empty settings list is handed back without being cached.
            var data = base.GetDataDefaultRuleSettings();
            if (data != null && data.Any() && !dataDefaultRuleSettings.ContainsKey(base.RuleId))
            {
                dataDefaultRuleSettings.Add(base.RuleId, data);
            }

            return data;
        }

        /// <summary>
        /// 注册数据默认规则id
        /// </summary>
        /// <param name="id"></param>
        public override void Register(string id)
        {
            // The getters below key on base.RuleId, so base.Register must run before them.
            base.Register(id);

            if (!base.IsNewReister || string.IsNullOrEmpty(id))
            {
                return;
            }

            // The three getters serve from the cache where they can, so registering an id already
            // seen needs no query. Their results reach the base in a single call.
            base.SetData(GetDataDefaultRule(), GetDataDefaultRuleDetails(), GetDataDefaultRuleSettings());
        }
    }
}
