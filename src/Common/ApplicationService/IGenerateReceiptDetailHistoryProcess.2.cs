using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 组织收货历史过程
    /// </summary>
    public interface IGenerateReceiptDetailHistoryProcess
    {
        /// <summary>
        /// 组织收货历史数据
        /// </summary>
        /// <returns></returns>
        List<ReceiptDetailHistoryEditDTO> GetProcessData();
    }
}
