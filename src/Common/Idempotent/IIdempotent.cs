/*
 * Init takes an object. GetOrderId takes a string key, the type that GetIdempotentKey returns.
 */
namespace SCM.WMS7.Service.Common.Idempotent
{
    public interface IIdempotent
    {
        void Init(object obj);
        bool IsValid();

        string GetIdempotentKey();

        string GetOrderId(string idempotentKey);
    }
}
