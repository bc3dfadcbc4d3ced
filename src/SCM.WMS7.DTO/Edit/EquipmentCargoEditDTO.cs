/*
 * Links a CARGO_CODE and CARGO_LINE_ID to an EQUIPMENT_ID with an optional EXECUTE_SEQ_NO.
 * CARGO_LINE_ID reads 0 when unset.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class EquipmentCargoEditDTO
    {
        public string CARGO_CODE { get; set; }
        public decimal CARGO_LINE_ID { get; set; }
        public string EQUIPMENT_ID { get; set; }
        public decimal? EXECUTE_SEQ_NO { get; set; }
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
