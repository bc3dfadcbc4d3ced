/*
 * Carries new status and quantities for one receipt detail line, identified by owner, SKU and line
 * id.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other.OperationJobExecution
{
    public class UpdateReceiptDetailStatusArgs
    {
        /// <summary>
        /// AvailableQty and ReceiveQty may be null; InvQty and UnAvailableQty read 0 when unset.
        /// </summary>
        public decimal? AvailableQty { get; set; }
        public decimal InvQty { get; set; }
        public decimal? LineId { get; set; }
        public string OwnerId { get; set; }
        public int ProcessStatus { get; set; }
        public decimal? ReceiveQty { get; set; }
        public string SkuId { get; set; }
        public int StatusId { get; set; }
        public decimal UnAvailableQty { get; set; }
    }
}
