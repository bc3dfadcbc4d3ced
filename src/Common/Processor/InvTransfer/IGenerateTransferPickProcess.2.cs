/*
 * Returns generated transfer pick details grouped in lists under their inv_transfer_detail key.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.InvTransfer
{
    public interface IGenerateTransferPickProcess
    {
        /// <summary>
        /// 获取处理后数据
        /// </summary>
        /// <returns></returns>
        Dictionary<inv_transfer_detail, List<inv_transfer_pick_detail>> GetProcessData();
    }
}
