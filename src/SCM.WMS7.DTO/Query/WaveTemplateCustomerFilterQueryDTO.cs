/*
 * Holds one filter row of a wave template, keyed by warehouse, template and a decimal LINE_ID,
 * with table, field, operator, value, group and logic as strings.
 */
namespace SCM.WMS7.DTO.Query
{
    public class WaveTemplateCustomerFilterQueryDTO
    {
        public decimal LINE_ID { get; set; }
        public string OPERATOR { get; set; }
        public string WAVE_FILTER_FIELD { get; set; }
        public string WAVE_FILTER_TABLE { get; set; }
        public string WAVE_FILTER_VALUE { get; set; }
        public string WAVE_GROUP { get; set; }
        public string WAVE_LOGIC { get; set; }
        public string WAVE_TEMPLATE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
