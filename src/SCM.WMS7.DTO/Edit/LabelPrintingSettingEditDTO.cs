/*
 * Holds one label printing setting keyed by an int ID. It has two OPERATOR text fields, each
 * paired with a nullable WEIGHT decimal, plus customer, trade type and template fields.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class LabelPrintingSettingEditDTO
    {
        public string CUSTOMER { get; set; }
        public int ID { get; set; }
        public string IS_STRAIGHT { get; set; }
        public string OPERATOR1 { get; set; }
        public string OPERATOR2 { get; set; }
        public string PRINT_TEMPLATE_ID { get; set; }
        public string TRADE_TYPE { get; set; }
        public decimal? WEIGHT1 { get; set; }
        public decimal? WEIGHT2 { get; set; }
    }
}
