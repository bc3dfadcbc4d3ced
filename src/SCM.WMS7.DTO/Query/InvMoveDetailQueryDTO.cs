namespace SCM.WMS7.DTO.Query
{
    public class InvMoveDetailQueryDTO
    {
        public string MOVE_ID { get; set; }
    }
}
