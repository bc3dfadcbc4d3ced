/*
 * Cancel takes no arguments and returns nothing.
 */
namespace SCM.WMS7.Service.Common.Processor
{
	public interface ICancelCommandProcessor
    {
        void Cancel();
    }
}
