// Stand-in for another system of the suite (SCM.Message.DTO.MsgDTO), which can't be had: declared from its uses in src/.
namespace SCM.Message.DTO.MsgDTO
{
    public class DTOInsertPersonMsg
    {
    }
}
