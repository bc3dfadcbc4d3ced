using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The carton_constraint row as the UI edits and lists it (registered against carton_constraint with AddModelDto in RegisterOraModel).
    /// </summary>
    public class CartonConstraintEditDTO
    {
        public string CARRIER_ID { get; set; }
        public string CARTON_ID { get; set; }
        public decimal? HEIGHT { get; set; }
        public decimal? LENGTH { get; set; }
        public decimal? VOLUME { get; set; }
        public decimal? VOLUME_LIMIT { get; set; }
        public decimal? WEIGHT_LIMIT { get; set; }
        public decimal? WIDTH { get; set; }
        public decimal GROSS_WGT { get; set; }
        public decimal NET_WGT { get; set; }
    }
}
