/*
 * Groups statement refund records under one TransNo; the list is null until it is set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SaveStatementRefundInfoDTO
    {
        public string TransNo { get; set; }
        public List<YnjBrinetoSaveStatementRefundInfo> YnjBrinetoSaveStatementRefundInfos { get; set; }
    }
}
