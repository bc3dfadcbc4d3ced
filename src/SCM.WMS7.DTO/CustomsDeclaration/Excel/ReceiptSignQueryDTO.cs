/*
 * Query row giving a receipt id and its nullable total sign quantity.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Excel
{
    public class ReceiptSignQueryDTO
    {
        public string RECEIPT_ID { get; set; }
        public decimal? TOTAL_SIGN_QTY { get; set; }
    }
}
