/*
 * Carries one imported inventory count line: SKU, location, external lot, produce and expiry
 * dates, and the IMPOTT_TYPE code.
 */
using System;
namespace SCM.WMS7.DTO.Import.CFB
{
    public class CFBImportInvCountDetailDTO
    {
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string IMPOTT_TYPE { get; set; }
        public string LOC { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SKU_ID { get; set; }
    }
}
