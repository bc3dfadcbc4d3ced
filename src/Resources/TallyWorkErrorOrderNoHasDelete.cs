namespace SCM.WMS7.Service.Resources
{
    public static class TallyWorkErrorOrderNoHasDelete
    {
    }
}
