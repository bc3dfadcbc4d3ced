/*
 * A carton type as edited: dimensions, volume, tare, net and gross weight, limits on quantity,
 * volume and weight, capacity and weight factors, group, type, use sequence and active flag.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class CartonEditDTO
    {
        public string CARTON_ID { get; set; }
        public decimal CAPACITY_FACTOR { get; set; }
        public string CARTON_GROUP { get; set; }
        public string CARTON_TYPE { get; set; }
        public decimal GROSS_WGT { get; set; }
        /// <summary>
        /// Dimensions, volume and limits are nullable and stay null when missing, while weights,
        /// factors and USE_SEQ read 0 when unsent.
        /// </summary>
        public decimal? HEIGHT { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal? LENGTH { get; set; }
        public decimal NET_WGT { get; set; }
        public decimal? QTY_LIMIT { get; set; }
        public decimal TARE_WGT { get; set; }
        public decimal USE_SEQ { get; set; }
        public decimal? VOLUME { get; set; }
        public decimal? VOLUME_LIMIT { get; set; }
        public decimal WEIGHT_FACTOR { get; set; }
        public decimal? WEIGHT_LIMIT { get; set; }
        public decimal? WIDTH { get; set; }
    }
}
