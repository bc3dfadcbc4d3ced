/*
 * Carries an owner's RP setting header together with its RpSettingFilter and RpSettingList child
 * rows, each of which repeats ORPS_GUID. The header also has its own GUID property, separate from
 * ORPS_GUID, and its IS_ flags are strings rather than booleans.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerRPSettingEditDTO
    {
        public string ORPS_GUID { get; set; }
        public string OWNER_ID { get; set; }
        /// <summary>
        /// Both lists start null because nothing initialises them, so a caller must assign a list
        /// before adding rows.
        /// </summary>
        public List<OwnerRPSettingFilterEditDTO> RpSettingFilter { get; set; }
        public List<OwnerRPSettingListEditDTO> RpSettingList { get; set; }
        public string WH_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string EDI_EDIT_CONTROL { get; set; }
        /// <summary>
        /// The only numeric field on the header, and nullable, so an unset sequence stays null
        /// rather than 0.
        /// </summary>
        public decimal? EXECUTE_SEQ_NO { get; set; }
        public string GUID { get; set; }
        public string IQC_HANDLING_SC { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_ARRIVAL { get; set; }
        public string IS_EDI { get; set; }
        public string IS_IMPORT { get; set; }
        public string IS_LOT_REQUIRED { get; set; }
        public string IS_MANUL { get; set; }
        public string IS_OMS { get; set; }
        public string IS_PALLETIZED { get; set; }
        public string IS_PO { get; set; }
        public string IS_PREQC { get; set; }
        public string IS_PTQC { get; set; }
        public string IS_PUTAWAY { get; set; }
        public string IS_QC { get; set; }
        public string OMS_EDIT_CONTROL { get; set; }
        public string RECEIPT_OPERATION_FLOW { get; set; }
        public string RECEIPT_TYPE_DESCR { get; set; }
        public string RECEIPT_TYPE_SC { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VENDOR_ID { get; set; }
    }
}
