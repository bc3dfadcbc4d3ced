/*
 * Puts the pick-detail and stockup additional processes behind one
 * IConfirmReplenishmentAdditionalProcess. Options are forwarded to both, and both run on the same
 * replenishment and move pick details.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.ConfirmReplenishmentAdditionalProcess
{
    public class DefaultConfirmReplenishmentAdditionalProcess : IConfirmReplenishmentAdditionalProcess
    {
        private StockupConfirmReplenishmentAdditionalProcess stockupConfirmProcess;
        private PickDetailConfirmReplenishmentAdditionalProcess pickConfirmProcess;

        public DefaultConfirmReplenishmentAdditionalProcess(StockupConfirmReplenishmentAdditionalProcess stockupConfirmProcess, PickDetailConfirmReplenishmentAdditionalProcess pickConfirmProcess)
        {
            this.pickConfirmProcess = pickConfirmProcess;
            this.stockupConfirmProcess = stockupConfirmProcess;
        }

        public void SetOptions(ReplenishmentOptions options)
        {
            pickConfirmProcess.SetOptions(options);
            stockupConfirmProcess.SetOptions(options);
        }

        public void Exceute(replenishment rep, List<inv_move_pick_detail> invMovePicks)
        {
            // The pick-detail step runs first and the stockup step second, on the same arguments.
            pickConfirmProcess.Exceute(rep, invMovePicks);
            stockupConfirmProcess.Exceute(rep, invMovePicks);
        }
    }
}
