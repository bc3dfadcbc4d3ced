/*
 * Create takes an object, and T must be a class with a parameterless constructor.
 */
namespace SCM.WMS7.Service.Common.Idempotent
{
    public interface IIdempotentFactory
    {
        IIdempotent Create<T>(object obj) where T : class, new();
    }
}
