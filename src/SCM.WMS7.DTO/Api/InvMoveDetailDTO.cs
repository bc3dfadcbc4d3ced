/*
 * Describes one line of an inventory move. It holds source positions (fromloc, fromlpnid,
 * fromcaseid) and target positions (toloc, tolpnid, tocaseid), the SKU and owner, and the
 * quantities. Some data appears twice, as LOC_ORIGIN/LOC_NEW beside fromloc/toloc and SKU_ID
 * beside skuid, and this type does not link the pairs. The bool switches moveAll, moveEqualToQty,
 * isCheckToLoc and isOnlyCreateOrder all default to false.
 */
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class InvMoveDetailDTO
    {
        public string CTNR_NBR { get; set; }
        public string FACTORY_ORIGIN { get; set; }
        public string FROM_BATCH { get; set; }
        public string LOC_NEW { get; set; }
        public string LOC_ORIGIN { get; set; }
        public string Mode { get; set; }
        public decimal? NEW_QTY { get; set; }
        public string NEW_WGT { get; set; }
        public string ORDER_DETAIL_ID { get; set; }
        public string QTY_UOM { get; set; }
        public string SEAL1 { get; set; }
        public string SEAL2 { get; set; }
        public string SKU_ID { get; set; }
        public string TO_BATCH { get; set; }
        public UDFSettingDTO UDF { get; set; }
        public string fromcaseid { get; set; }
        public string fromloc { get; set; }
        public string fromlpnid { get; set; }
        /// <summary>
        /// An optional list of inventory query rows attached to the line; it is null until
        /// assigned.
        /// </summary>
        public List<InvQueryDTO> invList { get; set; }
        public bool isCheckToLoc { get; set; }
        public bool isOnlyCreateOrder { get; set; }
        public decimal? lineid { get; set; }
        public List<string> lots { get; set; }
        public string lpnid { get; set; }
        public decimal? lpnqty { get; set; }
        public bool moveAll { get; set; }
        public bool moveEqualToQty { get; set; }
        public string moveId { get; set; }
        public string ownerid { get; set; }
        public decimal? packqty { get; set; }
        /// <summary>
        /// qty is a non-nullable decimal, so an unset quantity reads as 0. NEW_QTY, packqty, lpnqty
        /// and tolpnqty stay null when unset.
        /// </summary>
        public decimal qty { get; set; }
        public string skuid { get; set; }
        public string skuname { get; set; }
        public string tocaseid { get; set; }
        public string toloc { get; set; }
        public string tolpnid { get; set; }
        public decimal? tolpnqty { get; set; }
    }
}
