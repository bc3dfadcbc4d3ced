namespace SCM.WMS7.DTO
{
    /// <summary>
    /// An inventory row with its location / LPN / case record: INV_LOT_LOC_LPN_CASE is the prefix of those fields in
    /// inventory searches ("INV_LOT_LOC_LPN_CASE.LOC"), as Sku.DtoLot.LOT_ATTRIBUTE is for lot fields.
    /// </summary>
    public class vDtoloc_lpn_lot
    {
        public SCM.WMS7.Model.Models.inv_lot_loc_lpn_case INV_LOT_LOC_LPN_CASE { get; set; }
    }
}
