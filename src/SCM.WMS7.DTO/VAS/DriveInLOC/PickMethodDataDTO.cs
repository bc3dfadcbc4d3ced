using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.VAS.DriveInLOC
{
    public class PickMethodDataDTO
    {
        public string CASE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? QTY { get; set; }
        public string GUID { get; set; }
        public string KEY_LOT { get; set; }
    }
}
