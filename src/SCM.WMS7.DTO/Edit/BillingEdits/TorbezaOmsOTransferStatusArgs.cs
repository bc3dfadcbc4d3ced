/*
 * Carries a status update for an OMS order: who ran it, the order id, process and WMS status,
 * detail lines and history rows.
 */
using SCM.WMS7.DTO.Other;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit.BillingEdits
{
    public class TorbezaOmsOTransferStatusArgs
    {
        public string ExecBy { get; set; }
        public List<OwnerTransferDetailHistoryDto> HistoryArgs { get; set; }
        public string OmsOrderId { get; set; }
        /// <summary>
        /// Holds instances of this same type, so updates can nest; every list here is null unless
        /// set.
        /// </summary>
        public List<TorbezaOmsOTransferStatusArgs> PreProcessStatusList { get; set; }
        public int ProcessStatus { get; set; }
        public string WmsStatusId { get; set; }
        public List<OTransferDetailArgs> detailArgs { get; set; }
    }
}
