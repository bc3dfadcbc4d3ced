/*
 * Replies with a LOC and an IsCompleted flag, which is false unless set, and implements
 * IsDataCompleted.
 */
namespace SCM.WMS7.DTO.Api.RF.Reply
{
    public class InvMoveLocation : SCM.WMS7.DTO.Api.IsDataCompleted
    {
        public bool IsCompleted { get; set; }
        public string LOC { get; set; }
    }
}
