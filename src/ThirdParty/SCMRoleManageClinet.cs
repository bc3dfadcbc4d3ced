namespace SCM.WMS7.Service.ThirdParty
{
    public static class SCMRoleManageClinet
    {
    }
}
