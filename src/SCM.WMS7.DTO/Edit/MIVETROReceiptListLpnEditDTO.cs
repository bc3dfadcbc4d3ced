/*
 * Pairs an external receipt id with a list of LPN ids, which is null until assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class MIVETROReceiptListLpnEditDTO
    {
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public List<string> LPN_LIST { get; set; }
    }
}
