namespace SCM.WMS7.Service.SkuManage
{
    public static class CaseLocUsages
    {
    }
}
