/*
 * Holds one storage rate's billing period as plain settable data: the rate and time-frame IDs,
 * plus start and end dates that may each be null.
 */
using System;
using System.Globalization;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common
{
    /// <summary>The billing period of a storage rate (BillingCommon.GetInventoryBillingPeriod).</summary>
    public class InventoryBillingPeriod
    {
        public string RateId { get; set; }
        public string TimeFrameId { get; set; }
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
    }
}
