using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.IntegrationConfiguration;

namespace SCM.WMS7.Service.Retail
{
    /// <summary>
    /// Tells the retail network about picks cancelled for shortage and the moves made for them.
    /// </summary>
    public class NtrProvenInv
    {
        /// <summary>Sends the notice to the outside platform; the tree shows neither its address nor its message,
        /// so it is refused here.</summary>
        public void Send(IWmsWorkContext unity, List<wave_pick_task_detail> cancelTaskDetails, List<InvMoveDetailEditDTO> invMoveDetails, ITaskContext task)
        {
            throw new NotSupportedException("NtrProvenInv.Send is not in this tree.");
        }
    }
}
