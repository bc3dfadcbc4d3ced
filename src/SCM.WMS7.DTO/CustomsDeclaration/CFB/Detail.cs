/*
 * One receipt line: a nullable expected quantity and a nullable external line id, held as a
 * decimal.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.CFB
{
    public class Detail
    {
        public decimal? EXPECTED_QTY { get; set; }
        public decimal? EXTERNAL_LINE_ID { get; set; }
    }
}
