// Stand-in for another system of the suite (SCM.TMS7.DTO.Api), which can't be had: declared from its uses in src/.
namespace SCM.TMS7.DTO.Api
{
    public class OrderLineItemDTO
    {
        public decimal? NET_WEIGHT { get; set; }
        public string NET_WEIGHT_UOM { get; set; }
        public string OLI_VOLUME_UOM { get; set; }
        public string OLI_NET_WEIGHT_UOM { get; set; }
        public string OLI_WEIGHT_UOM { get; set; }
        public string GUID { get; set; }
        public string OLI_UDF1 { get; set; }
        public string OLI_UDF2 { get; set; }
        public string OLI_UDF3 { get; set; }
        public string OLI_UDF4 { get; set; }
        public string OLI_UDF5 { get; set; }
        public string OLI_UDF6 { get; set; }
        public string OLI_UDF7 { get; set; }
        public string OLI_UDF8 { get; set; }
        public string OLI_UDF9 { get; set; }
        public string OLI_UDF10 { get; set; }
        public string ITEM_ID { get; set; }
        public string ITEM_NAME { get; set; }
        public decimal? ORL_COUNT { get; set; }
        public decimal? HEIGHT { get; set; }
        public decimal? LENGTH { get; set; }
        public decimal? WIDTH { get; set; }
        public string HEIGHT_UOM { get; set; }
        public string LENGTH_UOM { get; set; }
        public string WIDTH_UOM { get; set; }
        public decimal? VOLUME { get; set; }
        public string VOLUME_UOM { get; set; }
        public decimal? WEIGHT { get; set; }
        public string WEIGHT_UOM { get; set; }
        public string ORDER_GID { get; set; }
        public string ITEM_GID { get; set; }
        public decimal? OLI_VOLUME { get; set; }
        public decimal? OLI_WEIGHT { get; set; }
        public decimal? OLI_NET_WEIGHT { get; set; }
        public decimal? PRICE { get; set; }
    }
}
