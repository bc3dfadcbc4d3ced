/*
 * Bundles push data: bill, pack and warehouse identifiers, a list of codes, and a free-form DATAS
 * map of named values.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.LF
{
    public class SyncLFQRPushDataClass
    {
        public string BillNo { get; set; }
        public Dictionary<string, object> DATAS { get; set; }
        public string KEY_ID { get; set; }
        public string ORTER_ID { get; set; }
        public string PackID { get; set; }
        public List<string> QrNumbers { get; set; }
        public string WhId { get; set; }
    }
}
