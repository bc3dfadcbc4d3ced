/*
 * Carries a production shift id and PRODUCTION_SHIFT_UDF1, both as text.
 */
namespace SCM.WMS7.DTO.Query
{
    public class ProductionShiftQueryDTO
    {
        public string PRODUCTION_SHIFT_ID { get; set; }
        public string PRODUCTION_SHIFT_UDF1 { get; set; }
    }
}
