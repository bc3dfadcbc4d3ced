namespace SCM.WMS7.DTO.Api.RF.Reply
{
    public class InvMoveLocation
    {
    }
}
