/*
 * Describes a quantity of one SKU at a given owner, lot, location, LPN and case, tagged with a
 * GUID.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.VAS.DriveInLOC
{
    public class PickMethodDataDTO
    {
        /// <summary>
        /// Leaves every string null and QTY at 0 until the properties are set.
        /// </summary>
        public PickMethodDataDTO()
        {
        }

        /// <summary>
        /// Copies each argument to its property; lot and keyLot, and lpnId and caseId, are all
        /// strings, so swapped arguments at a call site compile without error.
        /// </summary>
        public PickMethodDataDTO(string ownerId, string skuId, string lot, string keyLot, string loc, string lpnId,
            string caseId, decimal qty, string guid)
        {
            OWNER_ID = ownerId;
            SKU_ID = skuId;
            LOT = lot;
            KEY_LOT = keyLot;
            LOC = loc;
            LPN_ID = lpnId;
            CASE_ID = caseId;
            QTY = qty;
            GUID = guid;
        }

        public string CASE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public decimal QTY { get; set; }
        public string GUID { get; set; }
        public string KEY_LOT { get; set; }
    }
}
