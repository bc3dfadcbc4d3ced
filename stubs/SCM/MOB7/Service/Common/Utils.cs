// Stand-in for another system of the suite, the mobile back end (SCM.MOB7.Service.Common), which can't be had:
// its stock movement call is recorded here, in order, so what was asked of it can be read back.
using System;
using System.Collections.Generic;

namespace SCM.MOB7.Service.Common
{
    public static class Utils
    {
        private static readonly object Sync = new object();
        private static readonly List<StockMovement> Movements = new List<StockMovement>();

        /// <summary>Records a move of one shipment's stock from one status to another.</summary>
        public static void StockMovements(string shippingId, string fromStatus, string toStatus, string userId, string userName, string site, string owner)
        {
            lock (Sync)
            {
                Movements.Add(new StockMovement
                {
                    ShippingId = shippingId,
                    FromStatus = fromStatus,
                    ToStatus = toStatus,
                    UserId = userId,
                    UserName = userName,
                    Site = site,
                    Owner = owner,
                    Time = DateTime.Now
                });
            }
        }

        /// <summary>The movements recorded so far, oldest first.</summary>
        public static List<StockMovement> GetStockMovements()
        {
            lock (Sync)
            {
                return new List<StockMovement>(Movements);
            }
        }

        public class StockMovement
        {
            public string ShippingId { get; set; }
            public string FromStatus { get; set; }
            public string ToStatus { get; set; }
            public string UserId { get; set; }
            public string UserName { get; set; }
            public string Site { get; set; }
            public string Owner { get; set; }
            public DateTime Time { get; set; }
        }
    }
}
