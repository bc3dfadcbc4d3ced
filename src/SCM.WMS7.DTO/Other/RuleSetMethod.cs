namespace SCM.WMS7.DTO.Other
{
    /// <summary>
    /// The operator of a rule row (task_assign_rule_filter.OPERATE_METHOD holds its number); the
    /// member name is the operator QtRuleSet writes into the SQL condition.
    /// </summary>
    public enum RuleSetMethod
    {
        Equal,
        NotEqual,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,
        Contains,
        NotContains,
        In,
        NotIn,
        Between,
    }
}
