/*
 * Order flow step, identified by Step and run on one order id.
 */
namespace SCM.WMS7.Service.Common.Processor
{
	public interface IOrderFlowProcessor
	{
		int Step { get; }

		void Process(string id);
	}
}
