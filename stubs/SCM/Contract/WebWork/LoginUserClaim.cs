// Stand-in for another system of the suite (SCM.Contract.WebWork), which can't be had: declared from its uses in src/.
namespace SCM.Contract.WebWork
{
    public class LoginUserClaim
    {
    }
}
