// Stand-in for another system of the suite (SCM.BaseInfo.DTO), which can't be had: declared from its uses in src/.
namespace SCM.BaseInfo.DTO
{
    public class SCMRoleManageApiDTO
    {
    }
}
