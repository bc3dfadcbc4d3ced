using SCM.WMS7.DTO.Enum;
using System;
namespace SCM.WMS7.DTO.Edit
{
    public class InvAdjEditDTO
    {
        public DateTime? ADJ_DATE { get; set; }
        public string ADJ_ID { get; set; }
        public string ADJ_REASON_SC { get; set; }
        public int ADJ_STATUS_SC { get; set; }
        public string CREATED_BY { get; set; }
        public string EXTERNAL_MOVE_ID { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public string IS_REVIEWED { get; set; }
        public List<InvAdjDetailEditFormDTO> InvAdjDetailList { get; set; }
        public string OWNER_ID { get; set; }
        public string REVIEWED_BY { get; set; }
        public string REVIEWED_DATE { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
