namespace SCM.WMS7.DTO.Query
{
    /// <summary>A move pick task row filled from v_inv_move_pick_detail (BaseInfoService: Map{v_inv_move_pick_detail, InvMovePickTaskQueryDTO}) with its location's zone and area: it carries the view's columns.</summary>
    public class InvMovePickTaskQueryDTO
    {
        public string AREA_ID { get; set; }
        public string ZONE_ID { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string EXTERNAL_MOVE_ID { get; set; }
        public string INV_MOVE_TASK_ID { get; set; }
        public string LOC { get; set; }
        public int MOVE_STATUS_SC { get; set; }
        public string MOVE_TYPE_SC { get; set; }
        public decimal? PASSAGE { get; set; }
        public string TO_LPN_ID { get; set; }
    }
}
