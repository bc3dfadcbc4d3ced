using SCM.WMS7.DTO.Print;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 打印面单源服务接口 如：Lable300=面单300 Lable-decision=派件分拨，对于各种打印打印需求，因参数配置的组合与模板的变化种类可能繁多则单独开通一个接口服务来实现（只约束主方法）
    /// </summary>
    public interface IPrintLableSource
    {
        /// <summary>
        /// 根据参数获取打印源数据
        /// </summary>
        /// <returns>打印源数据</returns>
        PrintLableDTO GetPrintSource(PrintLableQueryDTO printLableDTO, shipping_trade_partner shippingTradePartner, carrier carrier);
    }
}
