namespace SCM.WMS7.DTO.Query
{
    public class InvMoveExtendQueryDTO
    {
        public string InvMoveDetails { get; set; }
        public string InvMovePlanDetails { get; set; }
        public string MOVE_ID { get; set; }
    }
}
