/*
 * Pairs a receipt id with the case ids to process for it; CaseIds is null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ReceivingProcessData
    {
        public List<string> CaseIds { get; set; }
        public string ReceiptId { get; set; }
    }
}
