// Stand-in for another system of the suite (SCM.TMS7.DTO.Api), which can't be had: declared from its uses in src/.
using System.Collections.Generic;

namespace SCM.TMS7.DTO.Api
{
    public class OrderLineDTO
    {
        public string PACKAGE_REMARK { get; set; }
        public List<OrderLineItemDTO> OrderLineItems { get; set; }
        public decimal? WEIGHT { get; set; }
        public decimal? VOLUME { get; set; }
        public decimal? NET_WEIGHT { get; set; }
        public string PACKAGE_COUNT_UOM { get; set; }
        public decimal? PACKAGE_COUNT { get; set; }
        public decimal? ORL_COUNT { get; set; }
        public string WEIGHT_DIS_UOM { get; set; }
        public string VOLUME_UOM { get; set; }
        public string OL_UDF1 { get; set; }
        public string OL_UDF2 { get; set; }
        public string OL_UDF3 { get; set; }
        public string OL_UDF4 { get; set; }
        public string OL_UDF5 { get; set; }
        public string OL_UDF6 { get; set; }
        public string OL_UDF7 { get; set; }
        public string OL_UDF8 { get; set; }
        public string OL_UDF9 { get; set; }
        public string OL_UDF10 { get; set; }
        public decimal? OL_HEIGHT { get; set; }
        public decimal? OL_LENGTH { get; set; }
        public decimal? OL_WIDTH { get; set; }
        public decimal? UNIT_NET_WEIGHT { get; set; }
        public decimal? UNIT_WEIGHT { get; set; }
        public decimal? UNIT_VOLUME { get; set; }
    }
}
