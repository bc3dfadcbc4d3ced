using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingProcessListEditDTO
    {
        public DateTime? EXECUTE_B_DATE { get; set; }
        public DateTime? EXECUTE_E_DATE { get; set; }
        public int EXECUTE_OPSTEP_SC { get; set; }
        public string GUID { get; set; }
        public string ORDER_ID { get; set; }
        public int PROCESS_STATUS { get; set; }
        public decimal? SEQ_NO { get; set; }
    }
}
