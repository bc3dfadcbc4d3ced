/*
 * Produces one ShippingOrderEditDTO, taking no input at call time.
 */
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingOrderProcess
{
    /// <summary>
    /// 生成出库单流程接口
    /// </summary>
    public interface IGenerateShippingOrderProcessor
    {
        ShippingOrderEditDTO GetProcessData();
    }
}
