/*
 * Declares an id generator that takes an id and an order id, and a factory that picks a generator
 * by key name.
 */
namespace SCM.WMS7.Service.DataProcessing.ProcessingNextNumberGen
{
    public interface IProcessingNextNumberGen
    {
        /// <summary>
        /// 生成批次号(单号)
        /// </summary>
        /// <returns></returns>
        string GenerateId(string id, string orderId);
    }

    /// <summary>
    /// 批次创建规则工厂
    /// </summary>
    public interface IProcessingNextNumberGenFactory
    {
        IProcessingNextNumberGen Create(string keyName);
    }
}
