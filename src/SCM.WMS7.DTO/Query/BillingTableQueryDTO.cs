/*
 * Holds a table's name, English name, value table and that table's DTO name, all as strings.
 */
namespace SCM.WMS7.DTO.Query
{
    public class BillingTableQueryDTO
    {
        public string TABLE_NAME { get; set; }
        public string TABLE_NAME_EN { get; set; }
        public string VALUE_TABLE { get; set; }
        public string VALUE_TABLE_DTO { get; set; }
    }
}
