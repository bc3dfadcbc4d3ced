/*
 * Generic contract for passing an options object of type T.
 */
namespace SCM.WMS7.Service.Common.Processor
{
    public interface IHasOptions<T>
    {
        void SetOptins(T options);
    }
}
