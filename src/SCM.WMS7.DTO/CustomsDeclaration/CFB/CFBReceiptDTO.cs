/*
 * Groups Detail lines under one external receipt id; DETAILS stays null until it is set.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.CFB
{
    public class CFBReceiptDTO
    {
        public List<Detail> DETAILS { get; set; }
        public string EXTERNAL_RECEIPT_ID { get; set; }
    }
}
