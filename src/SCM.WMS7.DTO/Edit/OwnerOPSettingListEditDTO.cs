/*
 * Carries one execution step of an OOPS_GUID setting with its own GUID, created and updated audit
 * fields and a WH_ID.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerOPSettingListEditDTO
    {
        public string GUID { get; set; }
        public string OOPS_GUID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string EXECUTE_STEP_DESCR { get; set; }
        /// <summary>
        /// An int that reads 0 when unset, while SEQ_NO beside it is nullable and stays null.
        /// </summary>
        public int EXECUTE_STEP_SC { get; set; }
        public decimal? SEQ_NO { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
