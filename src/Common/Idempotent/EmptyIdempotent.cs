/*
 * A no-op idempotency check. It keeps nothing from Init and always reports itself valid. It
 * returns null for both the key and any order lookup, so no existing order id is ever reported.
 */
namespace SCM.WMS7.Service.Common.Idempotent
{
    /// <summary>
    /// 空幂等
    /// </summary>
    public class EmptyIdempotent : IIdempotent
    {
        public void Init(object obj)
        {

        }
        /// <summary>
        /// 幂等键是否有效
        /// </summary>
        public bool IsValid()
        {
            return true;
        }
        /// <summary>
        /// 返回幂等键
        /// </summary>
        public string GetIdempotentKey()
        {
            return null;
        }
        public string GetOrderId(string idempotentKey)
        {
            return null;
        }
    }
}
