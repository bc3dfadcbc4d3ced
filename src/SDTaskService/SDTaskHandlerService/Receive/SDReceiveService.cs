using Quantum.Framework;

namespace SCM.WMS7.Service.SDTaskService.SDTaskHandlerService.Receive
{
    /// <summary>
    /// Builds the receiving feedback of the interface from the received data, in the given work context.
    /// </summary>
    public class SDReceiveService
    {
        private readonly IWmsWorkContext unity;

        public SDReceiveService(IWmsWorkContext unity)
        {
            this.unity = unity;
        }
    }
}
