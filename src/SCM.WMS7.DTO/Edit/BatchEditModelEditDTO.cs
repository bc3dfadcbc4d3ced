/*
 * Names a model open to batch editing: its DTO, table, primary key, type name, ID and a remark,
 * all as strings.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class BatchEditModelEditDTO
    {
        public string MODEL_DTO { get; set; }
        public string PR_REMARK { get; set; }
        public string TABLE_NAME { get; set; }
        public string TABLE_PRIMARY_KEY { get; set; }
        public string TYPE_NAME { get; set; }
        public string MODEL_ID { get; set; }
    }
}
