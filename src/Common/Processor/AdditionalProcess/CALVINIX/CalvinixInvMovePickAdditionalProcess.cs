/*
 * Inventory-move pick variant whose Exceute only calls InvMove on the pick details and does not
 * call the base Exceute.
 */
using System.Collections.Generic;

using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess.CALVINIX
{
    public class CalvinixInvMovePickAdditionalProcess : InvMovePickAdditionalProcess
    {
        public CalvinixInvMovePickAdditionalProcess(IInvMoveConfirmService invMoveService, CacheLotData lotData, Quantum.Framework.IWmsWorkContext unity) 
            : base(invMoveService, lotData, unity)
        {

        }

        public override void Exceute(List<shipping_pick_detail> data)
        {
            this.InvMove(data);
        }

        /// <summary>
        /// Empty override, so whatever the base class does in CheckLocSame doesn't run for this
        /// variant.
        /// </summary>
        public override void CheckLocSame(List<shipping_pick_detail> data)
        {
        }
    }
}
