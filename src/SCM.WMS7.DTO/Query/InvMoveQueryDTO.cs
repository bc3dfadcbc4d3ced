namespace SCM.WMS7.DTO.Query
{
    public class InvMoveQueryDTO
    {
        public string MOVE_MODE_SC { get; set; }
        public string MOVE_STATUS_CODE { get; set; }
        public string MOVE_STATUS_SC { get; set; }
        public string OWNER_ID { get; set; }
    }
}
