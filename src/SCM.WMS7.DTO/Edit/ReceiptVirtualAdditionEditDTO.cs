/*
 * Pairs a plate number with a nullable virtual addition quantity.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReceiptVirtualAdditionEditDTO
    {
        public string PLATE_NUMBER { get; set; }
        public decimal? VIRTUAL_ADDITION_QTY { get; set; }
    }
}
