using SCM.WMS7.DTO.Other;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit.BillingEdits
{
    public class TorbezaOmsOTransferStatusArgs
    {
        public string ExecBy { get; set; }
        public string HistoryArgs { get; set; }
        public string OmsOrderId { get; set; }
        public List<object> PreProcessStatusList { get; set; }
        public string ProcessStatus { get; set; }
        public string WmsStatusId { get; set; }
        public List<OTransferDetailArgs> detailArgs { get; set; }
    }
}
