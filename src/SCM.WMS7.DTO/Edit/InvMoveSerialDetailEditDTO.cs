/*
 * Carries one serial number's move line: the source CASE_ID, LOC and LPN_ID with their TO_
 * targets, plus the lot, SKU, owner and MOVE_ID it belongs to.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class InvMoveSerialDetailEditDTO
    {
        public string CASE_ID { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string MOVE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SERIAL_NO { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        /// <summary>
        /// An int, unlike the decimal line ids elsewhere, so it reads 0 when unset.
        /// </summary>
        public int LINE_ID { get; set; }
        public string GUID { get; set; }
        public string WH_ID { get; set; }
    }
}
