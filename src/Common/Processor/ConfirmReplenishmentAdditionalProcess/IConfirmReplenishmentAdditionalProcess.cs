/*
 * Extra processing for a confirmed replenishment. It is configured with ReplenishmentOptions and
 * run on the replenishment together with its inventory move pick details.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.ConfirmReplenishmentAdditionalProcess
{
    public interface IConfirmReplenishmentAdditionalProcess
    {
        void SetOptions(ReplenishmentOptions options);

        void Exceute(replenishment rep, List<inv_move_pick_detail> invMovePicks);
    }
}
