/*
 * Internal holder for one sampling inspection's entity rows: the QC record, receipt, vendor and
 * two lists of receipt details.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7
{
    class SamplingInspectionInformationWithCase
    {
        internal qc Qc { get; set; }

        internal receipt Receipt { get; set; }

        internal List<receipt_detail> AllReceiptDetails { get; set; }

        internal List<receipt_detail> ReceiptDetails { get; set; }

        internal vendor Vendor { get; set; }

    }
}
