/*
 * Carries operation context: type code and name, user, owner, warehouse, order id and task type.
 * TASK_TYPE is an enum, so an unset value reads as Putaway, its zero member.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Excel
{
    public class SystemPar
    {
        public int OPERATION_TYPE { get; set; }
        public string OPERATION_TYPE_NAME { get; set; }
        public string OPERATION_USER { get; set; }
        public string OWNER_ID { get; set; }
        public string RECEIPT_SHIPMENT_ORDER_ID { get; set; }
        public TaskType TASK_TYPE { get; set; }
        public string TASK_TYPE_NAME { get; set; }
        public string WH_ID { get; set; }
    }
}
