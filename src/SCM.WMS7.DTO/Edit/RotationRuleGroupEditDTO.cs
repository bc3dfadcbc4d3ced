/*
 * One grouping line of a rotation rule: a GROUP_FIELD in TABLE_NAME, plus the inventory filters
 * that go with it.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class RotationRuleGroupEditDTO
    {
        public string GROUP_FIELD { get; set; }
        /// <summary>
        /// Typed with the Query filter DTO rather than an Edit type, and null until it is assigned.
        /// </summary>
        public List<SCM.WMS7.DTO.Query.RotationRuleGroupInvFilterQueryDTO> InvFilter { get; set; }
        public decimal LINE_ID { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public string TABLE_NAME { get; set; }
    }
}
