/*
 * Two string results from a production batch receipt check.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Assign
{
    public class ResultCheckProductionBatchReceipt
    {
        public string Is_Receipt_CarryOut { get; set; }
        public string Is_SAP_Unanimous { get; set; }
    }
}
