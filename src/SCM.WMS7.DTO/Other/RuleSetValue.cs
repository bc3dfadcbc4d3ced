namespace SCM.WMS7.DTO.Other
{
    /// <summary>
    /// One attribute of a rule set: the table and field it reads, the lot attribute it maps to and
    /// its flags (ConstraintExtenstions.ToRuleSetAttributeValue).
    /// </summary>
    public class RuleSetValue
    {
        public string tableName { get; set; }

        public string tableField { get; set; }

        public string lotAttrField { get; set; }

        public string isreplace { get; set; }

        public string isactive { get; set; }
    }
}
