using Quantum.Framework;

namespace SCM.WMS7.Service.WorkOrder
{
    public class NotifyProcessService
    {
        /// <summary>Uploads the work orders to the named outside system ("工单上传"); the tree shows neither that
        /// system's address nor what it takes, so it is refused here.</summary>
        public void Run(IWmsWorkContext unity, string system)
        {
            throw new NotSupportedException("NotifyProcessService.Run is not in this tree.");
        }
    }
}
