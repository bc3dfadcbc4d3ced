/*
 * Restricts allocation to locations, or location groups, whose count of distinct SKUs with
 * positive inventory compares as configured against a number. IsSwitchOn requires the type, a
 * positive quantity and an operator on the rule. AppendWhere validates the type and operator and
 * returns an SQL fragment starting with AND EXISTS. That fragment correlates with the outer
 * query's INV_LOT_LOC_LPN_CASE.LOC. Invalid settings yield an empty string, which adds no
 * condition.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.AllocateLocRestriction
{
    public class SkuCountRestriction : AllocateLocRestrictionAbstrator
    {
        /// <summary>
        /// The operator is spliced into SQL text, so only these comparison operators are accepted.
        /// </summary>
        private static readonly HashSet<string> AllowedOperators = new HashSet<string> { "=", "<>", "!=", ">", ">=", "<", "<=" };

        public override SCM.WMS7.DTO.Enum.AllocateLocRestriction Type => SCM.WMS7.DTO.Enum.AllocateLocRestriction.NUM_DIFFERENT_SKU_RESTRICTION;

        public SkuCountRestriction(IWmsWorkContext unity) : base(unity)
        {
        }

        public override bool IsSwitchOn()
        {
            if (string.IsNullOrEmpty(Rule.ALLOCATE_SKU_COUNT_TYPE))
            {
                return false;
            }
            // A missing or non-positive quantity turns the restriction off.
            if (Rule.ALLOCATE_SKU_COUNT_QTY.GetValueOrDefault() <= 0)
            {
                return false;
            }
            if (string.IsNullOrEmpty(Rule.ALLOCATE_SKU_COUNT_OPERATOR))
            {
                return false;
            }
            return true;
        }

        public override string AppendWhere()
        {
            AllocateSkuCountType type;
            // A type that does not parse to the enum adds no condition.
            if (!Enum.TryParse(Rule.ALLOCATE_SKU_COUNT_TYPE, out type))
            {
                return string.Empty;
            }
            if (Rule.ALLOCATE_SKU_COUNT_OPERATOR == null || !AllowedOperators.Contains(Rule.ALLOCATE_SKU_COUNT_OPERATOR.Trim()))
            {
                return string.Empty;
            }
            switch (type)
            {
                case AllocateSkuCountType.LOC_TYPE:
                    return AppendLocTypeWhere();
                case AllocateSkuCountType.LOC_GROUP_TYPE:
                    return AppendLocGroupTypeWhere();
                default:
                    break;
            }
            return string.Empty;

        }

        private string AppendLocTypeWhere()
        {
            var operatorStr = Rule.ALLOCATE_SKU_COUNT_OPERATOR;
            // Value is present here once IsSwitchOn has passed, which the builder checks before
            // keeping the restriction.
            var count = Rule.ALLOCATE_SKU_COUNT_QTY.Value;
            // Example: operator "<=" with quantity 2 keeps rows whose location holds at most two
            // distinct SKUs with INV_QTY above zero.
            return
                $@"AND EXISTS (
                SELECT 1
                FROM INV_LOT_LOC_LPN_CASE inv_group
                WHERE inv_group.LOC = INV_LOT_LOC_LPN_CASE.LOC
                AND inv_group.INV_QTY > 0
                GROUP BY inv_group.LOC
                HAVING COUNT(DISTINCT SKU_ID) {operatorStr} {count}) ";
        }


        /// <summary>
        /// Counts distinct SKUs across every location sharing the outer row location's LOC_GROUP,
        /// instead of within the single location.
        /// </summary>
        private string AppendLocGroupTypeWhere()
        {
            var operatorStr = Rule.ALLOCATE_SKU_COUNT_OPERATOR;
            var count = Rule.ALLOCATE_SKU_COUNT_QTY.Value;
            return
                $@"AND EXISTS (
                SELECT 1
                FROM INV_LOT_LOC_LPN_CASE inv_group
                INNER JOIN LOCATION inv_loc_group ON inv_group.LOC=inv_loc_group.LOC
                WHERE inv_loc_group.LOC_GROUP = (SELECT row_loc.LOC_GROUP FROM LOCATION row_loc WHERE row_loc.LOC = INV_LOT_LOC_LPN_CASE.LOC)
                AND inv_group.INV_QTY > 0
                GROUP BY inv_loc_group.LOC_GROUP
                HAVING COUNT(DISTINCT SKU_ID) {operatorStr} {count}) ";
        }
    }
}
