using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.InvTransfer
{
    /// <summary>
    /// 有关编辑转换后的预确认处理
    /// </summary>
    public interface IConfirmPreProcess
    {
        /// <summary>
        /// 编辑完成后处理
        /// </summary>
        /// <param name="processDatas"></param>
        void Exceute(Dictionary<inv_transfer_detail, List<inv_transfer_pick_detail>> processDatas);
    }
}
