/*
 * Identifies a receivable or payable and its charge objects; IS_REPEAT_AMOUNT is a string flag,
 * not a bool.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ReceivableParam
    {
        public string BILLING_CHARGE_OBJECT_ID { get; set; }
        public string CHARGE_OBJECT_ID { get; set; }
        public string IS_REPEAT_AMOUNT { get; set; }
        public string RECEIVABLE_PAYABLE_ID { get; set; }
    }
}
