/*
 * Extends IQcProcessProvider so QC data can be prepared from one receipt detail or from a list of
 * them.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inbound
{
    public interface IPreQcProcessProvider : IQcProcessProvider
    {
        void SetProcessData(receipt_detail receiptDetail);

        void SetProcessData(List<receipt_detail> receiptDetails);
    }
}
