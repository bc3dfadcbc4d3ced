using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    /// <summary>
    /// Needs both the provider bundle and the order detail rows; the bundle supplies the per-detail
    /// quantity and the inventory assigner.
    /// </summary>
    public interface IVasOrderStockupDataProvide
    {
        /// <summary>
        /// 传领料数据提供者
        /// </summary>
        /// <param name="provides"></param>
        void SetProvides(IVasOrderStockupDataProvides provides);

        /// <summary>
        /// 传增值工单单据明细
        /// </summary>
        /// <param name="details"></param>
        void SetProcessData(List<vas_order_detail> details);
    }
}
