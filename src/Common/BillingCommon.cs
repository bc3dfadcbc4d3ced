using System;
using System.Globalization;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common
{
    /// <summary>Shared checks of the storage (inventory) billing.</summary>
    public static class BillingCommon
    {
        /// <summary>
        /// The period a storage rate bills: from its rate effective date (else the contract's effective
        /// date) to its rate expiration date (else the contract's expiration date), as the rate query of
        /// the storage billing reads them; null when no rate is given.
        /// </summary>
        public static InventoryBillingPeriod GetInventoryBillingPeriod(global::Quantum.Framework.IWmsWorkContext unity, v_contract_rate_charge rate)
        {
            if (rate == null)
            {
                return null;
            }
            return new InventoryBillingPeriod
            {
                RateId = rate.RATE_ID,
                TimeFrameId = rate.TIME_FRAME_ID,
                From = rate.RATE_EFFECTIVE_DATE ?? rate.EFFECTIVE_DATE,
                To = rate.RATE_EXPIRATION_DATE ?? rate.EXPIRATION_DATE,
            };
        }

        /// <summary>
        /// Whether inventory day <paramref name="invDay"/> is billed now: it is a date, a day already over
        /// (before <paramref name="now"/>'s date) and inside the rate's period. No period: not billed.
        /// </summary>
        public static bool IsOkToRunBilling(string invDay, DateTime now, InventoryBillingPeriod period)
        {
            if (period == null || string.IsNullOrWhiteSpace(invDay))
            {
                return false;
            }
            if (!DateTime.TryParse(invDay, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
                && !DateTime.TryParseExact(invDay, new[] { "yyyyMMdd", "yyyy-MM-dd", "yyyy/MM/dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
            {
                return false;
            }
            day = day.Date;
            if (day >= now.Date)
            {
                return false;
            }
            if (period.From.HasValue && day < period.From.Value.Date)
            {
                return false;
            }
            if (period.To.HasValue && day > period.To.Value.Date)
            {
                return false;
            }
            return true;
        }
    }
}
