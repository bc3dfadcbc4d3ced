// Stand-in for the maker's framework (Quantum.FrameWorkCore.UserSession), which can't be had: the base type of
// a logged-in user (DTO_LOGIN_USER_INFO is one).
namespace Quantum.FrameWorkCore.UserSession
{
    public class UserIdentity
    {
    }
}
