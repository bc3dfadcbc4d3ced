/*
 * Carries a single RECEIPT_ID string and nothing else, with no logic.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TALNEDORReceiptEditDTO
    {
        public string RECEIPT_ID { get; set; }
    }
}
