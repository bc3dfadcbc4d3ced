// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI), which can't be had: one row of a
// filter rule as the rule editor stores it (field, operator, value, group and logic), turned into SQL by QtRuleSet.
namespace Quantum.FrameWorkCore.WebUI
{
    public class RuleSetValue
    {
        /// <summary>Order of the row in the rule.</summary>
        public int SortId { get; set; }

        /// <summary>The field (column, or table.column) the row tests.</summary>
        public string FiledValue { get; set; }

        /// <summary>The operator: ==, &lt;&gt;, &gt;, &lt;, ≥, ≤, ⊂ (contains), ⊄ (does not contain), IN, NOTIN / NI.</summary>
        public string Op { get; set; }

        /// <summary>The value; for IN / NOTIN a comma-separated list.</summary>
        public string Val { get; set; }

        /// <summary>The group: rows that follow each other with the same group are put in one bracket.</summary>
        public string Group { get; set; }

        /// <summary>How the row joins the one before it: AND (default) or OR.</summary>
        public string Logic { get; set; }

        /// <summary>The field, under its other name (the same as FiledValue).</summary>
        public string Field { get => FiledValue; set => FiledValue = value; }

        /// <summary>The operator as an enum member (its name, e.g. Equal, In, Between); when set it is used in place of Op.</summary>
        public global::System.Enum Method { get; set; }

        /// <summary>The value, under its other name (the same as Val).</summary>
        public string Value { get => Val; set => Val = value; }

        /// <summary>The upper bound of a Between row.</summary>
        public string Value2 { get; set; }

        /// <summary>Use the field as written: no renaming by the field map and no table alias.</summary>
        public bool IsIgnoreParseField { get; set; }
    }
}
