// Stand-in for another system of the suite (SCM.Message.DTO.Model), which can't be had: declared from its uses in src/.
namespace SCM.Message.DTO.Model
{
    public class MessageCenterContent
    {
        public string IS_PUSHED { get; set; }
        public string MSG_CONTENT { get; set; }
    }
}
