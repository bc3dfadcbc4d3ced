/*
 * Carries inputs for production stock-up filling: order id, production type, a BIM flag, a query
 * string and a ProductionStockupDetailQueryDTO.
 */
using SCM.WMS7.DTO.Enum;
namespace SCM.WMS7.DTO.Api
{
    public class FillProductionStockupSetting
    {
        public bool IsBim { get; set; }
        public string OrderId { get; set; }
        public global::SCM.WMS7.DTO.Query.ProductionStockupDetailQueryDTO ProductionStockupDetailDto { get; set; }
        public ProductionType ProductionType { get; set; }
        public string Query { get; set; }
    }
}
