/*
 * Returns a single nullable received quantity, which is null when not set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.TELTETEC
{
    public class ReceiptHistoryResponseDTO
    {
        public decimal? RECEIVED_QTY { get; set; }
    }
}
