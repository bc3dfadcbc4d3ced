namespace SCM.WMS7.DTO.CustomClass.CoreModal
{
    /// <summary>
    /// What a move order asks the allocation to find: the quantity of one SKU of an owner in a
    /// warehouse ("*" for any channel, package or route).
    /// </summary>
    public class InvMoveAllocateQuery
    {
        public string wh_id { get; set; }

        public decimal? allocate_result { get; set; }

        public string out_channel { get; set; }

        public string package { get; set; }

        public string sku_id { get; set; }

        public string owner { get; set; }

        public string route { get; set; }

        public string mo_move_id { get; set; }
    }
}
