/*
 * Query fields for a production line: id, name, active flag, production and complete locations,
 * and PRODUCTION_SHIFT_UDF2.
 */
namespace SCM.WMS7.DTO.Query
{
    public class ProductionLineQueryDTO
    {
        public string COMPLETE_LOC { get; set; }
        public string IS_ACTIVE { get; set; }
        public string PRODUCTION_LINE_ID { get; set; }
        public string PRODUCTION_LINE_NAME { get; set; }
        public string PRODUCTION_LOC { get; set; }
        public string PRODUCTION_SHIFT_UDF2 { get; set; }
    }
}
