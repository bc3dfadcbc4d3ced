/*
 * Holds one record keyed by CSTMS_INV_NUM and GUID, with code-and-description pairs for area,
 * delivery place, final destination, freight, forwarder, pack method, POD, POL, schedule type and
 * service class.
 */
using System;
namespace SCM.WMS7.DTO.Customization.Sony
{
    public class cstms_inv_num
    {
        public string CSTMS_INV_NUM { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// IS_CREATED and CANCEL_FLG are string flags; their allowed values are set wherever the
        /// record is filled.
        /// </summary>
        public string IS_CREATED { get; set; }
        public string AREA_CD { get; set; }
        public string AREA_NAME { get; set; }
        public string CANCEL_FLG { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string DELI_PLACE_CODE { get; set; }
        public string DELI_PLACE_NAME { get; set; }
        /// <summary>
        /// Only CREATED_DATE is typed; DO_CUT_DATE and PICK_UP_DATE are strings, so their format is
        /// whatever the source supplies.
        /// </summary>
        public string DO_CUT_DATE { get; set; }
        public string DO_SOUKU_CODE { get; set; }
        public string FINAL_DEST_CODE { get; set; }
        public string FINAL_DEST_NAME { get; set; }
        public string FREIGHT_PC_CODE { get; set; }
        public string FREIGHT_PC_DESC { get; set; }
        public string FWDR_CODE { get; set; }
        public string FWDR_NAME { get; set; }
        public string PACK_MTHD_CODE { get; set; }
        public string PACK_MTHD_DESC { get; set; }
        public string PICK_UP_DATE { get; set; }
        public string POD { get; set; }
        public string POD_DESC { get; set; }
        public string POL { get; set; }
        public string POL_DESC { get; set; }
        public string SCHL_TYPE { get; set; }
        public string SCHL_TYPE_DESC { get; set; }
        public string SERVICE_CLASS { get; set; }
        public string SERVICE_CLASS_DESC { get; set; }
    }
}
