/*
 * Works out a Y, N or empty flag for a shipping order from the storage locations named by its pick
 * details, and writes it to CARRIER_REF of the shipping_trade_partner record with the same id.
 * Exceute stores the id in orderId, which GetPickLocations and SetCarrierRefFlag both read, so it
 * must be set first. No save call is made here.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.Processor;using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.ModelConfigration;
using System.Collections.Generic;
using System;
using SCM.WMS7.Service.Common;using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    public class OutboundAllocateAdditionalProcess : IProcessor
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public OutboundAllocateAdditionalProcess(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this.unity = unity;
            this.repo = repo;
        }
        /// <summary>
        /// Shared by every step of one run and overwritten by each call to Exceute.
        /// </summary>
        private string orderId;

        public void Exceute(string id)
        {
            orderId = id;
            SetCarrierRefFlag(GetPickLocations());
        }

        private List<location> GetPickLocations()
        {
            // Kept as a query rather than a list, so the Contains filter below can use it. A
            // location named by several pick lines comes back only once.
            var locs = repo.GetQueryableByQuery<shipping_pick_detail>(c => c.SHIPPING_ORDER_ID == orderId, false)
                .Select(c => c.LOC);
            return repo.GetByQuery<location>(c => locs.Contains(c.LOC), true, false);
        }

        private void SetCarrierRefFlag(List<location> pickLocations)
        {
            var order = repo.GetByID<shipping_trade_partner>(orderId);
            order.CARRIER_REF = GetCarrierRefFlag(pickLocations);
        }

        private string GetCarrierRefFlag(List<location> pickLocations)
        {
            var result = new
            {
                Empty = string.Empty,
                Y = "Y",
                N = "N"
            };
            // One location gives N before any tag is checked. Zero locations fall through every
            // test to N.
            if (pickLocations.Count == 1)
                return result.N;

            // Any location with an empty UDF2, small or not, gives the empty flag.
            if (pickLocations.Any(c => string.IsNullOrEmpty(c.LOCATION_UDF2)))
                return result.Empty;

            if (pickLocations.Any(x => x.LOCATION_UDF2 == "小件"))
            {
                var smallLocs = pickLocations.Where(x => x.LOCATION_UDF2 == "小件").ToList();
                if (smallLocs.Any(x => string.IsNullOrEmpty(x.LOCATION_UDF1)))
                    return result.Empty;

                var ABCs = new List<string>() { "高", "中", "低" };
                // For example, small locations tagged "高" and "高" give one distinct value and N.
                // Tags "高" and "低" give two values and Y, as does a single value not in ABCs.
                var ABCList = smallLocs.Select(c => c.LOCATION_UDF1).Distinct().ToList();
                if (ABCList.Count == 1 && ABCs.Contains(ABCList.First()))
                    return result.N;

                else
                    return result.Y;
            }
            // Reached when no location carries the UDF2 literal above.
            return result.N;
        }
    }
}
