/*
 * Switches for one receiving run: pack quantity conversion, skipping LPN-uniqueness, receiving and
 * shelf checks, receipt date after today, virtual addition, and an operation name.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ReceivingParameter
    {
        public bool ConvertPackQuantity { get; set; }
        public bool IsNoCheckLpnUnique { get; set; }
        public bool IsNoCheckReceiving { get; set; }
        public bool IsReceiptDateOverCurrentDate { get; set; }
        public bool IsSkipShelfCheck { get; set; }
        public bool IsVirtualAddition { get; set; }
        public string opertionName { get; set; }
    }
}
