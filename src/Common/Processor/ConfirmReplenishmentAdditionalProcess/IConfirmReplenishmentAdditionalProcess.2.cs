/*
 * Takes replenishment options through SetOptions, and Exceute runs extra work for one
 * replenishment and its inventory move pick details.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.ConfirmReplenishmentAdditionalProcess
{
    /// <summary>
    /// 补货任务执行附加处理器接口
    /// </summary>
    public interface IConfirmReplenishmentAdditionalProcess
    {
        void SetOptions(ReplenishmentOptions options);

        void Exceute(replenishment rep, List<inv_move_pick_detail> invMovePicks);
    }
}
