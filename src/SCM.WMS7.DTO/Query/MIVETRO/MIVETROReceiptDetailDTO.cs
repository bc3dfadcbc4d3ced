using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.MIVETRO
{
    public class MIVETROReceiptDetailDTO
    {
        public ReceiptEditDTO RECEIPT { get; set; }
    }
}
