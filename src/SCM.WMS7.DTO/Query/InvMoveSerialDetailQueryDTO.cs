using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The inv_move_serial_detail row as the UI edits and lists it (registered against inv_move_serial_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class InvMoveSerialDetailQueryDTO
    {
        public string CASE_ID { get; set; }
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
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
        public string WH_ID { get; set; }
    }
}
