/*
 * Edits a whole packing rule (owner, REVIEW_PACKING_RULE_ID and active flag) together with its
 * constraint and effect filter lists, whose rows also carry a REVIEW_PACKING_RULE_ID.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReviewPackingRuleEditDTO
    {
        /// <summary>
        /// Nothing here creates either list, so both start null and anyone reading them must allow
        /// for that.
        /// </summary>
        public List<ReviewPackingConstraintFilterEditDTO> CONSTRAINT_FILTERS { get; set; }
        public List<ReviewPackingEffectFilterEditDTO> EFFECT_FILTERS { get; set; }
        public string OWNER_ID { get; set; }
        public string REVIEW_PACKING_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
