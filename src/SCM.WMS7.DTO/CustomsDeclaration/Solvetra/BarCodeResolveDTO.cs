/*
 * Holds eleven string properties, all named RENVIREL_…_SC, as one flat record; each is a plain
 * auto-property with no default, so any field left unset stays null.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.Solvetra
{
    public class BarCodeResolveDTO
    {
        public string RENVIREL_BIGCLASS_SC { get; set; }
        public string RENVIREL_COLOR_SC { get; set; }
        public string RENVIREL_FEATURE_SC { get; set; }
        public string RENVIREL_LINE_SC { get; set; }
        public string RENVIREL_NUMBER_SC { get; set; }
        public string RENVIREL_PRODUCT_DATE_SC { get; set; }
        public string RENVIREL_SCLASS_SC { get; set; }
        public string RENVIREL_STATE_SC { get; set; }
        public string RENVIREL_TYPE_SC { get; set; }
        public string RENVIREL_USE_SC { get; set; }
        public string RENVIREL_VARSION_SC { get; set; }
    }
}
