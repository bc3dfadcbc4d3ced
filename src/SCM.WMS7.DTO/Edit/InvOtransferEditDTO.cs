using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class InvOtransferEditDTO
    {
        public string BILLING_OWNER { get; set; }
        public string CHARGE_OBJECT_ID { get; set; }
        public string CREATED_BY { get; set; }
        public string EXTERNAL_OTRANSFER_ID { get; set; }
        public string EXTERNAL_OTRANSFER_ID2 { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public string ORDER_FROM_SC { get; set; }
        public DateTime? OTRANSFER_DATE { get; set; }
        public string OTRANSFER_ID { get; set; }
        public string OTRANSFER_MODE_SC { get; set; }
        public string OTRANSFER_REASON_SC { get; set; }
        public string OTRANSFER_STATUS_SC { get; set; }
        public string OTRANSFER_TYPE_SC { get; set; }
        public string OTR_UDF1 { get; set; }
        public string OTR_UDF3 { get; set; }
        public string OTR_UDF5 { get; set; }
        public string OTR_UDF7 { get; set; }
        public string OWNER_ID { get; set; }
        public List<InvOtransferOpickDetailQueryDTO> OtransferPickdetailList { get; set; }
        public string RATE_OBJECT_ID { get; set; }
        public string SERVICE_TYPE { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string TO_OWNER_ID { get; set; }
        public string TO_SKU_OWNER_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public string WH_ID { get; set; }
        public List<InvOtransferDetailEditDTO> detailList { get; set; }
    }
}
