/*
 * A code id and name pair; LotTemplateDetailConvertDTO lists these under one lot attribute.
 */
namespace SCM.WMS7.DTO.Interface
{
    public class LotAttributeDetail
    {
        public string CODE_ID { get; set; }
        public string CODE_NAME { get; set; }
    }
}
