/*
 * Carries one SKU's two outsourcing flags for an owner, identified by SKU_GID and SKU_ID, with
 * every field held as a string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PFEPEditDTO
    {
        public string IS_OUTSOURCING { get; set; }
        public string IS_OUTSOURCING_TRANSFER { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_GID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
