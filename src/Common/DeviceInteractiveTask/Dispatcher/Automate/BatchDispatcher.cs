/*
 * Automatic dispatcher for tasks whose issued mode is Batch; it keeps the base behaviour and
 * pushes every matching open task.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Repository;


namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher.Automate
{
	public class BatchDispatcher : AutomateDispatcherBase
	{
		protected override TaskIssuedMode IssuedMode => TaskIssuedMode.Batch;

		public BatchDispatcher(IDeviceInteractiveTaskNewRepository repo, ITaskRelatedData relatedData) : base(repo, relatedData)
		{
		}
	}
}
