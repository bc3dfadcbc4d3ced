using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.DTO.Other
{
    /// <summary>
    /// A data-default rule with its details and settings, for the rule registered last.
    /// Register(id) names the rule; the Get methods read it from the database (subclasses cache).
    /// </summary>
    public abstract class DataDefaultRuleRelatedData
    {
        protected readonly CrudRepositoryBase repo;

        protected DataDefaultRuleRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo ?? throw new ArgumentNullException(nameof(repo));
        }

        /// <summary>The registered rule id.</summary>
        public string RuleId { get; set; }

        /// <summary>True when the last Register named another rule than before.</summary>
        public bool IsNewReister { get; set; }

        /// <summary>The registered rule's data, as set by SetData.</summary>
        public data_default_rule Rule { get; private set; }

        public List<data_default_rule_detail> Details { get; private set; } = new List<data_default_rule_detail>();

        public List<data_default_rule_setting> Settings { get; private set; } = new List<data_default_rule_setting>();

        public virtual void Register(string id)
        {
            IsNewReister = !string.Equals(RuleId, id, StringComparison.Ordinal);
            RuleId = id;
            if (IsNewReister)
            {
                Rule = null;
                Details = new List<data_default_rule_detail>();
                Settings = new List<data_default_rule_setting>();
            }
        }

        public virtual data_default_rule GetDataDefaultRule()
        {
            if (string.IsNullOrEmpty(RuleId)) return null;
            var id = RuleId;
            return repo.GetByQuery<data_default_rule>(n => n.DATA_DEFAULT_RULE_ID == id).FirstOrDefault();
        }

        public virtual List<data_default_rule_detail> GetDataDefaultRuleDetails()
        {
            if (string.IsNullOrEmpty(RuleId)) return new List<data_default_rule_detail>();
            var id = RuleId;
            return repo.GetByQuery<data_default_rule_detail>(n => n.DATA_DEFAULT_RULE_ID == id).OrderBy(n => n.LINE_ID).ToList();
        }

        public virtual List<data_default_rule_setting> GetDataDefaultRuleSettings()
        {
            if (string.IsNullOrEmpty(RuleId)) return new List<data_default_rule_setting>();
            var id = RuleId;
            return repo.GetByQuery<data_default_rule_setting>(n => n.DATA_DEFAULT_RULE_ID == id).OrderBy(n => n.LINE_ID).ToList();
        }

        /// <summary>Keeps the registered rule's data.</summary>
        public virtual void SetData(data_default_rule rule, List<data_default_rule_detail> details, List<data_default_rule_setting> settings)
        {
            Rule = rule;
            Details = details ?? new List<data_default_rule_detail>();
            Settings = settings ?? new List<data_default_rule_setting>();
        }
    }
}
