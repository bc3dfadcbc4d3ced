/*
 * Carries one string, OFFLINE_RECEIVING_NUMBER, which is null until a caller sets it.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReceiptDetailHistoryUDFEditDTO
    {
        public string OFFLINE_RECEIVING_NUMBER { get; set; }
    }
}
