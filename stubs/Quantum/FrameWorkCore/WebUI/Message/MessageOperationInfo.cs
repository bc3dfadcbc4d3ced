// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI.Message), which can't be had: the body of a
// MessageInfo, any object.
namespace Quantum.FrameWorkCore.WebUI.Message
{
    public class MessageOperationInfo
    {
        public object Info { get; set; }
    }
}
