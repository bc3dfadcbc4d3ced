/*
 * Holds one flat record of auto-properties with no behaviour, defaults or validation. Every value
 * except lotNum is a string, so dates, quantities and identifiers arrive as text. Any parsing or
 * range check falls to the code that reads them.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Output.MyWork.PackUpTong
{
    public class TaskHeadModelOfIn
    {
        public string EXPIRE_DATE { get; set; }
        public string HBinCode { get; set; }
        public string HandleSerialNumber { get; set; }
        public string Id { get; set; }
        /// <summary>
        /// PRODUCE_DATE, EXPIRE_DATE and REC_DATE are text, so ordering them directly compares
        /// strings, not dates.
        /// </summary>
        public string PRODUCE_DATE { get; set; }
        public string PickQuantity { get; set; }
        public string REC_DATE { get; set; }
        public string RowIds { get; set; }
        public string TASK_ID { get; set; }
        public string checkBaseBinCode { get; set; }
        public string check_Hb { get; set; }
        public string expiryReason { get; set; }
        public string inventoryType { get; set; }
        public string lotAtt02 { get; set; }
        public string lotAtt04 { get; set; }
        public string lotAtt05 { get; set; }
        public string lotAtt06 { get; set; }
        public int lotNum { get; set; }
        public string pickBaseBinCode { get; set; }
        public string pickLocation { get; set; }
        public string qualityType { get; set; }
        public string skuId { get; set; }
    }
}
