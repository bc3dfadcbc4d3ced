/*
 * Message class with no members, so it carries no fields.
 */
namespace SCM.Contract.WMS7.MessageDTO
{
    public class PutawayDetailMessageDTO
    {
    }
}
