namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// Pairs a from and a to lot attribute, each with its name, for one VAS order and work name.
    /// </summary>
    public class VasClassTypeQueryDTO
    {
        public string FROM_LOT_ATTRIBUTE { get; set; }
        public string FROM_LOT_ATTRIBUTE_NAME { get; set; }
        public string GROUP_ID { get; set; }
        /// <summary>
        /// Non-nullable decimal, so an unset sequence reads 0 and several unset rows tie.
        /// </summary>
        public decimal SEQ_NO { get; set; }
        public string TO_LOT_ATTRIBUTE { get; set; }
        public string TO_LOT_ATTRIBUTE_NAME { get; set; }
        public string VAS_ORDER_ID { get; set; }
        public string VAS_WORK_NAME { get; set; }
    }
}
