/*
 * Holds an invoice header made of the abbreviated string fields below, a JSHJ amount typed as a
 * double, and an Items list of InvoiceDetail lines.
 */
using SCM.WMS7.DTO.Wms.Query;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class InvoiceTitle
    {
        public string BZ { get; set; }
        public string FPLX { get; set; }
        public string FPQQLSH { get; set; }
        public string GMF_DZDH { get; set; }
        public string GMF_MC { get; set; }
        public string GMF_NSRSBH { get; set; }
        public string GMF_YHZH { get; set; }
        /// <summary>
        /// Items has no initializer, so it stays null until a list is assigned.
        /// </summary>
        public List<InvoiceDetail> Items { get; set; }
        public double JSHJ { get; set; }
        public string KPR { get; set; }
        public string ORGCODE { get; set; }
        public string XSF_MC { get; set; }
        public string XSF_NSRSBH { get; set; }
    }
}
