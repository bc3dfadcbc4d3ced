/*
 * Carries a receipt's id, warehouse, operation flow and a list of StatusBar entries.
 * ReceiptStatusList stays null and FLOW_INITIALIZATION stays false until they are set.
 */
using SCM.WMS7.DTO.Other;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReceiptProcessEditDTO
    {
        public string RECEIPT_ID { get; set; }
        public List<StatusBar> ReceiptStatusList { get; set; }
        public string WH_ID { get; set; }
        public string RECEIPT_OPERATION_FLOW { get; set; }
        public bool FLOW_INITIALIZATION { get; set; }
    }
}
