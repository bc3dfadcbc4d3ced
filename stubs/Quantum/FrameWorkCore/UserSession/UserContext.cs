// Stand-in for the maker's framework (Quantum.FrameWorkCore.UserSession), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.UserSession
{
    public class UserContext
    {
    }
}
