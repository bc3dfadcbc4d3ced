/*
 * A label source that always throws a resource-string exception, so any carrier resolved to it
 * fails instead of returning label data.
 */
namespace SCM.WMS7.Service
{
    using SCM.WMS7.DTO.Print;
    using SCM.WMS7.Model.Models;
    using System;
    using SCM.WMS7.Service.IService;
    using Quantum.FrameWorkCore.WebUI;

    public class PrintOhterLableSource : IPrintLableSource
    {
        public PrintLableDTO GetPrintSource(PrintLableQueryDTO printLableDTO, shipping_trade_partner shippingTradePartner, carrier carrier)
        {
            throw new Exception(C.R("Print_000560"));
        }
    }
}
