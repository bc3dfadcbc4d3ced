// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.DynamicSearch.Model), which can't be had: declared from its uses in src/.
using System.Linq;
namespace Quantum.FrameWorkCore.EFEx.DynamicSearch.Model
{
    /// <summary>
    /// One condition of a dynamic search: a field, how it is compared and the value.
    /// Conditions that share an OrGroup are joined with OR; the groups and the ungrouped
    /// conditions are joined with AND. Prefix is the table alias used when the condition is
    /// written as SQL.
    /// </summary>
    public class ConditionItem
    {
        public ConditionItem()
        {
        }

        public ConditionItem(string field, QueryMethod method, object value)
        {
            Field = field;
            Method = method;
            Value = value;
        }

        /// <summary>An equal condition.</summary>
        public static ConditionItem Create(string field, object value)
        {
            return new ConditionItem(field, QueryMethod.Equal, value);
        }

        public static ConditionItem Create(string field, QueryMethod method, object value)
        {
            return new ConditionItem(field, method, value);
        }

        public string Field { get; set; }

        /// <summary>Same as Field (not serialized).</summary>
        [global::Newtonsoft.Json.JsonIgnore]
        [global::System.Text.Json.Serialization.JsonIgnore]
        public string ColumnName
        {
            get { return Field; }
            set { Field = value; }
        }

        /// <summary>Same as Field (not serialized).</summary>
        [global::Newtonsoft.Json.JsonIgnore]
        [global::System.Text.Json.Serialization.JsonIgnore]
        public string Name
        {
            get { return Field; }
            set { Field = value; }
        }

        public QueryMethod Method { get; set; }

        private object value;

        /// <summary>The value; a list of plain values sent as JSON is kept as a string array, the form the callers read.</summary>
        public object Value
        {
            get { return value; }
            set { this.value = value is global::Newtonsoft.Json.Linq.JArray array && array.All(t => t is global::Newtonsoft.Json.Linq.JValue) ? array.ToObject<string[]>() : value; }
        }

        public string OrGroup { get; set; }

        public string Prefix { get; set; }

        public override string ToString()
        {
            return $"{(string.IsNullOrEmpty(Prefix) ? "" : Prefix + ".")}{Field} {Method} {Value}";
        }
    }
}
