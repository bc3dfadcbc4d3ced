using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.InvCount.Dto;

namespace SCM.WMS7.Service.Common.InvCount.GenerateDetail
{
    /// <summary>
    /// Holds no state and does no work.
    /// </summary>
    public class GenerateInvCountDetailBuilder
    {
        public GenerateInvCountDetailBuilder()
        {

        }

       
    }
}
