/*
 * Carries a receipt id and an IS_COMPLETE flag that is false unless set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReceivingReturnDTO
    {
        public bool IS_COMPLETE { get; set; }
        public string RECEIPT_ID { get; set; }
    }
}
