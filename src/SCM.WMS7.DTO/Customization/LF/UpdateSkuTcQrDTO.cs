/*
 * Holds one SKU record update: owner and SKU identifiers, line and production number, a code, and
 * work and rework times kept as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.LF
{
    public class UpdateSkuTcQrDTO
    {
        public string LINE { get; set; }
        public string OWNER_ID { get; set; }
        public string PRODUCTION_NUMBER { get; set; }
        public string QR_NUMBER { get; set; }
        public string REWORK_TIME { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string WORK_TIME { get; set; }
    }
}
