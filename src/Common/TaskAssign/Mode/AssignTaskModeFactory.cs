using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.TaskAssign.Mode
{
    /// <summary>
    /// Holds the work context it is built with for resolving modes.
    /// </summary>
    public class AssignTaskModeFactory : IAssignTaskModeFactory
    {
        private IWmsWorkContext unity;

        public AssignTaskModeFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }
    }
}
