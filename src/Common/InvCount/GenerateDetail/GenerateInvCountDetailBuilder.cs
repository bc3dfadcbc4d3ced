using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.InvCount.Dto;

namespace SCM.WMS7.Service.Common.InvCount.GenerateDetail
{
    /// <summary>
    /// Builds the count-detail creation steps of an inventory count (the decorators of this folder).
    /// </summary>
    public class GenerateInvCountDetailBuilder
    {
        public GenerateInvCountDetailBuilder()
        {

        }

        /// <summary>
        /// The steps run over the count's new details: the task ids by the count rule's task
        /// dimension.
        /// </summary>
        public static GenerateInvCountDetailDecorator CreateInstance(IWmsWorkContext unity, inv_count order, List<inv_count_detail> details)
        {
            return new CalcInvCountDetailTaskIdDecorator(unity)
            {
                Order = order,
                Details = details
            };
        }

       
    }
}
