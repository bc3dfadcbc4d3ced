/*
 * Declares one parameterless retry method for order change processing.
 */
namespace SCM.WMS7.Service.OrderChange
{
    public interface IOrderChangeProcessor
    {
        /// <summary>
        /// 发送信息的重试
        /// </summary>
        void OrderChangeRetry();
    }
}
