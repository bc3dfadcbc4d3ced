/*
 * Declares a source that builds label print data from a query, a shipping trade partner and a
 * carrier.
 */
using SCM.WMS7.DTO.Print;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 打印标签公共数据来源
    /// </summary>
    public interface IPrintLableSource
    {
        PrintLableDTO GetPrintSource(PrintLableQueryDTO printLableDTO, shipping_trade_partner shippingTradePartner, carrier carrier);
    }
}
