/*
 * Extends IQcProcessProvider so QC data can be prepared from receipt detail history rows.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inbound
{
    public interface IReceivingQcProcessProvider : IQcProcessProvider
    {
        void SetProcessData(List<receipt_detail_history> datas);
    }
}
