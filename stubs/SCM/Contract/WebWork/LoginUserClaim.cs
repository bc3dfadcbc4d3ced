// Stand-in for another system of the suite (SCM.Contract.WebWork), which can't be had: declared from its uses in src/.
// The claim of the signed-in user as WebWork passes it on; the files take it straight from the session's
// login (UserContext.GetLoginUser()), so a login converts to the claim about that user.
using Quantum.FrameWorkCore.CommonModels;

namespace SCM.Contract.WebWork
{
    public class LoginUserClaim
    {
        public LoginUserClaim(DTO_LOGIN_USER_INFO loginUser)
        {
            LoginUser = loginUser;
        }

        /// <summary>The signed-in user the claim is about.</summary>
        public DTO_LOGIN_USER_INFO LoginUser { get; }

        public static implicit operator LoginUserClaim(DTO_LOGIN_USER_INFO loginUser)
        {
            return loginUser == null ? null : new LoginUserClaim(loginUser);
        }
    }
}
