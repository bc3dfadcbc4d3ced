namespace SCM.WMS7.DTO.Api.RF.Reply
{
    public class InvMoveLocation
    {
        public bool IsCompleted { get; set; }
        public string LOC { get; set; }
    }
}
