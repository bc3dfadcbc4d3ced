using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReceiptEquipmentDetailEditDTO
    {
        public string EQIPMENT_STATUS { get; set; }
        public string EQUIPMENT_NO { get; set; }
        public string EQUIPMENT_UDF1 { get; set; }
        public string EQUIPMENT_UDF2 { get; set; }
        public string EQUIPMENT_UDF3 { get; set; }
        public string EQUIPMENT_UDF4 { get; set; }
        public decimal LINE_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? TOTAL_PACKAGE { get; set; }
        public string WH_ID { get; set; }
        public string EQUIPMENT_UDF10 { get; set; }
        public string EQUIPMENT_UDF5 { get; set; }
        public string EQUIPMENT_UDF6 { get; set; }
        public string EQUIPMENT_UDF7 { get; set; }
        public string EQUIPMENT_UDF8 { get; set; }
    }
}
