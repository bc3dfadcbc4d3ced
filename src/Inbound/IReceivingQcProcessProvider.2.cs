/*
 * Adds to the base QC provider a SetProcessData that takes receipt_detail_history rows.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// 抽检的生成过程
    /// </summary>
    public interface IReceivingQcProcessProvider : IQcProcessProvider
    {
        void SetProcessData(List<receipt_detail_history> datas);
    }
}
