/*
 * Cancel takes one id string and returns nothing.
 */
namespace SCM.WMS7.Service.Common.Processor
{
    public interface ICancelProcessor
    {
		void Cancel(string id);
    }
}
