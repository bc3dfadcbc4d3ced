/*
 * After Init with a request object, yields its idempotent key and maps such keys to order ids.
 */
namespace SCM.WMS7.Service.Common.Idempotent
{
    public interface IIdempotent
    {  
        void Init(object obj);
        // 是否是有效 false表示无效请求
        bool IsValid();
        string GetIdempotentKey();

        string GetOrderId(string idempotentKey);
    }
}
