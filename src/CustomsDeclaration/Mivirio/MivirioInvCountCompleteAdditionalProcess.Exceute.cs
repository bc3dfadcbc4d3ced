using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio
{
    public partial class MivirioInvCountCompleteAdditionalProcess : ICommandProcessor
    {
        /// <summary>Location statuses of the slots held for a count (set by MivirioInvCountAdditionalProcess).</summary>
        readonly List<string> locStatusList = new List<string> { "InvCountUse" };

        public MivirioInvCountCompleteAdditionalProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            invMoveAppService = unity.Resolve<InvMoveAppService>();
            commonProcess = unity.Resolve<MivirioCommonProcess>();
        }

        /// <summary>
        /// Once the counted pallet is back, the open moves of the pallets of its slot group
        /// (movePickDetails, loaded by Init) are confirmed, so those pallets move along with it.
        /// </summary>
        public void Exceute()
        {
            if (StringHelper.IsEmpty(movePickDetails))
            {
                return;
            }
            invMoveAppService.Confirm(movePickDetails.Select(x => x.MOVE_ID).Distinct().ToList());
        }
    }
}
