using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.IntegrationConfiguration;

namespace SCM.WMS7.Service.RelatedIntegration.RetailNetwork
{
    /// <summary>
    /// Tells the retail platform about picks cancelled for shortage.
    /// </summary>
    public class JpOrderShortageService
    {
        /// <summary>Sends the notice to the outside platform; the tree shows neither its address nor its message,
        /// so it is refused here.</summary>
        public void Send(IWmsWorkContext unity, List<wave_pick_task_detail> cancelTaskDetails, ITaskContext task)
        {
            throw new NotSupportedException("JpOrderShortageService.Send is not in this tree.");
        }
    }
}
