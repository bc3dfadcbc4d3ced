/*
 * Generic setter hook that gives a processor its options of type T.
 */
namespace SCM.WMS7.Service.Common.Processor
{
    public interface IHasOptions<T>
    {
        void SetOptins(T options);
    }
}
