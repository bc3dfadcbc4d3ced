/*
 * Groups payment records under one TransNo for saving; the list is null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SavePaymentInfoDTO
    {
        public List<TeldefenReceiveStatementPayDto> TeldefenReceiveStatementPayDtos { get; set; }
        public string TransNo { get; set; }
    }
}
