using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// The data of inventory transfer orders, read once and kept for one unit of work: the order,
    /// its status steps, lines and pick lines, and the lots, lot attributes and locations of the
    /// picks. Fill loads several orders at once (each non-null list argument switches on one kind
    /// of data, its filter narrowing it); Register then picks the current order, whose data come
    /// from what Fill loaded or, for what Fill did not load, from the database.
    /// </summary>
    public class CacheInvTransferRelatedData
    {
        private readonly CrudRepositoryBase repo;

        public CacheInvTransferRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public string OrderId { get; private set; }

        private bool IsRegistered => !string.IsNullOrEmpty(OrderId);

        private Expression<Func<inv_transfer_detail, bool>> detailsFilter;
        private Expression<Func<inv_transfer_pick_detail, bool>> picksFilter;

        private inv_transfer order;
        private List<inv_transfer_status> process;
        private List<inv_transfer_detail> details;
        private List<inv_transfer_pick_detail> picks;

        private readonly HashSet<string> filledOrderIds = new HashSet<string>();
        private Dictionary<string, inv_transfer> allOrders;
        private Dictionary<string, List<inv_transfer_status>> allProcess;
        private Dictionary<string, List<inv_transfer_detail>> allDetails;
        private Dictionary<string, List<inv_transfer_pick_detail>> allPicks;
        private readonly Dictionary<string, inv_lot> invLots = new Dictionary<string, inv_lot>();
        private readonly Dictionary<string, lot_attribute> lotAttributes = new Dictionary<string, lot_attribute>();
        private readonly Dictionary<string, location> locations = new Dictionary<string, location>();

        /// <summary>
        /// Makes <paramref name="orderId"/> the current order. The same id again keeps what is
        /// cached; another id clears the current order's data first. The filters narrow lines and
        /// picks read from the database (not those Fill loaded).
        /// </summary>
        public void Register(string orderId, Expression<Func<inv_transfer_detail, bool>> detailsFilter = null, Expression<Func<inv_transfer_pick_detail, bool>> picksFilter = null)
        {
            if (!string.IsNullOrEmpty(orderId) && OrderId == orderId)
            {
                return;
            }
            Reset();
            OrderId = orderId;
            this.detailsFilter = detailsFilter;
            this.picksFilter = picksFilter;
        }

        public void Reset()
        {
            order = null;
            process = null;
            details = null;
            picks = null;
        }

        /// <summary>
        /// Loads the data of several orders at once: orders, statusSteps, details and pickDetails
        /// switch on the orders, status steps, lines and pick lines (their contents are not used),
        /// and a non-null invLots loads the lots of the loaded picks. predicate narrows the lines,
        /// pickPredicate the pick lines.
        /// </summary>
        public void Fill(List<string> orderIds, List<inv_transfer> orders, List<inv_transfer_status> statusSteps, List<inv_transfer_detail> details,
            List<inv_transfer_pick_detail> pickDetails = null, List<inv_lot> invLots = null,
            Expression<Func<inv_transfer_detail, bool>> predicate = null, Expression<Func<inv_transfer_pick_detail, bool>> pickPredicate = null)
        {
            if (orderIds == null || orderIds.Count == 0)
            {
                return;
            }
            var ids = orderIds.Distinct().ToList();
            foreach (var id in ids)
            {
                filledOrderIds.Add(id);
            }
            if (orders != null)
            {
                allOrders = allOrders ?? new Dictionary<string, inv_transfer>();
                foreach (var o in repo.GetByQuery<inv_transfer>(x => ids.Contains(x.TRANSFER_ID)))
                {
                    allOrders[o.TRANSFER_ID] = o;
                }
            }
            if (statusSteps != null)
            {
                allProcess = allProcess ?? new Dictionary<string, List<inv_transfer_status>>();
                var rows = repo.GetQueryableByQuery<inv_transfer_status>(x => ids.Contains(x.ORDER_ID)).OrderBy(x => x.SEQ_NO).ToList();
                foreach (var id in ids)
                {
                    allProcess[id] = rows.Where(x => x.ORDER_ID == id).ToList();
                }
            }
            if (details != null)
            {
                allDetails = allDetails ?? new Dictionary<string, List<inv_transfer_detail>>();
                var query = repo.GetQueryableByQuery<inv_transfer_detail>(x => ids.Contains(x.TRANSFER_ID));
                if (predicate != null)
                {
                    query = query.Where(predicate);
                }
                var rows = query.ToList();
                foreach (var id in ids)
                {
                    allDetails[id] = rows.Where(x => x.TRANSFER_ID == id).ToList();
                }
            }
            if (pickDetails != null)
            {
                allPicks = allPicks ?? new Dictionary<string, List<inv_transfer_pick_detail>>();
                var query = repo.GetQueryableByQuery<inv_transfer_pick_detail>(x => ids.Contains(x.TRANSFER_ID));
                if (pickPredicate != null)
                {
                    query = query.Where(pickPredicate);
                }
                var rows = query.ToList();
                foreach (var id in ids)
                {
                    allPicks[id] = rows.Where(x => x.TRANSFER_ID == id).ToList();
                }
            }
            if (invLots != null)
            {
                FillInvLot(invLots);
            }
            Reset();
        }

        /// <summary>Loads the inv_lot rows of the lots of the loaded pick lines (the argument is a switch).</summary>
        public void FillInvLot(List<inv_lot> lots)
        {
            var keys = PickValues(p => p.LOT).Where(k => !invLots.ContainsKey(k)).ToList();
            if (lots == null || keys.Count == 0)
            {
                return;
            }
            foreach (var lot in repo.GetByQuery<inv_lot>(x => keys.Contains(x.LOT)))
            {
                invLots[lot.LOT] = lot;
            }
        }

        /// <summary>Loads the lot_attribute rows of the lots of the loaded pick lines (the argument is a switch).</summary>
        public void FillLotAttri(List<lot_attribute> lotAttris)
        {
            var keys = PickValues(p => p.LOT).Where(k => !lotAttributes.ContainsKey(k)).ToList();
            if (lotAttris == null || keys.Count == 0)
            {
                return;
            }
            foreach (var lot in repo.GetByQuery<lot_attribute>(x => keys.Contains(x.LOT)))
            {
                lotAttributes[lot.LOT] = lot;
            }
        }

        /// <summary>Loads the locations (from and to) of the loaded pick lines (the argument is a switch).</summary>
        public void FillLocation(List<location> locs)
        {
            var keys = PickValues(p => p.LOC).Union(PickValues(p => p.TO_LOC)).Where(k => !locations.ContainsKey(k)).ToList();
            if (locs == null || keys.Count == 0)
            {
                return;
            }
            foreach (var loc in repo.GetByQuery<location>(x => keys.Contains(x.LOC)))
            {
                locations[loc.LOC] = loc;
            }
        }

        private List<string> PickValues(Func<inv_transfer_pick_detail, string> field)
        {
            return GetAllPicks().Select(field).Where(v => !string.IsNullOrEmpty(v)).Distinct().ToList();
        }

        public inv_transfer GetOrder()
        {
            if (order != null || !IsRegistered)
            {
                return order;
            }
            if (allOrders != null && allOrders.TryGetValue(OrderId, out var filled))
            {
                order = filled;
            }
            else
            {
                order = repo.GetByID<inv_transfer>(OrderId);
            }
            return order;
        }

        public InvTransferEditDTO BuildOrderDTO()
        {
            return WmsAutoMapper.Mapper.Map<inv_transfer, InvTransferEditDTO>(GetOrder());
        }

        /// <summary>The status steps of the current order, by SEQ_NO.</summary>
        public List<inv_transfer_status> GetProcessList()
        {
            if (process != null || !IsRegistered)
            {
                return process ?? new List<inv_transfer_status>();
            }
            if (allProcess != null && allProcess.TryGetValue(OrderId, out var filled))
            {
                process = filled;
            }
            else
            {
                process = repo.GetQueryableByQuery<inv_transfer_status>(x => x.ORDER_ID == OrderId).OrderBy(x => x.SEQ_NO).ToList();
            }
            return process;
        }

        /// <summary>The lines of the current order that match the filter.</summary>
        public List<inv_transfer_detail> GetDetails(Func<inv_transfer_detail, bool> filter)
        {
            return filter == null ? GetDetails() : GetDetails().Where(filter).ToList();
        }

        /// <summary>The lines of the current order (as Fill loaded them, else read with the Register filter).</summary>
        public List<inv_transfer_detail> GetDetails()
        {
            if (details != null || !IsRegistered)
            {
                return details ?? new List<inv_transfer_detail>();
            }
            if (allDetails != null && allDetails.TryGetValue(OrderId, out var filled))
            {
                details = filled;
            }
            else
            {
                var query = repo.GetQueryableByQuery<inv_transfer_detail>(x => x.TRANSFER_ID == OrderId);
                if (detailsFilter != null)
                {
                    query = query.Where(detailsFilter);
                }
                details = query.ToList();
            }
            return details;
        }

        /// <summary>The pick lines of the current order (as Fill loaded them, else read with the Register filter).</summary>
        public List<inv_transfer_pick_detail> GetPicks()
        {
            if (picks != null || !IsRegistered)
            {
                return picks ?? new List<inv_transfer_pick_detail>();
            }
            if (allPicks != null && allPicks.TryGetValue(OrderId, out var filled))
            {
                picks = filled;
            }
            else
            {
                var query = repo.GetQueryableByQuery<inv_transfer_pick_detail>(x => x.TRANSFER_ID == OrderId);
                if (picksFilter != null)
                {
                    query = query.Where(picksFilter);
                }
                picks = query.ToList();
            }
            return picks;
        }

        /// <summary>The pick lines of every order Fill loaded, with the current order's.</summary>
        public List<inv_transfer_pick_detail> GetAllPicks()
        {
            var result = allPicks == null ? new List<inv_transfer_pick_detail>() : allPicks.Values.SelectMany(x => x).ToList();
            if (IsRegistered && (allPicks == null || !allPicks.ContainsKey(OrderId)) && picks != null)
            {
                result.AddRange(picks);
            }
            return result;
        }

        /// <summary>The lines of every order Fill loaded, with the current order's.</summary>
        public List<inv_transfer_detail> GetAllDetails()
        {
            var result = allDetails == null ? new List<inv_transfer_detail>() : allDetails.Values.SelectMany(x => x).ToList();
            if (IsRegistered && (allDetails == null || !allDetails.ContainsKey(OrderId)) && details != null)
            {
                result.AddRange(details);
            }
            return result;
        }

        /// <summary>The lot attributes of a lot (loaded by FillLotAttri, else read); null for an unknown lot.</summary>
        public lot_attribute GetLotAttr(string lot)
        {
            if (string.IsNullOrEmpty(lot))
            {
                return null;
            }
            if (!lotAttributes.TryGetValue(lot, out var value))
            {
                value = repo.Get<lot_attribute>(x => x.LOT == lot);
                if (value != null)
                {
                    lotAttributes[lot] = value;
                }
            }
            return value;
        }

        /// <summary>The inv_lot row of a lot (loaded by FillInvLot, else read); null for an unknown lot.</summary>
        public inv_lot GetInvLot(string lot)
        {
            if (string.IsNullOrEmpty(lot))
            {
                return null;
            }
            if (!invLots.TryGetValue(lot, out var value))
            {
                value = repo.Get<inv_lot>(x => x.LOT == lot);
                if (value != null)
                {
                    invLots[lot] = value;
                }
            }
            return value;
        }
    }
}
