/*
 * Carries a detaching request: owner, SKU, code and target type at the top, with the per-serial
 * rows kept in DETAILS.
 */
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.LF
{
    public class SerialDetachingDTO
    {
        public List<SCM.WMS7.DTO.Undefined.SerialDetachingDetailDTO> DETAILS { get; set; }
        public string OWNER_ID { get; set; }
        public string QR_CODE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string TO_TYPE { get; set; }
    }
}
