/*
 * Gathers the detail, lot, equipment and serial rows of receipts, either in bulk for many receipt
 * ids through Fill or lazily for one registered receipt through the Get methods. Fill appends
 * repository rows into the lists the caller passes, narrows them with optional in-memory filters
 * and keeps the results and filters in protected fields. Register sets the current receipt id and
 * drops cached lists when that id changes, and SetData can then inject lists that are already
 * loaded. Each Get method returns its cached list or queries by the registered id and caches the
 * result, and GetSkuRule builds on GetDetails.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.WebUI;
using System.Data;
using MySqlConnector;
using System.Dynamic;
using SCM.WMS7.DTO;
using Microsoft.EntityFrameworkCore;
using System.Net.Http;
using Quantum.Framework.Core.StandardLib;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.Lorrovex
{
    public class ReceiptRelatedDataExtension
    {
        /// <summary>
        /// Current receipt id; null or empty means nothing is registered, which IsRegistered and
        /// the Get methods check before querying.
        /// </summary>
        private string orderId = null;
        protected CrudRepositoryBase repo;
        public ReceiptRelatedDataExtension(CrudRepositoryBase repo) { this.repo = repo; }
        /// <summary>
        /// Only the lists passed as non-null are loaded, so a caller picks which row kinds to fetch
        /// by passing a list. Rows are appended, so rows already in a list stay there.
        /// </summary>
        public virtual void Fill(List<string> receiptIds,
            List<receipt_detail> details = null,
            List<receipt_detail_lot> lots = null,
            List<receipt_equipment_detail> equips = null,
            List<receipt_serial_detail> serials = null,
            Expression<Func<receipt_detail, bool>> receiptDetailFilter = null,
            Expression<Func<receipt_detail_lot, bool>> lotDetailFilter = null,
            Expression<Func<receipt_equipment_detail, bool>> equipDetailFilter = null,
            Expression<Func<receipt_serial_detail, bool>> serialDetailFilter = null)
        {
            // With no ids the method returns at once and leaves every cached field as it was.
            if (receiptIds.Count == 0)
            {
                return;
            }

            // Ids are queried in pages of 1000 so each Contains query gets a bounded id list; e.g.
            // 2500 ids give 2500 / 1000 = 2 rounds plus 1 for the remainder of 500, so 3 rounds of
            // 1000, 1000 and 500 ids.
            int receiptCount = receiptIds.Count;
            int pageSize = 1000;
            int roundCount = receiptCount / pageSize;
            if (receiptCount % pageSize > 0)
            {
                roundCount += 1;
            }

            for (int i = 1; i <= roundCount; i++)
            {
                // Round i starts at index (i - 1) * 1000, and the last round takes whatever
                // remains.
                string[] ids = receiptIds.Skip((i - 1) * pageSize).Take(pageSize).ToArray();
                if (details != null)
                {
                    details.AddRange(repo.GetByQuery<receipt_detail>(n => ids.Contains(n.RECEIPT_ID)));
                }

                if (lots != null)
                {
                    lots.AddRange(repo.GetByQuery<receipt_detail_lot>(n => ids.Contains(n.RECEIPT_ID)));

                }

                if (equips != null)
                {
                    equips.AddRange(repo.GetByQuery<receipt_equipment_detail>(n => ids.Contains(n.RECEIPT_ID)));
                }

                if (serials != null)
                {
                    serials.AddRange(repo.GetByQuery<receipt_serial_detail>(n => ids.Contains(n.RECEIPT_ID)));
                }
            }

            // Filters run in memory after all pages are loaded and produce new lists; the caller's
            // list keeps every appended row, and only the filtered copy is stored in the fields
            // below.
            if (receiptDetailFilter != null)
            {
                details = details.AsQueryable().Where(receiptDetailFilter).ToList();
            }

            if (lotDetailFilter != null)
            {
                lots = lots.AsQueryable().Where(lotDetailFilter).ToList();
            }

            if (equipDetailFilter != null)
            {
                equips = equips.AsQueryable().Where(equipDetailFilter).ToList();
            }

            if (serialDetailFilter != null)
            {
                serials = serials.AsQueryable().Where(serialDetailFilter).ToList();
            }

            // Serials are kept only if they point at the LINE_ID of a loaded detail row, so
            // serials of lines removed by the detail filter drop out, and a serial with no
            // RECEIPT_LINE_ID is dropped too. When details or serials are null or empty this step
            // is skipped and serials stay as loaded.
            if (details != null && details.Any() && serials != null && serials.Any())
            {
                var lineIds = details.Select(c => c.LINE_ID).ToList();
                serials = serials.Where(c => c.RECEIPT_LINE_ID.HasValue && lineIds.Contains(c.RECEIPT_LINE_ID.Value)).ToList();
            }

            // Storing the lists makes the Get methods return them directly, without querying.
            receiptDetails = details;
            lotDetails = lots;
            equipDetails = equips;
            serialDetails = serials;

            // The filters are kept so that a later lazy load in a Get method applies the same
            // condition.
            receiptDetailFilters = receiptDetailFilter;
            lotDetailFilters = lotDetailFilter;
            equipDetailFilters = equipDetailFilter;
            serialDetailFilters = serialDetailFilter;
        }

        protected List<receipt_detail> receiptDetails;
        protected List<receipt_detail_lot> lotDetails;
        protected List<receipt_serial_detail> serialDetails;
        protected List<receipt_equipment_detail> equipDetails;

        protected Expression<Func<receipt_detail, bool>> receiptDetailFilters;
        protected Expression<Func<receipt_detail_lot, bool>> lotDetailFilters;
        protected Expression<Func<receipt_equipment_detail, bool>> equipDetailFilters;
        protected Expression<Func<receipt_serial_detail, bool>> serialDetailFilters;


        /// <summary>
        /// Registering a different receipt id, or registering when none is set, clears the four
        /// cached lists so the next Get call reloads them for the new id; registering the same id
        /// again keeps the cache.
        /// </summary>
        public virtual void Register(string receiptId,
             Expression<Func<receipt_detail, bool>> receiptDetailFilter = null,
            Expression<Func<receipt_detail_lot, bool>> lotDetailFilter = null,
            Expression<Func<receipt_equipment_detail, bool>> equipDetailFilter = null,
            Expression<Func<receipt_serial_detail, bool>> serialDetailFilter = null)
        {
            if (string.IsNullOrEmpty(orderId) || orderId != receiptId)
            {
                orderId = receiptId;
                receiptDetails = null;
                lotDetails = null;
                equipDetails = null;
                serialDetails = null;

                receiptDetailFilter = null;
                lotDetailFilter = null;
                equipDetailFilter = null;
                serialDetailFilter = null;
            }
        }

        /// <summary>
        /// Does nothing unless a receipt is registered. A list replaces the cache only when it has
        /// rows and its first row's RECEIPT_ID equals the registered id; null or empty lists leave
        /// the cache as it is, and rows after the first are not checked.
        /// </summary>
        public void SetData(receipt order = null, List<receipt_detail> details = null, List<receipt_detail_lot> lots = null, List<receipt_equipment_detail> equips = null, List<receipt_serial_detail> serials = null)
        {
            if (!IsRegistered)
            {
                return;
            }

            if (details != null && details.Count > 0 && details.First().RECEIPT_ID == orderId)
            {
                receiptDetails = details;
            }
            if (lots != null && lots.Count > 0 && lots.First().RECEIPT_ID == orderId)
            {
                lotDetails = lots;
            }
            if (equips != null && equips.Count > 0 && equips.First().RECEIPT_ID == orderId)
            {
                equipDetails = equips;
            }
            if (serials != null && serials.Count > 0 && serials.First().RECEIPT_ID == orderId)
            {
                serialDetails = serials;
            }
        }

        public string OrderId { get { return orderId; } }

        public bool IsRegistered { get { return !string.IsNullOrEmpty(orderId); } }

        /// <summary>
        /// Returns the cached list when present, even one that Fill stored for several receipts;
        /// otherwise it queries rows of the registered receipt, applies any stored detail filter
        /// and caches the result. When nothing is registered and nothing is cached, a new empty
        /// list is returned and not cached, so callers always get a non-null list.
        /// </summary>
        public List<receipt_detail> GetDetails()
        {
            if (receiptDetails != null)
            {
                return receiptDetails;
            }
            if (IsRegistered)
            {
                var details = repo.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == orderId, false);
                if (receiptDetailFilters != null)
                {
                    details = details.Where(receiptDetailFilters);
                }
                receiptDetails = details.ToList();
            }
            return receiptDetails ?? new List<receipt_detail>();
        }

        /// <summary>
        /// Same cache-or-load steps as GetDetails, for lot rows with the stored lot filter.
        /// </summary>
        public List<receipt_detail_lot> GetLotDetails()
        {
            if (lotDetails != null)
            {
                return lotDetails;
            }
            if (IsRegistered)
            {
                var details = repo.GetQueryableByQuery<receipt_detail_lot>(n => n.RECEIPT_ID == orderId, false);
                if (lotDetailFilters != null)
                {
                    details = details.Where(lotDetailFilters);
                }
                lotDetails = details.ToList();
            }
            return lotDetails ?? new List<receipt_detail_lot>();
        }

        /// <summary>
        /// Same cache-or-load steps for serial rows; a lazy load here is not narrowed to the line
        /// ids of the detail rows as Fill does.
        /// </summary>
        public List<receipt_serial_detail> GetSerialDetails()
        {
            if (serialDetails != null)
            {
                return serialDetails;
            }
            if (IsRegistered)
            {
                var details = repo.GetQueryableByQuery<receipt_serial_detail>(n => n.RECEIPT_ID == orderId, false);
                if (serialDetailFilters != null)
                {
                    details = details.Where(serialDetailFilters);
                }
                serialDetails = details.ToList();
            }
            return serialDetails ?? new List<receipt_serial_detail>();
        }

        /// <summary>
        /// Same cache-or-load steps for equipment rows with the stored equipment filter.
        /// </summary>
        public List<receipt_equipment_detail> GetEquipmentDetails()
        {
            if (equipDetails != null)
            {
                return equipDetails;
            }
            if (IsRegistered)
            {
                var details = repo.GetQueryableByQuery<receipt_equipment_detail>(n => n.RECEIPT_ID == orderId, false);
                if (equipDetailFilters != null)
                {
                    details = details.Where(equipDetailFilters);
                }
                equipDetails = details.ToList();
            }
            return equipDetails ?? new List<receipt_equipment_detail>();
        }

        /// <summary>
        /// Matches rules whose SKU_ID is among the detail rows' SKUs and whose OWNER_ID is among
        /// their owners; the two sets are matched separately, so with lines (A, owner1) and (B,
        /// owner2) a rule for (A, owner2) is also returned. With no details both id lists are empty
        /// and nothing matches.
        /// </summary>
        public List<sku_rule> GetSkuRule()
        {
            var details = GetDetails();
            var skuIds = details.Select(c => c.SKU_ID).Distinct().ToList();
            var ownerIds = details.Select(c => c.OWNER_ID).Distinct().ToList();
            var skuRules = repo.GetByQuery<sku_rule>(c => skuIds.Contains(c.SKU_ID) && ownerIds.Contains(c.OWNER_ID));
            return skuRules;
        }
    }
}
