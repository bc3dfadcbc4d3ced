/*
 * Each instance is one stockup line: rule, production order and line, SKU and owners, pack and
 * units, location, a status code, the stockup and picked quantities, and an IsCompleted flag.
 */
namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// A production_stockup_detail row as the search answers it: SearchProductionStockupDetails maps the table's rows onto it (WmsAutoMapper.Mapper.Map(datas, new List&lt;ProductionStockupDetailQueryDTO&gt;())), so it carries the table's columns.
    /// </summary>
    public class ProductionStockupDetailQueryDTO : SCM.WMS7.DTO.Api.IsDataCompleted
    {
        /// <summary>
        /// A bool, so a new instance reads false until something sets it.
        /// </summary>
        public bool IsCompleted { get; set; }
        public string STOCKUP_RULE_ID { get; set; }
        public string SKU_ID { get; set; }
        public string LOT_INFO { get; set; }
        public string PRODUCTION_STOCKUP_ID { get; set; }
        public string PRODUCTION_TYPE_SC { get; set; }
        public string EA_UOM_ID { get; set; }
        public string FCL_LOGO { get; set; }
        public string GUID { get; set; }
        public string LOC { get; set; }
        public decimal ORDER_LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public string PACK_LEVEL { get; set; }
        /// <summary>
        /// PACK_QTY, PICKED_QTY, STOCKUP_QTY and ORDER_LINE_ID are non-nullable decimals, so a
        /// missing value shows as 0 and cannot be told apart from a real zero.
        /// </summary>
        public decimal PACK_QTY { get; set; }
        public decimal PICKED_QTY { get; set; }
        public string PRODUCTION_ORDER_ID { get; set; }
        public string PRODUCTION_TYPE { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public decimal STOCKUP_QTY { get; set; }
        /// <summary>
        /// STOCKUP_STATUS_SC is an int code that reads 0 on a new instance.
        /// </summary>
        public int STOCKUP_STATUS_SC { get; set; }
        public string UOM_ID { get; set; }
    }
}
