/*
 * Describes a model open to batch edit: its id, DTO and type names, the table name with that
 * table's primary key, and a remark, all as strings.
 */
namespace SCM.WMS7.DTO.Query
{
    public class BatchEditModelQueryDTO
    {
        public string MODEL_DTO { get; set; }
        public string MODEL_ID { get; set; }
        public string PR_REMARK { get; set; }
        public string TABLE_NAME { get; set; }
        public string TABLE_PRIMARY_KEY { get; set; }
        public string TYPE_NAME { get; set; }
    }
}
