/*
 * Takes no input, so the implementer alone supplies the ReceiptDetailHistoryEditDTO list it
 * returns.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 构造收货历史【用于处理应用服务中的处理流程，构造操作数据】
    /// </summary>
    public interface IGenerateReceiptDetailHistoryProcess 
    {
        List<ReceiptDetailHistoryEditDTO> GetProcessData();
    }
}
