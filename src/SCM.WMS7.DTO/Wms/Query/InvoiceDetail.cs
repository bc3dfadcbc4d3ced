/*
 * Holds one invoice detail line; its three numeric fields are double, not decimal, so values such
 * as 0.1 are stored inexactly.
 */
namespace SCM.WMS7.DTO.Wms.Query
{
    public class InvoiceDetail
    {
        public string DW { get; set; }
        public string GGXH { get; set; }
        public double SL { get; set; }
        public string SPBM { get; set; }
        public double XMJSHJ { get; set; }
        public string XMMC { get; set; }
        public double XMSL { get; set; }
    }
}
