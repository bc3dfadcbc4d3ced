/*
 * Extends the QC provider with two SetProcessData overloads, one for a single receipt detail and
 * one for a list.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// 预检的生成过程
    /// </summary>
    public interface IPreQcProcessProvider : IQcProcessProvider
    {
        void SetProcessData(receipt_detail receiptDetail);

        void SetProcessData(List<receipt_detail> receiptDetails);
    }
}
