/*
 * Holds one label printing setting keyed by an int ID: customer, trade type, print template, a
 * straight flag, and two operator and weight pairs, with the weights kept as strings.
 */
namespace SCM.WMS7.DTO.Query
{
    public class LabelPrintingSettingQueryDTO
    {
        public string CUSTOMER { get; set; }
        public int ID { get; set; }
        public string IS_STRAIGHT { get; set; }
        public string OPERATOR1 { get; set; }
        public string OPERATOR2 { get; set; }
        public string PRINT_TEMPLATE_ID { get; set; }
        public string TRADE_TYPE { get; set; }
        public string WEIGHT1 { get; set; }
        public string WEIGHT2 { get; set; }
    }
}
