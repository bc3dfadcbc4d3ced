// Stand-in for another system of the suite (SCM.Contract.Log), which can't be had: declared from its uses in src/.
namespace SCM.Contract.Log
{
    public class TorbezaInvCountQuery
    {
    }
}
