/*
 * Adds an in-memory cache to the receipt related-data loader. Fill loads details, lots, equipment
 * and serials for many receipts through the base class and indexes each set by RECEIPT_ID.
 * Register then switches the current receipt by handing the cached lists to SetData. Fill has to
 * run first; before it, or for a receipt it did not load, Register passes null lists. The class
 * also carries a list of serial numbers whose presence marks serial receiving.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Extends;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration.Lorrovex
{
    public class CacheReceiptRelatedDataExtension : ReceiptRelatedDataExtension
    {
        /// <summary>
        /// Per-receipt groups built by Fill; each stays null when the matching base collection was
        /// null.
        /// </summary>
        private  Dictionary<string, List<receipt_detail>> allDetails;
        private  Dictionary<string, List<receipt_detail_lot>> allLotDetails;
        private  Dictionary<string, List<receipt_equipment_detail>> allEquipments;
        private  Dictionary<string, List<receipt_serial_detail>> allSerials;
        private List<string> serialNos;

        public CacheReceiptRelatedDataExtension(CrudRepositoryBase repo) : base(repo)
        {

        }

        public override void Fill(List<string> receiptIds, List<receipt_detail> details = null, List<receipt_detail_lot> lots = null, List<receipt_equipment_detail> equips = null, List<receipt_serial_detail> serials = null,
           Expression<Func<receipt_detail, bool>> receiptDetailFilter = null, Expression<Func<receipt_detail_lot, bool>> lotDetailFilter = null,
           Expression<Func<receipt_equipment_detail, bool>> equipDetailFilter = null, Expression<Func<receipt_serial_detail, bool>> serialDetailFilter = null)
        {
            base.Fill(receiptIds, details, lots, equips, serials, receiptDetailFilter, lotDetailFilter, equipDetailFilter, serialDetailFilter);
            // Example: details for receipts A, A, B become {A: 2 rows, B: 1 row}.
            allDetails = receiptDetails == null ? null : receiptDetails.GroupBy(n => n.RECEIPT_ID).ToDictionary(n => n.Key, n => n.ToList());
            allLotDetails = lotDetails == null ? null : lotDetails.GroupBy(n => n.RECEIPT_ID).ToDictionary(n => n.Key, n => n.ToList());
            allEquipments = equipDetails == null ? null : equipDetails.GroupBy(n => n.RECEIPT_ID).ToDictionary(n => n.Key, n => n.ToList());
            allSerials = serialDetails == null ? null : serialDetails.GroupBy(n => n.RECEIPT_ID).ToDictionary(n => n.Key, n => n.ToList());
        }

        public override void Register(string receiptId, Expression<Func<receipt_detail, bool>> receiptDetailFilter = null,
            Expression<Func<receipt_detail_lot, bool>> lotDetailFilter = null, Expression<Func<receipt_equipment_detail, bool>> equipDetailFilter = null, Expression<Func<receipt_serial_detail, bool>> serialDetailFilter = null)
        {
            // Registering the receipt that is already current does nothing and keeps the data
            // already set.
            if (!String.IsNullOrEmpty(receiptId) && OrderId == receiptId)
                return;
            // The base class gets only the id; the cached lists for that id are then set directly.
            base.Register(receiptId);
            List<receipt_detail> d = allDetails == null || !allDetails.ContainsKey(receiptId) ? null : allDetails[receiptId];
            List<receipt_detail_lot> lot = allLotDetails == null || !allLotDetails.ContainsKey(receiptId) ? null : allLotDetails[receiptId];
            List<receipt_equipment_detail> ed = allEquipments == null || !allEquipments.ContainsKey(receiptId) ? null : allEquipments[receiptId];
            List<receipt_serial_detail> serial = allSerials == null || !allSerials.ContainsKey(receiptId) ? null : allSerials[receiptId];
            SetData(null, d, lot, ed, serial);
            // The lot, equipment and serial filters passed in are stored for the current receipt.
            lotDetailFilters = lotDetailFilter;
            equipDetailFilters = equipDetailFilter;
            serialDetailFilters = serialDetailFilter;
        }

        public List<string> SerialNos => serialNos;

        public void SetSerialNo(List<string> serials)
        {
            if (serialNos == null)
                serialNos = new List<string>();
            // Keeps the given list itself as the serial numbers, so later changes to that list
            // show here too.
            serialNos = serials;
        }

        /// <summary>
        /// True when the stored serial list has items.
        /// </summary>
        public bool IsSerialReceiving => !serialNos.IsEmpty();
    }
}
