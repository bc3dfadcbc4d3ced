/*
 * Carries one OTRANSFER line as edited: the source stock (owner, SKU, LOC, LOT, KEY_LOT, LPN_ID,
 * CASE_ID, pack, dates and LOT_ATTR01 to LOT_ATTR30) and a TO_ twin of most of those, with the
 * line's quantities; InvOtransferEditDTO holds a list of these in detailList. UpdateQty walks the
 * runtime type's public properties by reflection, so every decimal property counts wherever it is
 * declared, including those after the method.
 */
using System.Linq;
using SCM.WMS7.DTO.Enum;
using System;
namespace SCM.WMS7.DTO.Edit
{
    public class InvOtransferDetailEditDTO
    {
        public string CASE_ID { get; set; }
        public string CREATED_BY { get; set; }
        public string EA_UOM_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string KEY_LOT { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR04 { get; set; }
        public string LOT_ATTR05 { get; set; }
        public string LOT_ATTR06 { get; set; }
        public string LOT_ATTR07 { get; set; }
        public string LOT_ATTR08 { get; set; }
        public string LOT_ATTR09 { get; set; }
        public string LOT_ATTR10 { get; set; }
        public string LOT_ATTR11 { get; set; }
        public string LOT_ATTR12 { get; set; }
        public string LOT_ATTR13 { get; set; }
        public string LOT_ATTR14 { get; set; }
        public string LOT_ATTR15 { get; set; }
        public string LPN_ID { get; set; }
        public decimal? OTRANSFER_ALLOCATED_QTY { get; set; }
        public decimal? OTRANSFER_CONFIRM_QTY { get; set; }
        public string OTRANSFER_ID { get; set; }
        public decimal? OTRANSFER_QTY { get; set; }
        /// <summary>
        /// An int that is never null, so 0 when unset; the same-named OTRANSFER_STATUS_SC on
        /// InvOtransferEditDTO is a string instead.
        /// </summary>
        public int OTRANSFER_STATUS_SC { get; set; }
        public string OTRD_UDF4 { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PACK_FACTOR { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string TO_EXTERNAL_LOT { get; set; }
        public string TO_LOC { get; set; }
        /// <summary>
        /// TO_LOT_ATTR01 to TO_LOT_ATTR14 here and TO_LOT_ATTR15 to 30 further down make up the
        /// full TO_ lot set; their names and types match InvOtransferDetailSaveLotData's.
        /// </summary>
        public string TO_LOT_ATTR01 { get; set; }
        public string TO_LOT_ATTR02 { get; set; }
        public string TO_LOT_ATTR03 { get; set; }
        public string TO_LOT_ATTR04 { get; set; }
        public string TO_LOT_ATTR05 { get; set; }
        public string TO_LOT_ATTR06 { get; set; }
        public string TO_LOT_ATTR07 { get; set; }
        public string TO_LOT_ATTR08 { get; set; }
        public string TO_LOT_ATTR09 { get; set; }
        public string TO_LOT_ATTR10 { get; set; }
        public string TO_LOT_ATTR11 { get; set; }
        public string TO_LOT_ATTR12 { get; set; }
        public string TO_LOT_ATTR13 { get; set; }
        public string TO_LOT_ATTR14 { get; set; }
        public decimal? TO_OTRANSFER_QTY { get; set; }
        public string TO_OWNER_ID { get; set; }
        public string TO_PACK_ID { get; set; }
        public DateTime? TO_PRODUCE_DATE { get; set; }
        public string TO_SKU_ID { get; set; }
        public string TO_SKU_NAME { get; set; }
        public string TO_SKU_OWNER_ID { get; set; }
        public string TO_SKU_PROPERTY { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public string OTRD_UDF8 { get; set; }
        public string OTRD_UDF9 { get; set; }
        public string ROTATION_RULE_ID { get; set; }
            /// <summary>
        /// Sets <paramref name="qty"/> on every quantity property whose name starts or ends with
        /// one of <paramref name="keywordFields"/> (as CommonMethod.UpdateQty does).
        /// </summary>
        public void UpdateQty(decimal qty, params string[] keywordFields)
        {
            // A null or empty keyword list leaves every property as it was; each keyword must
            // itself be non-null, since StartsWith and EndsWith throw on a null argument.
            if (keywordFields == null || keywordFields.Length == 0) return;
            // GetType() gives the runtime type, so a subclass's public decimal properties are
            // matched too.
            foreach (var p in GetType().GetProperties())
            {
                // Matching is case-sensitive, on prefix or suffix of the whole name: UpdateQty(5,
                // "QTY") hits OTRANSFER_ALLOCATED_QTY, OTRANSFER_CONFIRM_QTY, OTRANSFER_QTY,
                // PACK_QTY, TO_OTRANSFER_QTY and ORIGINAL_QTY, while "PACK" hits PACK_FACTOR,
                // PACK_ID and PACK_QTY by prefix.
                if (!p.CanWrite || !keywordFields.Any(k => p.Name.StartsWith(k) || p.Name.EndsWith(k))) continue;
                // Only decimal and decimal? properties are written, so a string match such as
                // PACK_ID is skipped; a keyword like "ATTR28" sets both LOT_ATTR28 and
                // TO_LOT_ATTR28 to the same value.
                if (p.PropertyType == typeof(decimal) || p.PropertyType == typeof(decimal?)) p.SetValue(this, qty);
            }
        }
        public string ALLOCATE_CONTROL { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string FACTORY_CODE { get; set; }
        public string LOT_ATTR16 { get; set; }
        public string LOT_ATTR17 { get; set; }
        public string LOT_ATTR18 { get; set; }
        public string LOT_ATTR19 { get; set; }
        public string LOT_ATTR20 { get; set; }
        public string LOT_ATTR21 { get; set; }
        public string LOT_ATTR22 { get; set; }
        public string LOT_ATTR23 { get; set; }
        public string LOT_ATTR24 { get; set; }
        public string LOT_ATTR25 { get; set; }
        /// <summary>
        /// LOT_ATTR26 and 27 are DateTime?, 28 to 30 decimal?, the rest strings; the TO_ set
        /// follows the same layout, and 28 to 30 are the only lot attributes UpdateQty can write.
        /// </summary>
        public DateTime? LOT_ATTR26 { get; set; }
        public DateTime? LOT_ATTR27 { get; set; }
        public decimal? LOT_ATTR28 { get; set; }
        public decimal? LOT_ATTR29 { get; set; }
        public decimal? LOT_ATTR30 { get; set; }
        public decimal? OMS_TRANSFER_LINE_ID { get; set; }
        public decimal? ORIGINAL_QTY { get; set; }
        public string OTRD_UDF1 { get; set; }
        public string OTRD_UDF2 { get; set; }
        /// <summary>
        /// RECEIPT_LINE_ID and OMS_TRANSFER_LINE_ID end in LINE_ID, so UpdateQty with "LINE_ID"
        /// rewrites them along with LINE_ID.
        /// </summary>
        public decimal? RECEIPT_LINE_ID { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public string TO_CASE_ID { get; set; }
        public DateTime? TO_EXPIRE_DATE { get; set; }
        public string TO_FACTORY_CODE { get; set; }
        public string TO_LOT_ATTR15 { get; set; }
        public string TO_LOT_ATTR16 { get; set; }
        public string TO_LOT_ATTR17 { get; set; }
        public string TO_LOT_ATTR18 { get; set; }
        public string TO_LOT_ATTR19 { get; set; }
        public string TO_LOT_ATTR20 { get; set; }
        public string TO_LOT_ATTR21 { get; set; }
        public string TO_LOT_ATTR22 { get; set; }
        public string TO_LOT_ATTR23 { get; set; }
        public string TO_LOT_ATTR24 { get; set; }
        public string TO_LOT_ATTR25 { get; set; }
        public DateTime? TO_LOT_ATTR26 { get; set; }
        public DateTime? TO_LOT_ATTR27 { get; set; }
        public decimal? TO_LOT_ATTR28 { get; set; }
        public decimal? TO_LOT_ATTR29 { get; set; }
        public decimal? TO_LOT_ATTR30 { get; set; }
        public string TO_LPN_ID { get; set; }
        public string TO_STORAGE_LOCATION { get; set; }
        public string TRANSACTION_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
