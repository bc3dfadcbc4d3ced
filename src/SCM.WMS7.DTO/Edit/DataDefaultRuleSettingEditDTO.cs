/*
 * Describes one field setting of a data default rule: the target table and field, the source table
 * and field a value may come from, a default value, and flags that control how the value is set.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class DataDefaultRuleSettingEditDTO
    {
        public string DATA_DEFAULT_RULE_ID { get; set; }
        public string FIELD_NAME { get; set; }
        public string FIELD_TABLE { get; set; }
        public string FROM_FIELD_NAME { get; set; }
        public string FROM_FIELD_TABLE { get; set; }
        public string FROM_TABLE_NAME { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// LINE_ID here is an int, unlike the decimal line IDs on the other rule DTOs.
        /// </summary>
        public int LINE_ID { get; set; }
        public string TABLE_NAME { get; set; }
        public string DEFAULT_VALUE { get; set; }
        public string IS_FORCE_SET_VALUE { get; set; }
        public string IS_SET_DEFAULT_VALUE { get; set; }
    }
}
