/*
 * Creates an IIdempotent for an object, with T a new()-constructible class.
 */
namespace SCM.WMS7.Service.Common.Idempotent
{
    public interface IIdempotentFactory
    {
       IIdempotent Create<T>(object obj) where T : class, new();
    }

}
