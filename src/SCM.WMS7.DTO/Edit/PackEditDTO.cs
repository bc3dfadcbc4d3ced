/*
 * Carries a pack header keyed by PACK_ID, with its name, code, active flag and audit fields, plus
 * a PackDetailList of PackDetailEditDTO rows.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PackEditDTO
    {
        public string DOMAIN_NAME { get; set; }
        public string PACK_ID { get; set; }
        /// <summary>
        /// Null until assigned, since nothing here initialises it.
        /// </summary>
        public List<PackDetailEditDTO> PackDetailList { get; set; }
        public string IS_ACTIVE { get; set; }
        public string PACK_CODE { get; set; }
        public string PACK_NAME { get; set; }
        public string PACK_UDF1 { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
