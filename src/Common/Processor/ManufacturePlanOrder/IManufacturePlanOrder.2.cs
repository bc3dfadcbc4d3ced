/*
 * Checks processing state and creates an order, returning a string result.
 */
namespace SCM.WMS7.Service.Common.Processor.ManufacturePlanOrder
{
    /// <summary>
    /// 组装计划单创单处理器
    /// </summary>
    public interface IManufacturePlanOrder
    {
        void CheckProcessing();

        string CreateOrder();
    }
}
