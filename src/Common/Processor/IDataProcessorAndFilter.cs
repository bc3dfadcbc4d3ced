/*
 * Exceute has the same List<T> to List<T> shape as IDataFilter.
 */
namespace SCM.WMS7.Service.Common.Processor
{
	public interface IDataProcessorAndFilter<T>
    {
        System.Collections.Generic.List<T> Exceute(System.Collections.Generic.List<T> data);
    }
}
